/*
 * Checks the plug-in's configuration file through Game, which runs the program and returns its
 * output. A first run writes all eight entries with their defaults and descriptions. Later runs
 * read back the values that SetConfig edits. Each test calls Play once before editing, so the file
 * exists when SetConfig changes it. The runs then check that the edits reach behaviour: the
 * keybind hint, the model choice, the Pistol timing and its splash.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace LuffyMod.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void FirstStartWritesEveryEntryWithDefaultsAndDescriptions()
        {
            using var game = new Game();
            game.Play();
            string cfg = File.ReadAllText(game.ConfigPath);
            foreach (var entry in new[] { "BaseDuration = 1.2", "AimAssistAngle = 4", "ImpactRadius = 3", "LogPistolPunches = false", "LogRocketImpacts = false", "UseLuffyModel = true", "Volume = 0.8", "Keybind = X" })
                Assert.Contains(entry, cfg);
            // There are exactly eight "# Default value: " lines, one per entry, so no entry is
            // written twice or without its description block.
            Assert.Equal(8, File.ReadAllLines(game.ConfigPath).Count(l => l.StartsWith("# Default value: ")));
            Assert.Contains("[Gum-Gum Pistol]", cfg);
            Assert.Contains("## Key that unleashes Gum-Gum Giant Gatling once its meter is full.", cfg);
            Assert.Contains("# Acceptable value range: From 0 to 15", cfg);
        }

        [Fact]
        public void EditedValuesAreUsedOnTheNextStartAndKeptInRange()
        {
            using var game = new Game();
            game.Play();
            game.SetConfig("Keybind", "C");
            game.SetConfig("UseLuffyModel", "false");
            game.SetConfig("AimAssistAngle", "40");
            string output = game.Play();
            Assert.Contains("press <style=cIsUtility>[C]</style> when full", output);
            // With the model turned off the bundle is never looked for, so no missing-bundle
            // message appears.
            Assert.Contains("Model.UseLuffyModel = false - keeping the Loader placeholder model.", output);
            Assert.DoesNotContain("luffybundle not found", output);
            // The 40 written above is clamped to 15, the top of the 0 to 15 range checked in the
            // first test, and the clamped value is written back to the file.
            Assert.Contains("AimAssistAngle = 15", File.ReadAllText(game.ConfigPath));
        }

        [Fact]
        public void PistolTimingAndSplashFollowTheConfigWithTheFistAsTheLeastSplash()
        {
            using var game = new Game();
            game.Play();
            game.SetConfig("BaseDuration", "0.6");
            game.SetConfig("ImpactRadius", "0");
            game.SetConfig("LogPistolPunches", "true");
            string output = game.Play("spawn LemurianBody 0 1 10", "spawn BeetleBody 2 1 10", "aim 0 1 10", "press primary", "wait 1");
            // The second punch uses the left hand. The pattern accepts a measured interval from
            // 0.600 to 0.649 s, and duration must equal the edited BaseDuration exactly.
            Assert.Matches(@"\[Pistol #2\] hand=L interval=0\.6[0-4]\ds duration=0\.600s", output);
            // With ImpactRadius 0 the effect still plays at scale 0.75, the fist's own splash, at
            // z 9.40, just short of the Lemurian at z 10.
            Assert.Contains("[Effect] OmniImpactVFXLoader at (0.00, 1.00, 9.40) scale 0.75", output);
            // The Beetle stands 2 m to the side, outside the fist's splash, so it takes no damage.
            Assert.Empty(Output.Damage(output, "BeetleBody"));
        }
    }
}
