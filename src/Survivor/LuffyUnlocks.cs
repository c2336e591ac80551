/*
 * Creates the three skin UnlockableDefs and registers the display name and description strings for
 * their achievements. Init calls Create once per skin. Create derives language tokens from the
 * achievement id, adds them through LanguageAPI, builds a def named by the unlock id and appends
 * it to the mod's content pack list. The static fields keep the resulting defs.
 */
using LuffyMod.Modules;
using R2API;
using RoR2;
using UnityEngine;

namespace LuffyMod.Survivor
{
    /// <summary>
    /// Luffy's skin gates. An UnlockableDef and a BaseAchievement are
    /// linked by shared strings:
    ///
    ///   achievement id  "LuffyModMementoMori"        -> name/description tokens
    ///   unlock id       "Skins.LuffyMod.MementoMori" -> def.cachedName,
    ///                   the same constant handed to RegisterAchievement.
    ///
    /// The display names/tokens are registered here.
    /// </summary>
    internal static class LuffyUnlocks
    {
        internal static UnlockableDef masteryUnlock;
        internal static UnlockableDef meridianUnlock;
        internal static UnlockableDef mementoUnlock;

        internal static void Init()
        {
            masteryUnlock = Create(
                LuffyMasteryAchievement.unlockableIdentifier,
                LuffyMasteryAchievement.identifier,
                "Luffy: Mastery",
                "As Luffy, beat the game or obliterate on Monsoon.");

            meridianUnlock = Create(
                LuffyMeridianAchievement.unlockableIdentifier,
                LuffyMeridianAchievement.identifier,
                "Luffy: Prime Meridian",
                "As Luffy, clear the event at Prime Meridian.");

            mementoUnlock = Create(
                LuffyMementoMoriAchievement.unlockableIdentifier,
                LuffyMementoMoriAchievement.identifier,
                "Luffy: Memento Mori",
                "As Luffy, defeat what lies beyond the door in Soulbound Threshold.");
        }

        internal static string NameToken(string id)
        {
            // For example, "LuffyModMastery" gives "ACHIEVEMENT_LUFFYMODMASTERY_NAME".
            // ToUpperInvariant keeps the token the same under any culture.
            return "ACHIEVEMENT_" + id.ToUpperInvariant() + "_NAME";
        }

        internal static string DescToken(string id)
        {
            return "ACHIEVEMENT_" + id.ToUpperInvariant() + "_DESCRIPTION";
        }

        private static UnlockableDef Create(string unlockId, string achievementId, string name, string desc)
        {
            LanguageAPI.Add(NameToken(achievementId), name);
            LanguageAPI.Add(DescToken(achievementId), desc);

            UnlockableDef def = ScriptableObject.CreateInstance<UnlockableDef>();
            // cachedName has to match the unlockableIdentifier passed to RegisterAchievement, or
            // the achievement's reward names no def. Only the name token is set on the def; the
            // description token is registered with LanguageAPI but not assigned here.
            def.cachedName = unlockId;
            def.nameToken = NameToken(achievementId);

            ContentPacks.unlockableDefs.Add(def);
            return def;
        }
    }
}
