/*
 * Gathers the mod's bodies, masters, survivors, skills, entity states, buffs and unlockables in
 * static lists and hands them to the game as one content pack. Initialize subscribes to the
 * content manager's provider collection, and the handler registers this instance. The game then
 * calls LoadStaticContentAsync, which copies each list into contentPack, and
 * GenerateContentPackAsync, which copies that pack into the output. The lists must be filled
 * before LoadStaticContentAsync runs, because ToArray takes a snapshot and later additions are not
 * seen.
 */
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LuffyMod.Modules
{
    internal class ContentPacks : IContentPackProvider
    {
        /// <summary>
        /// Also written into contentPack.identifier during loading, so the pack and the provider
        /// carry the same id.
        /// </summary>
        public string identifier => "com.cytatec.LuffyMod";

        internal ContentPack contentPack = new ContentPack();

        /// <summary>
        /// Shared registries that other modules append to during setup; they are only read when the
        /// static content load runs.
        /// </summary>
        public static List<GameObject> bodyPrefabs = new List<GameObject>();
        public static List<GameObject> masterPrefabs = new List<GameObject>();
        public static List<SurvivorDef> survivorDefs = new List<SurvivorDef>();
        public static List<SkillFamily> skillFamilies = new List<SkillFamily>();
        public static List<SkillDef> skillDefs = new List<SkillDef>();
        public static List<Type> entityStates = new List<Type>();
        public static List<BuffDef> buffDefs = new List<BuffDef>();
        public static List<UnlockableDef> unlockableDefs = new List<UnlockableDef>();

        public void Initialize()
        {
            // Must be called before the content manager collects providers, or this pack is never
            // registered.
            ContentManager.collectContentPackProviders += ContentManager_collectContentPackProviders;
        }

        private void ContentManager_collectContentPackProviders(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
        {
            addContentPackProvider(this);
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            this.contentPack.identifier = this.identifier;
            // Each Add takes an array, so every list is copied once here; an empty list adds
            // nothing.
            this.contentPack.bodyPrefabs.Add(bodyPrefabs.ToArray());
            this.contentPack.masterPrefabs.Add(masterPrefabs.ToArray());
            this.contentPack.survivorDefs.Add(survivorDefs.ToArray());
            this.contentPack.skillDefs.Add(skillDefs.ToArray());
            this.contentPack.skillFamilies.Add(skillFamilies.ToArray());
            this.contentPack.entityStateTypes.Add(entityStates.ToArray());
            this.contentPack.buffDefs.Add(buffDefs.ToArray());
            this.contentPack.unlockableDefs.Add(unlockableDefs.ToArray());

            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // The output pack receives a copy of everything gathered in the static load step.
            ContentPack.Copy(this.contentPack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        /// <summary>
        /// Nothing is left to finalize, so progress is reported as complete at once.
        /// </summary>
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }
    }
}
