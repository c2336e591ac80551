/*
 * Runs the program and reads its "[winmm]" log lines to check the move sounds. The checks cover
 * clip loading, voice volume, the Gatling fade, and what happens when one clip or the sound
 * library is missing. ProgramWithout builds a copy of the program folder that lacks one file, and
 * Game.ProgramDir is pointed at that copy. SoundVolumeTests calls LuffyAudio directly in this
 * process. It checks distance falloff, the sfx slider and the display voice against a camera rig
 * it builds and destroys itself.
 */
using System;
using System.IO;
using System.Linq;
using LuffyMod.Modules;
using LuffyMod.Survivor.Components;
using RoR2;
using UnityEngine;
using Xunit;

namespace LuffyMod.Tests
{
    // The sounds run on their own thread: each run ends with a long `wait`, so a fade has finished before the quit.
    public class SoundTests
    {
        /// <summary>
        /// Splits on '\n' and trims a trailing '\r', so whole-line comparisons work with either
        /// line ending.
        /// </summary>
        private static string[] Lines(string output) => output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        // A copy of the start's folder (the program and the plug-in it ships) without one of its files.
        private static string ProgramWithout(Game game, string leftOut)
        {
            string from = AppContext.BaseDirectory, to = Path.Combine(game.Dir, "program");
            foreach (var file in Directory.GetFiles(from).Concat(Directory.GetFiles(Path.Combine(from, "plugin"), "*", SearchOption.AllDirectories)))
            {
                string dest = Path.Combine(to, Path.GetRelativePath(from, file));
                // leftOut must be relative to the base directory, such as Path.Combine("plugin",
                // "AssetBundles", name), because it is compared against that relative path.
                if (Path.GetRelativePath(from, file) == leftOut) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                File.Copy(file, dest);
            }
            return to;
        }

        [Fact]
        public void MovesPlayTheirClipsAndTheGatlingFadesOutWhenItEnds()
        {
            using var game = new Game();
            string output = game.Play("spawn LemurianBody 0 1 10", "aim 0 1 10", "press primary", "wait 5", "release primary",
                "press secondary", "wait 6", "release secondary", "press primary", "wait 0.1", "release primary", "wait 30");
            Assert.Contains("move sounds ready (14/14 voices, 6 clips)", output);
            // Luffy's display speaks at character select and fades out when the run starts.
            int faded = output.IndexOf("[winmm] setaudio luffysfx_intro_0 volume to 0");
            // The intro play must exist (index 0 or more) and come before its fade to zero.
            Assert.InRange(output.IndexOf("[winmm] play luffysfx_intro_0 from 0"), 0, faded);
            Assert.True(faded > output.IndexOf("run started"));
            Assert.Contains("[winmm] setaudio luffysfx_pistol_0 volume to 800", output);
            for (int i = 0; i < 4; i++) Assert.Contains("[winmm] play luffysfx_pistol_" + i + " from 0", output);
            // Ten fade steps of 80 from 800: 720, 640, and so on down to 0.
            var fade = Enumerable.Range(1, 10).Select(i => "[winmm] setaudio luffysfx_gatling_0 volume to " + (800 - 80 * i));
            // The full Gatling sequence is a stop before it starts, volume set to 800, play from
            // 0, the ten steps, and a final stop. Open lines are filtered out below.
            var expected = new[] { "[winmm] stop luffysfx_gatling_0", "[winmm] setaudio luffysfx_gatling_0 volume to 800", "[winmm] play luffysfx_gatling_0 from 0" }
                .Concat(fade).Append("[winmm] stop luffysfx_gatling_0");
            Assert.Equal(expected, Lines(output).Where(l => l.Contains("luffysfx_gatling_0") && !l.StartsWith("[winmm] open")));
            // A punch right after the Gatling plays while its fade still runs.
            var afterGatling = Lines(output).SkipWhile(l => l != "[winmm] setaudio luffysfx_gatling_0 volume to 720").ToList();
            // FindIndex returns -1 when nothing matches, so the lower bound 0 also requires that a
            // pistol play exists after the fade began and before the Gatling's final stop.
            Assert.InRange(afterGatling.FindIndex(l => l.StartsWith("[winmm] play luffysfx_pistol")), 0, afterGatling.IndexOf("[winmm] stop luffysfx_gatling_0"));
            // Closing all devices is the last sound call of the run.
            Assert.Equal("[winmm] close all", Lines(output).Last(l => l.StartsWith("[winmm]")));
            Assert.DoesNotContain("sound error", output);
        }

