using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine.AddressableAssets;
using Xunit;

namespace LuffyMod.Tests
{
    // Tests that load the game in this process share the host's statics, so they run one at a time.
    [CollectionDefinition("host", DisableParallelization = true)]
    public class HostCollection { }

    [Collection("host")]
    public class MissingLoaderTests
    {
        [Fact]
        public void WithoutTheLoaderBodyNoSurvivorIsRegisteredAndTheGameGoesOn()
        {
            var log = new List<string>();
            ManualLogSource.listener = log.Add;
            VanillaContent.Build();
            var loader = Addressables.catalog["RoR2/Base/Loader/LoaderBody.prefab"];
            Addressables.catalog.Remove("RoR2/Base/Loader/LoaderBody.prefab");
            string game = Path.Combine(Path.GetTempPath(), "luffy-host-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(game, "BepInEx", "plugins", "LuffyMod");
            Directory.CreateDirectory(plugins);
            File.Copy(typeof(LuffyPlugin).Assembly.Location, Path.Combine(plugins, "LuffyMod.dll"));

            Chainloader.Provide(R2API.R2API.PluginGUID, R2API.PrefabAPI.PluginGUID, R2API.RecalculateStatsAPI.PluginGUID, R2API.LanguageAPI.PluginGUID);
            Chainloader.Start(game);
            ContentManager.LoadContent();

            Assert.Contains(log, l => l.Contains("[Error  :  LuffyMod] LuffyMod: Loader body could not be loaded; Luffy will not be registered."));
            Assert.Contains(ContentManager.allLoadedContentPacks, p => p.identifier == "com.cytatec.LuffyMod");
            Assert.DoesNotContain(SurvivorCatalog.orderedSurvivorDefs, s => s.cachedName == "Luffy");
            Assert.Contains(log, l => l.Contains("Chainloader startup complete"));
            Directory.Delete(game, true);
            // Later host tests load the game with the Loader.
            Addressables.catalog["RoR2/Base/Loader/LoaderBody.prefab"] = loader;
        }
    }
}
