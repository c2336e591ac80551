/*
 * Plays runs as Luffy in a separate game process and reads from the printed log which achievements
 * are granted and which skins reach the profile file. One test shows that the mastery achievement
 * needs a won Monsoon run. The other kills three bosses with a single punch and pairs each death
 * with the achievement it triggers.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LuffyMod.Tests
{
    // Luffy's achievements: each is granted once as Luffy and unlocks its skin in the saved profile.
    public class AchievementTests
    {
        [Fact]
        public void MasteryIsGrantedForAWinOnMonsoon()
        {
            using var game = new Game();
            // Neither a win on Rainstorm nor a lost Monsoon run grants anything.
            Assert.DoesNotContain("[Achievement]", game.Play("end win rainstorm"));
            Assert.DoesNotContain("[Achievement]", game.Play("end lose monsoon"));
            string output = game.Play("end win monsoon");
            Assert.Contains("[Achievement] LuffyModMastery granted: Luffy: Mastery", output);
            Assert.Contains("[Unlock] Skins.LuffyMod.Mastery", output);
            Assert.Equal(new[] { "Skins.LuffyMod.Mastery" }, File.ReadAllLines(Path.Combine(game.Dir, "UserProfiles", "profile.txt")));
        }

        [Fact]
        public void EachBossDeathGrantsItsOwnAchievementAndAnotherDeathNone()
        {
            using var game = new Game();
            // Every punch's impact hits all three; they fall in the order of their health.
            string output = game.Play("spawn BrotherBody 0 1 10", "spawn FalseSonBossBodyBrokenLunarShard 0 1 10", "spawn DoorGuardianBody 0 1 10",
                "aim 0 2 10", "press primary", "wait 160");
            int brother = output.IndexOf("[Death] BrotherBody"), lunar = output.IndexOf("[Death] FalseSonBossBodyBrokenLunarShard"), door = output.IndexOf("[Death] DoorGuardianBody");
            int meridian = output.IndexOf("[Achievement] LuffyModPrimeMeridian granted"), memento = output.IndexOf("[Achievement] LuffyModMementoMori granted");
            // IndexOf gives -1 when text is absent, so brother > 0 also requires BrotherBody to
            // have died; the chain places each achievement after its own boss's death.
            Assert.True(brother > 0 && brother < lunar && lunar < meridian && meridian < door && door < memento);
            // Exactly two grants, so BrotherBody's death gives none.
            Assert.Equal(2, Regex.Matches(output, Regex.Escape("[Achievement]")).Count);
            Assert.Contains("[Unlock] Skins.LuffyMod.PrimeMeridian", output);
            Assert.Contains("[Unlock] Skins.LuffyMod.MementoMori", output);
        }
    }
}
