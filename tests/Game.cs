using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace LuffyMod.Tests
{
    // Runs the start (the example) in its own process on a game folder of its own, feeding it typed commands.
    internal sealed class Game : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "luffy-test-" + Guid.NewGuid().ToString("N"));

        public string ConfigPath => Path.Combine(Dir, "BepInEx", "config", "com.cytatec.LuffyMod.cfg");
        public string PluginDir => Path.Combine(Dir, "BepInEx", "plugins", "LuffyMod");
        // The folder of the start (Example.dll) and what it ships.
        public string ProgramDir = AppContext.BaseDirectory;

        public string Play(params string[] commands)
        {
            var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(ProgramDir, "Example.dll") + "\" \"" + Dir + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            using var p = Process.Start(psi);
            var stdout = p.StandardOutput.ReadToEndAsync();
            var stderr = p.StandardError.ReadToEndAsync();
            foreach (var c in commands.Append("quit")) p.StandardInput.WriteLine(c);
            p.StandardInput.Close();
            if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException("the start did not finish"); }
            return stdout.Result + stderr.Result;
        }

        // Replaces "Key = value" in the plug-in's config file.
        public void SetConfig(string key, string value)
        {
            var lines = File.ReadAllLines(ConfigPath).Select(l => l.StartsWith(key + " = ") ? key + " = " + value : l);
            File.WriteAllLines(ConfigPath, lines);
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}

namespace LuffyMod.Tests
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text.RegularExpressions;

    // Reading the start's output.
    internal static class Output
    {
        // The damage each hit dealt to bodies whose name starts with `victim`.
        public static List<float> Damage(string output, string victim, string attacker = "LuffyBody") =>
            Regex.Matches(output, @"\[Damage\] " + attacker + @"\S* -> " + victim + @"\S*: ([\d.]+)")
                .Select(m => float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToList();

        // The position status printed for a body ("Luffy" or "enemy NAME"), the n-th time.
        public static (float x, float y, float z) Position(string output, string who, int n = 0)
        {
            var m = Regex.Matches(output, Regex.Escape(who) + @"\S* at \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)")[n];
            float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
            return (F(1), F(2), F(3));
        }

        public static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;
    }
}
