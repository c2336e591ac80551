/*
 * Drives Luffy's Gatling, Rocket and Giant Gatling in a game process and counts what the log
 * records. That includes damage lines per enemy, camera, shake and particle events, stock and
 * cooldown, and the meter's GUI labels. Rocket tests first run the game once so the config file
 * exists, then turn on impact logging.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LuffyMod.Tests
{
    // The Gatling, the Rocket and the Giant Gatling in a run.
    public class MovesTests
    {
        [Fact]
        public void GatlingBarrageFliesAndStartsItsCooldownAtTheEnd()
        {
            using var game = new Game();
            string output = game.Play("spawn BeetleQueen2Body 0 1 10", "aim 0 1 10", "press secondary", "wait 0.1", "release secondary",
                "move 0 0 1", "press jump", "wait 1", "status", "release jump", "move 0 0 0", "wait 5", "status");
            var hits = Output.Damage(output, "BeetleQueen2Body");
            // Output.Damage collects every hit on the Beetle Queen: about sixty land, each 8.4 or
            // exactly double.
            Assert.InRange(hits.Count, 58, 62);
            Assert.All(hits, h => Assert.True(h == 8.4f || h == 16.8f));
            // The first status, one second in while jumping and moving, shows Luffy over 3 m up,
            // so the barrage continues while airborne.
            Assert.True(Output.Position(output, "Luffy", 0).y > 3f);
            // Each camera, shake and particle event appears once, so the barrage ends its effects
            // a single time.
            Assert.Equal(1, Output.Count(output, "[Camera] override on: fov 50"));
            Assert.Equal(1, Output.Count(output, "[Camera] override off"));
            Assert.Equal(1, Output.Count(output, "[Shake] LuffyGatlingShake end"));
            Assert.Equal(1, Output.Count(output, "[Particles] LuffyGatlingSpeedLines stop"));
            Assert.DoesNotContain("Particle Velocity curves must all be in the same mode", output);
            Assert.Matches(@"LuffyGumGumGatling stock 0/1, cooldown 8\.9", output);
        }

        [Fact]
        public void GatlingPunchesFasterInGearSecond()
        {
            using var game = new Game();
            string output = game.Play("spawn BeetleQueen2Body 0 1 10", "aim 0 1 10", "press special", "wait 0.2", "release special",
                "press secondary", "wait 0.1", "release secondary", "wait 5.5");
            // With Gear Second active, the same barrage lands about 135 hits in 5.5 s, against
            // about 60 without it.
            Assert.InRange(Output.Damage(output, "BeetleQueen2Body").Count, 133, 137);
        }

        [Fact]
        public void RocketPullsToTerrainAndHitsHarderTheFaster()
        {
            using var game = new Game();
            game.Play();
            game.SetConfig("LogRocketImpacts", "true");
            string output = game.Play("block 0 2 30 10 6 1", "spawn LemurianBody 2 1 27", "aim 0 2 29", "press utility", "wait 2", "release utility", "status");
            var impact = Regex.Match(output, @"\[Rocket\] IMPACT \(reached target\) t=[\d.]+s speed=([\d.]+)m/s coef=([\d.]+)");
            Assert.True(impact.Success);
            Assert.Contains("[Rocket] grip terrain", output);
            float coef = float.Parse(impact.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
            // The impact coefficient lies between 3 and 9, and the Lemurian's single hit equals it
            // times 12 to one decimal; a coefficient of 5.0 would give 60.
            Assert.InRange(coef, 3f, 9f);
            Assert.Equal(coef * 12f, Output.Damage(output, "LemurianBody").Single(), 1);
            // Luffy ends past z 25, pulled toward the block at z 30.
            Assert.True(Output.Position(output, "Luffy").z > 25f);
        }

        [Fact]
        public void RocketGrabsAnEnemyReleasesWithTheKeyAndRefundsAMiss()
        {
            using var game = new Game();
            game.Play();
            game.SetConfig("LogRocketImpacts", "true");
            string grab = game.Play("spawn LemurianBody 0 1 20", "aim 0 1 20", "press utility", "wait 2", "release utility");
            Assert.Contains("[Rocket] grip LemurianBody(Clone)", grab);
            // 36 to 108 is the same 3 to 9 coefficient range times 12.
            Assert.InRange(Output.Damage(grab, "LemurianBody").Single(), 36f, 108f);

            string released = game.Play("block 0 2 55 10 6 1", "aim 0 2 54", "press utility", "wait 0.8", "release utility", "wait 1");
            Assert.Contains("[Rocket] release (key released)", released);
            // Letting go after 0.8 s, before reaching the block at z 55, ends the pull without an
            // impact.
            Assert.DoesNotContain("IMPACT", released);

            string missed = game.Play("aim 0 50 -100", "press utility", "wait 0.2", "release utility", "status");
            Assert.Contains("[Rocket] miss (nothing within 60m)", missed);
            // The missed Rocket's charge is back right afterwards.
            Assert.Contains("LuffyGumGumRocket stock 1/1", missed);
        }

        [Fact]
        public void GiantGatlingFiresOnlyWithAFullMeter()
        {
            using var game = new Game();
            string output = game.Play("spawn BeetleQueen2Body 0 1 10", "spawn BeetleQueen2Body 2 1 10", "spawn BeetleQueen2Body -2 1 10", "aim 0 1 10",
                "press X", "wait 0.1", "release X", "press primary", "wait 14", "release primary", "wait 1.3", "status",
                "press X", "wait 0.1", "release X", "wait 0.6", "hurt 50", "status", "wait 5", "status");
            // Text before the first "X" label covers the early X press and the 14 s of Pistol: no
            // invincibility there means that press did nothing, while the meter showed the 40s.
            string before = output.Substring(0, output.IndexOf("[GUI] label \"X\""));
            Assert.DoesNotContain("bdHiddenInvincibility", before);
            Assert.Matches(@"label ""4\d%""", before);
            string ult = output.Substring(output.IndexOf("+bdHiddenInvincibility"));
            // After the "X" label, the meter reads 0% again once the ultimate is used.
            Assert.Contains("[GUI] label \"0%\"", output.Substring(output.IndexOf("[GUI] label \"X\"")));
            Assert.Contains("LuffyBody(Clone) is invincible: 50 rejected", ult);
            Assert.True(Output.Position(output, "Luffy", 1).y > 5f);
            // Only 48 and 96 damage lines count as blasts: 28 to 33 per Beetle Queen, times three.
            var blasts = Output.Damage(ult, "BeetleQueen2Body").Where(d => d == 48f || d == 96f).Count();
            Assert.InRange(blasts, 3 * 28, 3 * 33);
            // The last "Luffy at" status shows the ultimate spent.
            Assert.Contains("LuffyGumGumGiantGatling stock 0/1", output.Substring(output.LastIndexOf("Luffy at")));
        }
    }
}
