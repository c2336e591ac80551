using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RoR2;
using UnityEngine;

namespace LuffyMod.Modules
{
    // Luffy's move sounds, played through mci (winmm) from a dedicated background THREAD, so no
    // mci call ever runs on the Unity main thread.
    //
    // mp3 effects are opened as mpegvideo. Each clip opens several aliases of the SAME file and
    // cycles through them, so overlapping plays of one clip each get their own alias.
    internal static class LuffyAudio
    {
        // name → number of aliases
        private static readonly (string name, int count)[] ClipList =
        {
            ("pistol", 4),
            ("gatling", 2),
            ("rocket", 2),
            ("gear2", 2),
            ("giantgatling", 2),
            ("intro", 2),
        };

        internal class Clip
        {
            public string name;
            public string path;
            public string[] aliases;
            public int[] generation; // per alias; makes delayed fade-stops safe against reuse
            public int next;
        }

        // A voice a piece of state can stop: which alias, and that alias's generation counter
        // at the moment it was played (so a later fade-out cannot cut a newer playback).
        internal struct Voice
        {
            public Clip clip;
            public int index;
            public int generation;
            public bool valid;

            // What was asked of the mixer, kept so a later stop can fade from here
            // (in the game's MasterVolume × SFXVolume × our Sound.Volume scale).
            public float volume;
        }

        private static Thread worker;
        private static readonly Dictionary<string, Clip> clips = new Dictionary<string, Clip>();
        private static readonly Queue<Action> jobs = new Queue<Action>();
        private static readonly AutoResetEvent signal = new AutoResetEvent(false);
        private static bool disabled;

