// Stand-in for the game's content loading (providers and their three steps), its catalogs, language lookup and LegacyResourcesAPI.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> items = new List<T>();
        public void Add(T[] assets) => items.AddRange(assets);
        public int Count => items.Count;
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<GameObject> masterPrefabs = new NamedAssetCollection<GameObject>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public readonly NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public readonly NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        public readonly NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public readonly NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
            dest.masterPrefabs.Add(src.masterPrefabs.ToArray());
            dest.survivorDefs.Add(src.survivorDefs.ToArray());
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.skillFamilies.Add(src.skillFamilies.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
            dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.unlockableDefs.Add(src.unlockableDefs.ToArray());
        }
    }

    public class LoadStaticContentAsyncArgs
    {
        public float progress;
        public void ReportProgress(float p) => progress = p;
    }

    public class GetContentPackAsyncArgs
    {
        public ContentPack output = new ContentPack();
        public float progress;
        public void ReportProgress(float p) => progress = p;
    }

    public class FinalizeAsyncArgs
    {
        public float progress;
        public void ReportProgress(float p) => progress = p;
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        public static readonly List<ContentPack> allLoadedContentPacks = new List<ContentPack>();

        // What the game does at start: collect the providers, run their three steps, and fill the catalogs.
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider> { new RoR2.VanillaContent.Provider() };
            collectContentPackProviders?.Invoke(p => providers.Add(p));
            foreach (var provider in providers)
            {
                Drain(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var args = new GetContentPackAsyncArgs();
                Drain(provider.GenerateContentPackAsync(args));
                Drain(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                allLoadedContentPacks.Add(args.output);
                Debug.Log("content pack " + provider.identifier + ": " + args.output.bodyPrefabs.Count + " bodies, " + args.output.survivorDefs.Count + " survivors, "
                    + args.output.skillDefs.Count + " skills, " + args.output.buffDefs.Count + " buffs, " + args.output.unlockableDefs.Count + " unlockables");
            }
            Catalogs.Build(allLoadedContentPacks);
            AchievementManager.OnContentLoaded();
        }

        /// <summary>
        /// Runs each loading step to its end at once, stepping into any nested enumerator it
        /// yields, unlike the game, which spreads these steps across frames.
        /// </summary>
        private static void Drain(IEnumerator e)
        {
            while (e.MoveNext()) if (e.Current is IEnumerator inner) Drain(inner);
        }
    }
}

namespace RoR2
{
    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public string cachedName, displayNameToken, descriptionToken, outroFlavorToken, mainEndingEscapeFailureFlavorToken;
        public float desiredSortPosition;
        public UnlockableDef unlockableDef;
        public bool hidden;
    }

    public class UnlockableDef : ScriptableObject
    {
        public string cachedName, nameToken;
        public Sprite achievementIcon;
    }

    internal static class Catalogs
    {
        internal static readonly List<GameObject> bodies = new List<GameObject>();
        internal static readonly List<GameObject> masters = new List<GameObject>();
        internal static readonly List<SurvivorDef> survivors = new List<SurvivorDef>();
        internal static readonly List<BuffDef> buffs = new List<BuffDef>();
        internal static readonly List<UnlockableDef> unlockables = new List<UnlockableDef>();

        internal static void Build(IEnumerable<ContentPack> packs)
        {
            foreach (var p in packs)
            {
                bodies.AddRange(p.bodyPrefabs);
                masters.AddRange(p.masterPrefabs);
                survivors.AddRange(p.survivorDefs);
                buffs.AddRange(p.buffDefs);
                unlockables.AddRange(p.unlockableDefs);
            }
            survivors.Sort((a, b) => a.desiredSortPosition.CompareTo(b.desiredSortPosition));
            for (int i = 0; i < buffs.Count; i++) buffs[i].buffIndex = (BuffIndex)i;
        }
    }

    public static class BodyCatalog
    {
        public static BodyIndex FindBodyIndex(string bodyName)
        {
            int i = Catalogs.bodies.FindIndex(b => b.name == bodyName);
            return i < 0 ? BodyIndex.None : (BodyIndex)i;
        }
        public static BodyIndex FindBodyIndex(GameObject body) => body ? FindBodyIndex(body.name.Replace("(Clone)", "")) : BodyIndex.None;
        public static GameObject GetBodyPrefab(BodyIndex index) => index >= 0 && (int)index < Catalogs.bodies.Count ? Catalogs.bodies[(int)index] : null;
    }

    public static class MasterCatalog
    {
        public static GameObject FindMasterPrefab(string name) => Catalogs.masters.FirstOrDefault(m => m.name == name);
    }

    public static class SurvivorCatalog
    {
        public static IEnumerable<SurvivorDef> orderedSurvivorDefs => Catalogs.survivors;
        public static SurvivorDef FindSurvivorDef(string cachedName) => Catalogs.survivors.FirstOrDefault(s => s.cachedName == cachedName);
    }

    public static class UnlockableCatalog
    {
        public static UnlockableDef GetUnlockableDef(string name) => Catalogs.unlockables.FirstOrDefault(u => u.cachedName == name);
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var s) ? s : token;
    }

    public static class LegacyResourcesAPI
    {
        // Legacy resource paths of the stand-in game's own content.
        public static readonly Dictionary<string, Func<UnityEngine.Object>> paths = new Dictionary<string, Func<UnityEngine.Object>>();
        /// <summary>
        /// Answers only paths registered in paths, and only once VanillaContent.Built is set,
        /// giving null otherwise, unlike the game, which loads the asset by its path from the
        /// game's own content.
        /// </summary>
        public static T Load<T>(string path) where T : UnityEngine.Object => VanillaContent.Built && paths.TryGetValue(path, out var make) ? make() as T : null;
    }
}
