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
