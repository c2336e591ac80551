/*
 * Exposes the mod's tunable settings as static properties backed by BepInEx config entries. Init
 * binds each entry to a section and key, mostly seeding defaults from LuffyStaticValues. Until
 * Init has run every entry is null, and each property then returns a built-in fallback instead of
 * failing. A few values, such as the pistol damage coefficient and the ultimate charge rates, read
 * the constants directly and cannot be changed from the config file.
 */
using BepInEx.Configuration;
using LuffyMod.Survivor;

namespace LuffyMod.Modules
{
    // The mod's settings, bound to the BepInEx config file, with fallbacks used before
    // the config is loaded.
    internal static class LuffyConfig
    {
        /// <summary>
        /// Null until Init runs; every reader below checks for that instead of assuming Init came
        /// first.
        /// </summary>
        internal static ConfigEntry<float> pistolBaseDuration;
        internal static ConfigEntry<float> pistolAimAssistAngle;
        internal static ConfigEntry<float> pistolImpactRadius;
        internal static ConfigEntry<bool> logPistolPunches;
        internal static ConfigEntry<bool> logRocketImpacts;
        internal static ConfigEntry<bool> useLuffyModel;
        internal static ConfigEntry<float> soundVolume;

        /// <summary>
        /// Bind returns the value already stored in the config file when that section and key
        /// exist, so the default arguments only seed a fresh file.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            // AcceptableValueRange makes BepInEx keep the value within its bounds, so
            // PistolBaseDuration can be relied on to lie between 0.1 and 3.
            pistolBaseDuration = config.Bind("Gum-Gum Pistol", "BaseDuration", LuffyStaticValues.pistolBaseDuration, new ConfigDescription("Seconds per punch at 100% attack speed (divided by attack speed). The swing itself stays quick; the rest is a pause between punches.", new AcceptableValueRange<float>(0.1f, 3f)));
            pistolAimAssistAngle = config.Bind("Gum-Gum Pistol", "AimAssistAngle", LuffyStaticValues.pistolAimAssistAngle, new ConfigDescription("Degrees around the crosshair in which a punch snaps to the nearest visible enemy within range. 0 disables.", new AcceptableValueRange<float>(0f, 15f)));
            pistolImpactRadius = config.Bind("Gum-Gum Pistol", "ImpactRadius", LuffyStaticValues.pistolImpactRadius, new ConfigDescription("Radius in meters of the area hit around the fist when a punch connects (3 = about three bunched-up small enemies). Minimum effective radius is 0.75 (fist-sized).", new AcceptableValueRange<float>(0f, 8f)));
            logPistolPunches = config.Bind("Diagnostics", "LogPistolPunches", false, "Write one line per Gum-Gum Pistol punch to the BepInEx log (target, damage coefficient, attack speed, hit confirmed). Off by default.");
            useLuffyModel = config.Bind("Model", "UseLuffyModel", true, "Use the real Luffy model from AssetBundles/luffybundle. Set to false to go back to the Loader placeholder model (gameplay is identical either way). Restart the game after changing.");
            soundVolume = config.Bind("Sound", "Volume", 0.8f, new ConfigDescription("Volume of Luffy's move sounds (0-1), on top of the game's Master and SFX volume sliders.", new AcceptableValueRange<float>(0f, 1f)));
            // ultimateKey is declared further down beside its readers; once it is bound here,
            // UltimateKeyDown uses the configured shortcut instead of the hard-coded X.
            ultimateKey = config.Bind("Gum-Gum Giant Gatling", "Keybind", new KeyboardShortcut(UnityEngine.KeyCode.X), "Key that unleashes Gum-Gum Giant Gatling once its meter is full.");
            logRocketImpacts = config.Bind("Diagnostics", "LogRocketImpacts", false, "Write one line per Gum-Gum Rocket grab/release to the BepInEx log (target, speed, damage coefficient, reason). Off by default.");
        }

        /// <summary>
        /// Each property prefers the bound entry and otherwise falls back. Every fallback equals
        /// the default passed to Bind (for example 0.8 for SoundVolume, true for UseLuffyModel), so
        /// values before and after Init agree unless the file overrides them.
        /// </summary>
        internal static float PistolBaseDuration => pistolBaseDuration != null ? pistolBaseDuration.Value : LuffyStaticValues.pistolBaseDuration;
        /// <summary>
        /// Not bound to any entry: this and the two ultimate charge rates below come straight from
        /// LuffyStaticValues.
        /// </summary>
        internal static float PistolDamageCoefficient => LuffyStaticValues.pistolDamageCoefficient;
        internal static float PistolAimAssistAngle => pistolAimAssistAngle != null ? pistolAimAssistAngle.Value : LuffyStaticValues.pistolAimAssistAngle;
        internal static float PistolImpactRadius => pistolImpactRadius != null ? pistolImpactRadius.Value : LuffyStaticValues.pistolImpactRadius;
        internal static bool LogPistolPunches => logPistolPunches != null && logPistolPunches.Value;
        internal static bool UseLuffyModel => useLuffyModel == null || useLuffyModel.Value;
        internal static float SoundVolume => soundVolume != null ? soundVolume.Value : 0.8f;
        internal static float UltimateChargeDealt => LuffyStaticValues.giantChargeDealt;
        internal static float UltimateChargeTaken => LuffyStaticValues.giantChargeTaken;

        // The Gum-Gum Giant Gatling trigger; X when the config has not been bound.
        internal static ConfigEntry<KeyboardShortcut> ultimateKey;
        /// <summary>
        /// Without a bound entry it checks X through Unity's legacy Input, the same key the config
        /// defaults to. In both cases it reports the press rather than a held key.
        /// </summary>
        internal static bool UltimateKeyDown()
        {
            return ultimateKey != null ? ultimateKey.Value.IsDown() : UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.X);
        }
        internal static string UltimateKeyName => ultimateKey != null ? ultimateKey.Value.ToString() : "X";
        internal static bool LogRocketImpacts => logRocketImpacts != null && logRocketImpacts.Value;
    }
}
