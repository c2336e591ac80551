/*
 * Loads the plug-in inside the test process, so the tests can reach the catalog, the content
 * manager and a run directly. LoadPlugin copies the plug-in assembly into a fresh temporary
 * plugins folder, then starts the chainloader and content loading on it. The two tests share
 * static state. The first removes the Loader body from the addressables catalog and restores it at
 * its end. The name orderer makes that test run before the second, which never rebuilds the
 * catalog itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine.AddressableAssets;
using LuffyMod.Survivor;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace LuffyMod.Tests
{
    // Tests that load the game in this process share the host's statics, so they run one at a time.
    [CollectionDefinition("host", DisableParallelization = true)]
    public class HostCollection { }

    // Runs a class's tests in the order of their names.
    public class ByNameOrderer : ITestCaseOrderer
    {
        /// <summary>
        /// Sorting by method name puts "FirstWithout…" ahead of "ThenAnother…".
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase => testCases.OrderBy(t => t.TestMethod.Method.Name);
    }

    // The plug-in loaded in this process: first without the Loader body, then with it.
    [Collection("host")]
    [TestCaseOrderer("LuffyMod.Tests.ByNameOrderer", "Tests")]
    public class InProcessLoadTests
    {
        // What the start does: the plug-in into a plugins folder, the loader, content loading.
        private static string LoadPlugin()
        {
            string game = Path.Combine(Path.GetTempPath(), "luffy-host-" + Guid.NewGuid().ToString("N"));
            string plugins = Path.Combine(game, "BepInEx", "plugins", "LuffyMod");
            Directory.CreateDirectory(plugins);
            // The assembly that holds LuffyPlugin is what gets loaded as the plug-in, so these
            // tests run the built plug-in code itself.
            File.Copy(typeof(LuffyPlugin).Assembly.Location, Path.Combine(plugins, "LuffyMod.dll"));
            Chainloader.Provide(R2API.R2API.PluginGUID, R2API.PrefabAPI.PluginGUID, R2API.RecalculateStatsAPI.PluginGUID, R2API.LanguageAPI.PluginGUID);
            Chainloader.Start(game);
            ContentManager.LoadContent();
            return game;
        }

        [Fact]
        public void FirstWithoutTheLoaderBodyNoSurvivorIsRegisteredAndTheGameGoesOn()
        {
            var log = new List<string>();
            // Every log line goes into the list so the asserts below can search it.
            ManualLogSource.listener = log.Add;
            VanillaContent.Build();
            var loader = Addressables.catalog["RoR2/Base/Loader/LoaderBody.prefab"];
            // The entry is saved before removal so it can be put back for the next test.
            Addressables.catalog.Remove("RoR2/Base/Loader/LoaderBody.prefab");
            string game = LoadPlugin();

            Assert.Contains(log, l => l.Contains("[Error  :  LuffyMod] LuffyMod: Loader body could not be loaded; Luffy will not be registered."));
            // The content pack is still registered even though Luffy is not, and the chainloader
            // still reports finishing.
            Assert.Contains(ContentManager.allLoadedContentPacks, p => p.identifier == "com.cytatec.LuffyMod");
            Assert.DoesNotContain(SurvivorCatalog.orderedSurvivorDefs, s => s.cachedName == "Luffy");
            Assert.Contains(log, l => l.Contains("Chainloader startup complete"));
            Directory.Delete(game, true);
            // The next test loads the game with the Loader.
            Addressables.catalog["RoR2/Base/Loader/LoaderBody.prefab"] = loader;
        }

        [Fact]
        public void ThenAnotherSurvivorEarnsNoneOfLuffysAchievements()
        {
            string game = LoadPlugin();
            LocalUserManager.AddUser(Path.Combine(game, "UserProfiles", "profile.txt"));

            var run = Run.Begin(SurvivorCatalog.FindSurvivorDef("Commando"));
            var bosses = new[] { "FalseSonBossBodyBrokenLunarShard", "DoorGuardianBody" }.Select(b => run.SpawnEnemy(b, new Vector3(0f, 1f, 10f))).ToList();
            Engine.Step();
            // A million damage, with the player body as attacker, kills each boss outright while
            // playing Commando.
            foreach (var boss in bosses) boss.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f, attacker = run.playerBody.gameObject });
            run.End(true, DifficultyIndex.Hard);

            // Confirming the bosses are dead shows that the missing unlocks are not due to kills
            // that never happened.
            Assert.All(bosses, b => Assert.False(b.healthComponent.alive));
            foreach (var unlock in new[] { LuffyUnlocks.masteryUnlock, LuffyUnlocks.meridianUnlock, LuffyUnlocks.mementoUnlock })
                Assert.False(run.localUser.userProfile.HasUnlockable(unlock));
            Directory.Delete(game, true);
        }
    }
}
