/*
 * Sets the mod up when BepInEx loads the plugin. It stores the instance and hooks the shared
 * logger first. It then runs config, audio, asset and survivor setup in that order inside one try
 * block, and finally registers content packs. If a step throws, the steps after it inside the
 * block are skipped and the error is logged rather than rethrown.
 */
using BepInEx;
using LuffyMod.Modules;
using LuffyMod.Survivor;
using R2API.Utils;

namespace LuffyMod
{
    [BepInDependency(R2API.R2API.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(R2API.PrefabAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(R2API.RecalculateStatsAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(R2API.LanguageAPI.PluginGUID, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    public class LuffyPlugin : BaseUnityPlugin
    {
        public const string MODUID = "com.cytatec.LuffyMod";
        public const string MODNAME = "LuffyMod";
        public const string MODVERSION = "1.0.2";

        public const string DEVELOPER_PREFIX = "LUFFYMOD";

        public static LuffyPlugin instance;

        private void Awake()
        {
            // LuffyModel.LoadBundle reads instance.Info.Location to find the plugin folder, so
            // this must be assigned before any code that can reach it.
            instance = this;
            // Log calls made before this line are silently dropped, because each wrapper checks
            // for a null source.
            Log.Init(Logger);

            // If initialisation fails the error is logged and the game itself stays loadable.
            try
            {
                LuffyConfig.Init(Config);
                LuffyAudio.Init();
                LuffyAssets.Init();
                LuffySurvivor.Initialize();
            }
            catch (System.Exception e)
            {
                Log.Error("LuffyMod failed to initialise; Luffy will be unavailable.\n" + e);
            }

            // ContentPacks runs even if the survivor setup above threw.
            new ContentPacks().Initialize();
        }
    }
}
