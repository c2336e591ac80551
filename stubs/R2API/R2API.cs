// Stand-in for R2API: module GUIDs, PrefabAPI.InstantiateClone, LanguageAPI, RecalculateStatsAPI, NetworkCompatibility.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace R2API
{
    public static class R2API
    {
        public const string PluginGUID = "com.bepis.r2api";
    }

    public static class PrefabAPI
    {
        public const string PluginGUID = "com.bepis.r2api.prefab";

        // A deep copy of the hierarchy, its inner references pointed at the copies, kept as a prefab.
        public static GameObject InstantiateClone(this GameObject g, string nameToSet, bool registerNetwork = true)
        {
            // registerNetwork is ignored here. In R2API, a true value also registers the clone as
            // a networked prefab.
            var map = new Dictionary<UnityEngine.Object, UnityEngine.Object>();
            var clone = CloneHierarchy(g, map);
            clone.name = nameToSet;
            Engine.MakePrefab(clone);
            return clone;
        }

        private static GameObject CloneHierarchy(GameObject g, Dictionary<UnityEngine.Object, UnityEngine.Object> map) => UnityEngine.Prefabs.Copy(g, map);
    }

    public static class LanguageAPI
    {
        public const string PluginGUID = "com.bepis.r2api.language";
        public static void Add(string key, string value) => Language.strings[key] = value;
    }

    public static class RecalculateStatsAPI
    {
        public const string PluginGUID = "com.bepis.r2api.recalculatestats";

        public class StatHookEventArgs
        {
            public float healthMultAdd, moveSpeedMultAdd, attackSpeedMultAdd, damageMultAdd, critAdd, armorAdd;
        }
        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);
        public static event StatHookEventHandler GetStatCoefficients;

        internal static void Collect(CharacterBody body, StatHookEventArgs args) => GetStatCoefficients?.Invoke(body, args);
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel { NoNeedForSync, EveryoneMustHaveMod }
    public enum VersionStrictness { DifferentModVersionsAreOk, EveryoneNeedSameModVersion }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel CompatibilityLevel { get; }
        public VersionStrictness VersionStrictness { get; }
        public NetworkCompatibility(CompatibilityLevel compatibility = CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness versionStrictness = VersionStrictness.EveryoneNeedSameModVersion)
        {
            CompatibilityLevel = compatibility; VersionStrictness = versionStrictness;
        }
    }
}
