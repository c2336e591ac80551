/*
 * Plays short runs as Luffy in a game process and checks the log. The runs cover Pistol damage,
 * hand order and timing, aim assist, and knockback by enemy class. They also cover Gear Second's
 * stats over its duration and the pod landing with fall damage. Tests needing a config change run
 * the game once first so the config file exists.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LuffyMod.Tests
{
    // A run as Luffy: the Pistol and its knockback, Gear Second, Rubber Body.
    public class RunTests
    {
        [Fact]
        public void PistolHitsTheTargetAndItsNeighboursWithAlternatingHands()
        {
            using var game = new Game();
            game.Play();
            game.SetConfig("LogPistolPunches", "true");
            string output = game.Play("spawn LemurianBody 0 1 10", "spawn BeetleBody 2 1 10", "aim 0 1 10", "press primary", "wait 2.5", "release primary");
            // Two punches, each dealing 66 to the aimed Lemurian and to the Beetle beside it.
            Assert.Equal(new[] { 66f, 66f }, Output.Damage(output, "LemurianBody"));
            Assert.Equal(new[] { 66f, 66f }, Output.Damage(output, "BeetleBody"));
            // The interval group captures "-" or a time such as "1.215s", joined to the hand
            // letter.
            var punches = Regex.Matches(output, @"\[Pistol #\d\] hand=(\w) interval=([-\d.s]+)").Select(m => m.Groups[1].Value + m.Groups[2].Value).ToList();
            Assert.Equal(2, punches.Count);
            Assert.Equal("R-", punches[0]);
            // The right hand opens with no interval; the left follows 1.200 to 1.249 s later, as
            // in "L1.215s".
            Assert.Matches(@"^L1\.2[0-4]\ds$", punches[1]);
            Assert.Contains("hit 2 enemies", output);
        }

        [Fact]
        public void AimAssistReachesPastThePunchUnlessTurnedOff()
        {
            // 1.9 m off the aim at 28 m: 3.9 degrees, beyond the fist's reach.
            string[] commands = { "spawn LemurianBody 1.9 1 28", "aim 0 0.91 28", "press primary", "wait 0.5" };
            using var game = new Game();
            // With the default aim assist one punch reaches the Lemurian.
            Assert.Single(Output.Damage(game.Play(commands), "LemurianBody"));
            game.SetConfig("AimAssistAngle", "0");
            game.SetConfig("LogPistolPunches", "true");
            string output = game.Play(commands);
            Assert.Empty(Output.Damage(output, "LemurianBody"));
            Assert.Contains("aim=crosshair result=MISS (nothing within 30m)", output);
        }

        [Fact]
        public void KnockbackMovesPlainEnemiesButNotChampionsOrBosses()
        {
            using var game = new Game();
            string output = game.Play("spawn LemurianBody 0 1 10", "spawn BeetleQueen2Body 2.5 1 10", "spawn BrotherBody -2.5 1 10", "wait 0.5",
                "aim 0 1 10", "press primary", "wait 0.3", "release primary", "status", "wait 1.5", "status");
            Assert.Single(Output.Damage(output, "BeetleQueen2Body"));
            Assert.Single(Output.Damage(output, "BrotherBody"));
            // The Lemurian is lifted at the first status and pushed past z 11 by the second.
            Assert.True(Output.Position(output, "enemy LemurianBody", 0).y > 1f);
            Assert.True(Output.Position(output, "enemy LemurianBody", 1).z > 11f);
            // Tuples compare exactly: the two bosses keep their spawn x and z.
            Assert.Equal((2.5f, 0.91f, 10f), Output.Position(output, "enemy BeetleQueen2Body", 1));
            Assert.Equal((-2.5f, 0.91f, 10f), Output.Position(output, "enemy BrotherBody", 1));
        }

        [Fact]
        public void GearSecondBoostsForTwentySecondsOnAThirtySecondCooldown()
        {
            using var game = new Game();
            string output = game.Play("press special", "wait 0.5", "release special", "status", "wait 20", "status");
            // 12 × 1.35 = 16.2 damage, 1 × 2.25 attack speed and 7 × 2.25 = 15.75 move speed while
            // the buff lasts.
            Assert.Contains("stats: damage 16.2, attack speed 2.25, move speed 15.75", output);
            Assert.Contains("[Overlay] matLuffyGear2Overlay on", output);
            Assert.Contains("[Particles] LuffyGear2Steam play", output);
            Assert.Contains("[Sound] Play_loader_R_active_loop", output);
            Assert.Contains("-bdLuffyGear2 (expired)", output);
            Assert.Contains("[Sound] Play_loader_R_expire", output);
            // Searching after "(expired)" picks the stats printed once the buff ended.
            Assert.Contains("stats: damage 12, attack speed 1, move speed 7", output.Substring(output.IndexOf("(expired)")));
            // 9.5 left fits a 30 s cooldown counted from the press, 0.5 + 20 s earlier.
            Assert.Contains("LuffyGearSecond stock 0/1, cooldown 9.5", output);
        }

        [Fact]
        public void BodyArrivesInItsPodAndRubberBodyTakesNoFallDamageWhileAnEnemyDoes()
        {
            using var game = new Game();
            // Both bodies start 40 m up, the Lemurian 5 m off in x and z.
            string output = game.Play("spawn LemurianBody 5 40 5", "tp 0 40 0", "wait 4", "status");
            Assert.Contains("run started as LuffyBody(Clone) (Monkey D. Luffy), arriving in SurvivorPod, crosshair StandardCrosshair", output);
            Assert.Contains("LuffyBody(Clone) lands at", output);
            Assert.Contains("health 250/250", output);
            // Exactly one hit from the world attacker, the Lemurian's fall damage.
            Assert.Single(Output.Damage(output, "LemurianBody", "world"));
        }
    }
}