        [Fact]
        public void AMissingClipAloneIsSkippedAndVolumeZeroPlaysNothing()
        {
            using var game = new Game();
            game.ProgramDir = ProgramWithout(game, Path.Combine("plugin", "AssetBundles", "luffy_sfx_gear2.mp3"));
            string output = game.Play("press special", "wait 1", "press primary", "wait 30");
            Assert.Equal("[Warning:  LuffyMod] LuffyMod: sound missing: luffy_sfx_gear2.mp3", Assert.Single(Lines(output), l => l.Contains("sound missing")));
            // Without gear2 the counts drop from 14 voices and 6 clips to 12 and 5, so that clip
            // held two voices and the other clips still load.
            Assert.Contains("move sounds ready (12/12 voices, 5 clips)", output);
            Assert.DoesNotContain("luffysfx_gear2", output);
            Assert.Contains("[winmm] play luffysfx_pistol_0 from 0", output);

            game.SetConfig("Volume", "0");
            // At Volume 0 nothing is played, but the devices are still closed at quit.
            output = game.Play("press primary", "wait 30");
            Assert.Contains("[winmm] close all", output);
            Assert.DoesNotContain("[winmm] play", output);
        }

        [Fact]
        public void WithoutTheDeviceSoundsStayOffAndTheGameGoesOn()
        {
            using var game = new Game();
            game.ProgramDir = ProgramWithout(game, "libwinmm.dll.so");
            string output = game.Play("press secondary", "wait 6", "status", "wait 30");
            // The clips are still counted as loaded even though no voice could be opened.
            Assert.Contains("move sounds ready (0/14 voices, 6 clips)", output);
            // The 14 opens fail (and the close at quit, if it runs before the exit); the Gatling tries nothing.
            Assert.InRange(Lines(output).Count(l => l.Contains("sound call failed (DllNotFoundException)")), 14, 15);
            // The Gatling still ran and used its stock, so a failing sound library does not stop
            // the skill.
            Assert.Contains("Secondary: LuffyGumGumGatling stock 0/1, cooldown 9", output);
        }
    }

    /// <summary>
    /// Tests in one xUnit collection run one at a time, so the static LuffyAudio and the sfx slider
    /// are not changed by two tests at once.
    /// </summary>
    [Collection("host")]
    public class SoundVolumeTests
    {
        [Fact]
        public void VolumeFollowsTheSlidersAndFadesFrom15MetresToTheCameraButNotForTheDisplay()
        {
            // LuffyAudio is static: the plug-in loaded in this process by another test may have set it up already.
            if (!LuffyAudio.Play("pistol", Vector3.zero).valid) LuffyAudio.Init();
            // The camera is created at the origin, and the distances in the asserts below are
            // measured from it.
            var rig = new GameObject("Rig").AddComponent<CameraRigController>();
            rig.sceneCam = new GameObject("Camera").AddComponent<Camera>();
            rig.localUserViewer = new LocalUser();
            try
            {
                // Volume 0.8 holds up to 15 m and falls linearly to 0 at 75 m. At 45 m, halfway,
                // it is 0.4, and at 75 m the play is not valid.
                Assert.Equal(0.8f, LuffyAudio.Play("pistol", new Vector3(0f, 0f, 15f)).volume, 3);
                Assert.Equal(0.4f, LuffyAudio.Play("pistol", new Vector3(0f, 0f, 45f)).volume, 3);
                Assert.False(LuffyAudio.Play("pistol", new Vector3(0f, 0f, 75f)).valid);
                // The slider at 50 halves the result: 0.8 × 0.5 = 0.4.
                AudioManager.cvVolumeSfx.SetString("50");
                Assert.Equal(0.4f, LuffyAudio.Play("pistol", new Vector3(0f, 0f, 15f)).volume, 3);

                var intro = LuffyAudio.Play("intro", Vector3.zero, false).clip;
                // The sum of generation counts the plays of the intro clip, so one new play adds
                // exactly 1.
                int plays = intro.generation.Sum();
                var display = new GameObject("Display");
                display.transform.position = new Vector3(0f, 0f, 75f);
                display.AddComponent<LuffyDisplayVoice>();
                // The display sits at 75 m, where a positional play is not valid, yet its voice
                // still plays once.
                Assert.Equal(plays + 1, intro.generation.Sum());
                UnityEngine.Object.DestroyImmediate(display);
            }
            finally
            {
                // Restores the slider so later tests in the process hear full volume.
                AudioManager.cvVolumeSfx.SetString("100");
                UnityEngine.Object.DestroyImmediate(rig.sceneCam.gameObject);
                UnityEngine.Object.DestroyImmediate(rig.gameObject);
            }
        }
    }
}