        [DllImport("winmm.dll", EntryPoint = "mciSendStringW", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, StringBuilder returnValue,
            int returnLength, IntPtr callback);

        [DllImport("winmm.dll", EntryPoint = "mciGetErrorStringW", CharSet = CharSet.Unicode)]
        private static extern bool mciGetErrorString(int error, StringBuilder text, int length);

        internal static void Init()
        {
            try
            {
                string folder = Path.GetDirectoryName(typeof(LuffyAudio).Assembly.Location);
                foreach (var (name, count) in ClipList)
                {
                    string file = "luffy_sfx_" + name + ".mp3";
                    string path = Path.Combine(folder, file);
                    if (!File.Exists(path)) path = Path.Combine(folder, "AssetBundles", file);
                    if (!File.Exists(path))
                    {
                        Log.Warning("LuffyMod: sound missing: " + file);
                        continue;
                    }
                    var c = new Clip { name = name, path = path, aliases = new string[count], generation = new int[count] };
                    for (int i = 0; i < count; i++) c.aliases[i] = "luffysfx_" + name + "_" + i;
                    clips[name] = c;
                }
                if (clips.Count == 0) { disabled = true; return; }

                worker = new Thread(WorkerLoop) { IsBackground = true, Name = "LuffyMod audio" };
                try { worker.SetApartmentState(ApartmentState.STA); } catch { }
                worker.Start();

                Enqueue(OpenAll);
                Application.quitting += () => { Enqueue(() => Send("close all")); };
            }
            catch (Exception ex) { disabled = true; Log.Warning("LuffyMod: move sounds disabled: " + ex.Message); }
        }

        private static void OpenAll()
        {
            int opened = 0, total = 0;
            foreach (var clip in clips.Values)
                foreach (string alias in clip.aliases)
                {
                    total++;
                    if (Send("open \"" + clip.path + "\" type mpegvideo alias " + alias) == 0) opened++;
                }
            Log.Info("LuffyMod: move sounds ready (" + opened + "/" + total + " voices, " + clips.Count + " clips).");
            if (opened == 0) disabled = true;
        }

        private static int Send(string cmd)
        {
            int code;
            try { code = mciSendString(cmd, null, 0, IntPtr.Zero); }
            catch (Exception ex) { Log.Warning("LuffyMod: sound call failed (" + ex.GetType().Name + "): " + ex.Message); disabled = true; return -1; }
            if (code != 0)
            {
                var sb = new StringBuilder(256);
                try { mciGetErrorString(code, sb, sb.Capacity); } catch { }
                Log.Warning("LuffyMod: sound error " + code + " (" + sb + ") on: " + cmd);
            }
            return code;
        }

        private static void Enqueue(Action a) { lock (jobs) jobs.Enqueue(a); signal.Set(); }

        private static void WorkerLoop()
        {
            while (true)
            {
                signal.WaitOne();
                while (true)
                {
                    Action job = null;
                    lock (jobs) { if (jobs.Count > 0) job = jobs.Dequeue(); }
                    if (job == null) break;
                    try { job(); }
                    catch (Exception ex) { Log.Warning("LuffyMod: sound job failed: " + ex.Message); }
                }
            }
        }

        internal static Voice Play(string name, Vector3 position) => Play(name, position, true);

        // distanceFade: false plays the sound without the distance falloff.
        internal static Voice Play(string name, Vector3 position, bool distanceFade)
        {
            var none = default(Voice);
            if (disabled) return none;
            if (!clips.TryGetValue(name, out var clip)) return none;
            float volume = MasterVolume() * (distanceFade ? DistanceFactor(position) : 1f);
            if (volume <= 0.01f) return none;

            int index = clip.next;
            clip.next = (clip.next + 1) % clip.aliases.Length;
            string alias = clip.aliases[index];
            int level = Mathf.Clamp(Mathf.RoundToInt(volume * 1000), 0, 1000);

            int generation;
            lock (clip) generation = ++clip.generation[index];

            Enqueue(() =>
            {
                Send("stop " + alias);
                Send("setaudio " + alias + " volume to " + level.ToString(CultureInfo.InvariantCulture));
                Send("play " + alias + " from 0");
            });

            return new Voice { clip = clip, index = index, generation = generation, valid = true, volume = volume };
        }

        // Fades a playback down smoothly and stops it (used when a state ends mid-sound, so
        // the loop does not just go silent). The fade runs on the sound thread and does
        // nothing if the alias has since been reused by a newer playback.
        internal static void Stop(Voice v, float fadeSeconds)
        {
            if (!v.valid || disabled) return;
            var clip = v.clip;
            int index = v.index;
            int generation = v.generation;
            string alias = clip.aliases[index];
            float start = v.volume;

            // one step a job, the next queued 40 ms later, so plays queued meanwhile are not held up
            int steps = Mathf.Clamp(Mathf.RoundToInt(fadeSeconds / 0.04f), 0, 25);
            int i = steps;
            Action step = null;
            step = () =>
            {
                lock (clip) { if (clip.generation[index] != generation) return; }
                if (--i < 0) { Send("stop " + alias); return; }
                int level = Mathf.RoundToInt(start * 1000 * i / Mathf.Max(1, steps));
                Send("setaudio " + alias + " volume to " + level.ToString(CultureInfo.InvariantCulture));
                Task.Delay(40).ContinueWith(_ => Enqueue(step));
            };
            Enqueue(step);
        }

        // Global volume: game Master × SFX sliders × the mod's own setting.
        private static float MasterVolume()
        {
            float master = ReadVolume(AudioManager.cvVolumeMaster);
            float sfx = ReadVolume(AudioManager.cvVolumeSfx);
            return Mathf.Clamp01(master * sfx * LuffyConfig.SoundVolume);
        }

        private static float ReadVolume(RoR2.ConVar.BaseConVar cv)
        {
            try { if (cv != null && float.TryParse(cv.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return Mathf.Clamp01(v / 100f); }
            catch { }
            return 1f;
        }

        // 1 up close or with nobody around, easing to 0 between 15 and 75 m from the listener
        // (mci has no 3D panning, so this is what makes a move far across a stage quieter).
        private static float DistanceFactor(Vector3 position)
        {
            try
            {
                foreach (var rig in CameraRigController.readOnlyInstancesList)
                {
                    if (!rig || !rig.sceneCam || rig.localUserViewer == null) continue;
                    float d = Vector3.Distance(rig.sceneCam.transform.position, position);
                    return Mathf.Clamp01(1f - (d - 15f) / 60f);
                }
            }
            catch { }
            return 1f;
        }
    }
}
