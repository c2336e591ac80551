// Stand-in for the BepInEx loader: plug-in attributes, BaseUnityPlugin, the logger, and the chainloader that starts plug-ins from the plugins folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // As the loader does: metadata, logger and config exist before Awake.
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info) ? info : new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        // Every log line goes here; the console by default.
        public static Action<string> listener = Console.WriteLine;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        // As the loader's console by default: everything but Debug.
        private const LogLevel Shown = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;

        public void Log(LogLevel level, object data) { if ((Shown & level) != 0) listener("[" + level.ToString().PadRight(7) + ":" + SourceName.PadLeft(10) + "] " + data); }
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        // The plug-ins the host itself provides (R2API's modules).
        public static void Provide(params string[] guids)
        {
            foreach (var g in guids) PluginInfos[g] = new PluginInfo { Metadata = new BepInPlugin(g, g, "1.0.0") };
        }

        // Loads every plug-in class found in the plugins folder and starts it on a live object.
        public static void Start(string gameRoot)
        {
            Paths.GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            var manager = new GameObject("BepInEx_Manager");
            // Here plug-ins start in the order their files and types are found, and a hard
            // dependency counts only if its GUID is already in PluginInfos. The BepInEx
            // chainloader instead sorts all plug-ins by their dependencies before starting any.
            foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                Assembly asm;
                try { asm = LoadAssembly(dll); }
                catch (BadImageFormatException) { continue; }
                foreach (var type in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    var missing = type.GetCustomAttributes<BepInDependency>()
                        .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && !PluginInfos.ContainsKey(d.DependencyGUID))
                        .Select(d => d.DependencyGUID).ToList();
                    if (missing.Count > 0)
                    {
                        log.LogError("Could not load [" + meta.Name + " " + meta.Version + "] because it has missing dependencies: " + string.Join(", ", missing));
                        continue;
                    }
                    var info = new PluginInfo { Metadata = meta, Location = dll };
                    PluginInfos[meta.GUID] = info;
                    log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
                }
            }
            log.LogMessage("Chainloader startup complete");
        }

        // An assembly already loaded by name is reused, so a host that references it shares its statics.
        private static Assembly LoadAssembly(string path)
        {
            var name = AssemblyName.GetAssemblyName(path);
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name) ?? Assembly.LoadFrom(path);
        }
    }
}
