/*
 * Starts the game process with no commands and checks the printed registration. It then shows that
 * a PNG placed beside the plug-in replaces the placeholder for that one skill icon.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace LuffyMod.Tests
{
    public class LoadTests
    {
        [Fact]
        public void StartRegistersLuffyWithoutErrors()
        {
            using var game = new Game();
            string output = game.Play();
            Assert.Contains("Loading [LuffyMod 1.0.2]", output);
            Assert.Contains("content pack com.cytatec.LuffyMod: 1 bodies, 1 survivors, 5 skills, 1 buffs, 3 unlockables", output);
            Assert.Contains("Monkey D. Luffy, \"Captain of the Straw Hats\"", output);
            Assert.Contains("base health 250 (MUL-T's)", output);
            Assert.Contains("Rocket grapple tuning (from Loader)", output);
            Assert.Contains("Passive: Rubber Body", output);
            Assert.Contains("Ultimate: Gum-Gum Giant Gatling", output);
            Assert.DoesNotContain("[Error", output);
        }

        [Fact]
        public void IconBesideTheDllReplacesTheDrawnOne()
        {
            using var game = new Game();
            // The first run creates the game folder, including PluginDir, which must exist before
            // the icon can be copied into it.
            game.Play();
            File.Copy(Path.Combine(Fixtures.Dir, "icon.png"), Path.Combine(game.PluginDir, "luffy_icon_pistol.png"));
            string output = game.Play();
            Assert.DoesNotContain("icon missing, using placeholder: luffy_icon_pistol.png", output);
            // Only the Pistol's icon was supplied, so the Gatling's still falls back.
            Assert.Contains("icon missing, using placeholder: luffy_icon_gatling.png", output);
            Assert.Contains("Primary: Gum-Gum Pistol [icon texLuffyIcon_pistol 3x2]", output);
        }
    }
}
