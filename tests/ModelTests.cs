/*
 * Checks, from a game process's printed status lines, which model parts are shown as Luffy's
 * skills run. This covers resting arms, stretched sleeves with their end points, the giant arms
 * and fist shots, skins, death and the Loader fallback. Statuses keeps only the part and copies
 * lines, and Points reads coordinates out of one of them. ArmRigTests loads the bundle in this
 * process instead, so it joins the host collection.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LuffyMod.Survivor;
using LuffyMod.Survivor.Components;
using UnityEngine;
using Xunit;

namespace LuffyMod.Tests
{
    public class ModelTests
    {
        // The points a status line shows for a part ("from->to") or for a group of copies ("reaching").
        private static Vector3[] Points(string status, string what)
        {
            // Matches the name, any text up to a '(' with no comma, the first point, then
            // optionally '->' and a second point; "pre_r_sp_arm (0.18, 1.4, 0.2)->(0.1, 1.5, 9.5)"
            // gives two points, an entry with a single point gives one.
            var m = Regex.Match(status, Regex.Escape(what) + @"[^(,]*\(([^)]*)\)(?:->\(([^)]*)\))?");
            Assert.True(m.Success, what + " not in: " + status);
            // Group 0 is the whole match and an unmatched optional group is dropped, so the array
            // holds one or two points, each split on ", " and parsed invariantly.
            return m.Groups.Cast<Group>().Skip(1).Where(g => g.Success).Select(g => g.Value.Split(", ").Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray())
                .Select(v => new Vector3(v[0], v[1], v[2])).ToArray();
        }

        /// <summary>
        /// Each status command prints a shows line and then a copies line, so status n yields s[2n]
        /// for the parts and s[2n+1] for the copies.
        /// </summary>
        private static string[] Statuses(string output) => output.Split("\n").Where(l => l.Contains("mdlLuffy shows") || l.Contains("copies:")).ToArray();

        private const string Rest = "mdlLuffy shows pre_body, pre_face_smile, pre_l_arm, pre_l_leg, pre_r_arm, pre_r_leg";

        [Fact]
        public void TheBundleModelReplacesTheLoadersWithItsRigTwistRagdollSkinsAndDisplay()
        {
            using var game = new Game();
            string output = game.Play("status");
            Assert.Contains("LuffyMod: loaded asset bundle " + Path.Combine(game.PluginDir, "AssetBundles", "luffybundle"), output);
            Assert.Contains("LuffyMod: model swap", output);
            Assert.Contains("stretch-arm rig ready", output);
            Assert.Contains("aim twist ready", output);
            Assert.Contains("ragdoll ready (11 bones)", output);
            Assert.Contains("real Luffy model in use (64 renderers, 5 skin(s))", output);
            Assert.DoesNotContain("not found for ChildLocator", output);
            Assert.Contains("Skins: 0 Straw Hat, 1 Marineford, 2 Alabasta, 3 Stampede, 4 Long Ring Long Land", output);
            Assert.Contains("Display: LuffyDisplay showing mdlLuffy", output);
            Assert.Contains(Rest, output);
        }

        [Fact]
        public void ArmSkillsShowTheSleeveFromTheShoulderToTheTargetThenTheArmAgain()
        {
            using var game = new Game();
            var s = Statuses(game.Play("block 0 1.5 10 6 3 1", "aim 0 1.5 10",
                "press primary", "wait 0.3", "status", "release primary", "wait 1", "status",
                "press secondary", "wait 0.5", "status", "release secondary", "wait 5",
                "press utility", "wait 0.3", "status", "release utility", "wait 1", "status"));
            // Pistol, right hand first: the right sleeve from the right shoulder to the wall, the right arm hidden.
            Assert.DoesNotContain("pre_r_arm", s[0]);
            // Precision 2 compares after rounding to two decimals; 0.18 is the x of the start
            // point at the right shoulder.
            Assert.Equal(0.18f, Points(s[0], "pre_r_sp_arm")[0].x, 2);
            // The end point sits on the block's near face: centred at z 10 with depth 1, the face
            // is at 10 - 0.5 = 9.5.
            Assert.Equal(9.5f, Points(s[0], "pre_r_sp_arm")[1].z, 2);
            // One second after release, the resting set of parts is back.
            Assert.Equal(Rest, s[2].Trim());
            // Gatling: both sleeves out, and afterimage copies.
            Assert.Contains("pre_l_sp_arm", s[4]);
            Assert.Contains("pre_r_sp_arm", s[4]);
            // s[5] is the copies line of the status taken while the Gatling key is held.
            Assert.Contains("copies: LuffyArmAfterimage x", s[5]);
            // Rocket: both sleeves on the wall, then both arms back.
            Assert.Equal(9.5f, Points(s[6], "pre_l_sp_arm")[1].z, 2);
            Assert.Equal(9.5f, Points(s[6], "pre_r_sp_arm")[1].z, 2);
            Assert.Equal(Rest, s[8].Trim());
            Assert.Equal("copies: none", s[9].Trim());
        }

        [Fact]
        public void GiantGatlingShowsTheGiantArmsAndItsFistShotsStopAtAWall()
        {
            using var game = new Game();
            // Twenty "hurt 13" commands come before X; the same run-up in the no-model test is
            // followed by the ultimate's invincibility buff.
            var commands = Enumerable.Repeat("hurt 13", 20).Concat(new[] { "block 0 5 6 40 20 1", "aim 0 1.5 6",
                "press X", "wait 0.1", "release X", "wait 0.9", "status", "wait 4", "status" });
            var s = Statuses(game.Play(commands.ToArray()));
            Assert.Contains("giant_l_arm", s[0]);
            Assert.Contains("giant_r_arm", s[0]);
            Assert.DoesNotContain("pre_r_arm", s[0]);
            // The giant arms punch toward the wall in turns.
            Assert.True(Math.Max(Points(s[0], "giant_l_arm")[1].z, Points(s[0], "giant_r_arm")[1].z) > 4f);
            // This wall is centred at z 6 with depth 1, so its face is at 5.5, plus 0.01 of slack.
            Assert.InRange(Points(s[1], "LuffyGiantFistShot")[0].z, 3f, 5.51f);
            Assert.Equal(Rest, s[2].Trim());
        }

        [Fact]
        public void APickedSkinShowsItsPartsAndALockedOneIsRefused()
        {
            using var game = new Game();
            string output = game.Play("skin 2", "skin 1", "status");
            // Alabasta starts locked, while Marineford (skin 1) can be picked with no unlock.
            Assert.Contains("! skin 2 Alabasta is locked", output);
            Assert.Contains("mdlLuffy shows body, face_normal, l_arm, l_hand_close, r_arm, r_hand_close", output);

            Directory.CreateDirectory(Path.Combine(game.Dir, "UserProfiles"));
            // Writing the Meridian unlockable into the profile file is enough for the next process
            // to allow skin 2.
            File.WriteAllText(Path.Combine(game.Dir, "UserProfiles", "profile.txt"), LuffyMeridianAchievement.unlockableIdentifier);
            Assert.Contains("mdlLuffy shows alab_body, alab_face_normal, alab_l_arm, alab_l_hand_close, alab_l_leg, alab_r_arm, alab_r_hand_close, alab_r_leg",
                game.Play("skin 2", "status"));
        }

        [Fact]
        public void DeathStartsTheRagdollAndStopsTheAimTwistAndArmRig()
        {
            using var game = new Game();
            // "hurt 1000" is far above the 250 base health, so Luffy dies.
            string output = game.Play("spawn LemurianBody 0 1 5", "hurt 1000");
            Assert.Contains("[Ragdoll] mdlLuffy ragdoll started (11 bones, LuffyArmRig off, LuffyAimTwist off)", output);
        }

        [Fact]
        public void WithoutTheModelTheLoadersKeepsOneSkinAndEverySkillWorks()
        {
            using var game = new Game();
            // A first run writes the config file that SetConfig then edits.
            game.Play();
            game.SetConfig("UseLuffyModel", "false");
            // The Pistol aims at the Lemurian standing above the block, the Rocket at the block
            // itself, and the twenty hits come before X as in the Giant Gatling test.
            var commands = new[] { "skin 1", "block 0 1.5 12 8 3 1", "spawn LemurianBody 0 4 12", "wait 0.5", "aim 0 3.9 12",
                "press primary", "wait 0.5", "release primary", "press special", "wait 0.1", "release special",
                "press secondary", "wait 0.5", "release secondary", "aim 0 1.5 12", "press utility", "wait 0.5", "release utility" }
                .Concat(Enumerable.Repeat("hurt 13", 20)).Concat(new[] { "press X", "wait 0.1", "release X", "wait 0.5", "status" });
            string output = game.Play(commands.ToArray());
            // Only the Loader's default skin is listed, so skin 1 is refused.
            Assert.Contains("Skins: 0 SKINMDLLOADERDEFAULT\n", output);
            Assert.Contains("! no skin 1", output);
            Assert.Contains("[Damage] LuffyBody(Clone) -> LemurianBody(Clone): 66", output);
            Assert.Contains("+bdLuffyGear2", output);
            Assert.Contains("Gatling adrenaline", output);
            Assert.Contains("Secondary: LuffyGumGumGatling stock 0/1", output);
            Assert.Contains("Utility: LuffyGumGumRocket stock 0/1", output);
            Assert.Contains("bdHiddenInvincibility", output);
            Assert.Contains("mdlLoader shows mdlLoaderMesh", output);
        }
    }

    // The stretch-arm rig rests on the sleeve's bind poses, which the bundle computes from where the bones sit.
    [Collection("host")]
    public class ArmRigTests
    {
        [Fact]
        public void ADrivenSleeveRunsFromItsShoulderSocketToTheTargetWithTheSpallKeptOnTheTorso()
        {
            var bundle = AssetBundle.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "plugin", "AssetBundles", "luffybundle"));
            var model = bundle.LoadAsset<GameObject>("mdlLuffy");
            var rig = LuffyArmRig.Setup(model);
            Transform Bone(string n) => model.GetComponentsInChildren<Transform>(true).First(t => t.name == n);
            // Positions are taken before Drive, so the checks below compare each joint against
            // where it started.
            Vector3 socket = Bone("l_arm1_sp_joint").position, spall = Bone("l_arm_spall_joint").position, target = new Vector3(-3f, 2f, 6f);

            // The false arguments select the left side here, as every check below is on l_ bones.
            rig.Drive(false, rig.Claim(false), target, 1f);

            // The first sleeve joint stays at its socket, the tenth reaches the target, and the
            // spall joint keeps its torso position, each within 1e-4.
            Assert.True(Vector3.Distance(socket, Bone("l_arm1_sp_joint").position) < 1e-4f);
            Assert.True(Vector3.Distance(target, Bone("l_arm10_sp_joint").position) < 1e-4f);
            Assert.True(Vector3.Distance(spall, Bone("l_arm_spall_joint").position) < 1e-4f);
            Assert.True(Bone("pre_l_sp_arm").gameObject.activeSelf);
            Assert.False(Bone("pre_l_arm").gameObject.activeSelf);
        }
    }
}
