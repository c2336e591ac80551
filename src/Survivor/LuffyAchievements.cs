/*
 * Skin achievements that each require the body found under the catalog name "LuffyBody". The
 * mastery achievement and the boss-kill base class subscribe to a global game event in
 * OnBodyRequirementMet and unsubscribe in OnBodyRequirementBroken, so they only listen while that
 * body is in play. The mastery check grants on a won run whose difficulty passes a hard-mode,
 * Eclipse or name-token test. The boss-kill base leaves the victim-name match to the abstract
 * IsTarget. The Memento Mori achievement reuses the game's per-survivor ultima clear logic and
 * binds it to the same body.
 */
using RoR2;
using RoR2.Achievements;
using UnityEngine;

namespace LuffyMod.Survivor
{
    /// <summary>
    /// Luffy's skin achievements. All are per-character ("clear the
    /// event as Luffy", not "anyone") through LookUpRequiredBodyIndex.
    /// </summary>
    public abstract class LuffyBaseAchievement : BaseAchievement
    {
        public override BodyIndex LookUpRequiredBodyIndex()
        {
            // The body is looked up by catalog name each time this is called. The Memento Mori
            // class repeats the same lookup in its own override because it doesn't derive from
            // this class.
            return BodyCatalog.FindBodyIndex("LuffyBody");
        }
    }

    /// <summary>
    /// Registers under the identifier and unlockable constants below, with no prerequisite
    /// achievement and no server tracker type, so tracking happens entirely in
    /// OnClientGameOverGlobal.
    /// </summary>
    [RegisterAchievement(
        LuffyMasteryAchievement.identifier,
        LuffyMasteryAchievement.unlockableIdentifier,
        null,
        10u,
        null)]
    public class LuffyMasteryAchievement : LuffyBaseAchievement
    {
        public const string identifier = "LuffyModMastery";
        public const string unlockableIdentifier = "Skins.LuffyMod.Mastery";

        public override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            // The handler exists only while the body requirement holds; OnBodyRequirementBroken
            // removes it, so game-overs played as other characters never reach Grant.
            Run.onClientGameOverGlobal += OnClientGameOverGlobal;
        }

        public override void OnBodyRequirementBroken()
        {
            Run.onClientGameOverGlobal -= OnClientGameOverGlobal;
            base.OnBodyRequirementBroken();
        }

        private void OnClientGameOverGlobal(Run run, RunReport report)
        {
            // "Beat the game, or obliterate on Monsoon."
            if (!report.gameEnding || !report.gameEnding.isWin)
                return;

            // The difficulty comes from the run's rule book; an index with no def ends the check
            // without granting.
            DifficultyIndex index = report.ruleBook.FindDifficulty();
            DifficultyDef diff = DifficultyCatalog.GetDifficultyDef(index);
            if (diff == null)
                return;

            // Monsoon or any harder rung (scalingValue 3 and up) counts,
            // as do Eclipse 1-8 and the Inferno difficulty.
            bool monsoonOrBeyond = diff.countsAsHardMode && diff.scalingValue >= 3f;
            // This relies on Eclipse1 through Eclipse8 being a contiguous range in
            // DifficultyIndex.
            bool eclipse = index >= DifficultyIndex.Eclipse1
                        && index <= DifficultyIndex.Eclipse8;

            if (monsoonOrBeyond || eclipse || diff.nameToken == "INFERNO_NAME")
                Grant();
        }
    }

    /// <summary>
    /// Shared shape of the boss-kill unlocks: listen for any death,
    /// match the victim's body name and grant when it dies.
    /// </summary>
    public abstract class LuffyBossKillAchievement : LuffyBaseAchievement
    {
        protected abstract bool IsTarget(string bodyName);

        public override void OnBodyRequirementMet()
        {
            base.OnBodyRequirementMet();
            GlobalEventManager.onCharacterDeathGlobal += OnDeath;
        }

        public override void OnBodyRequirementBroken()
        {
            GlobalEventManager.onCharacterDeathGlobal -= OnDeath;
            base.OnBodyRequirementBroken();
        }

        private void OnDeath(DamageReport report)
        {
            if (report == null || !report.victimBody)
                return;

            // Unity appends "(Clone)" to instantiated objects, so
            // "FalseSonBossBodyBrokenLunarShard(Clone)" is reduced to the bare prefab name before
            // IsTarget compares it.
            string name = report.victimBody.name.Replace("(Clone)", "");
            if (IsTarget(name))
                Grant();
        }
    }

    [RegisterAchievement(
        LuffyMeridianAchievement.identifier,
        LuffyMeridianAchievement.unlockableIdentifier,
        null,
        10u,
        null)]
    public class LuffyMeridianAchievement : LuffyBossKillAchievement
    {
        public const string identifier = "LuffyModPrimeMeridian";
        public const string unlockableIdentifier = "Skins.LuffyMod.PrimeMeridian";

        // Lunar half of the Prime Meridian boss.
        protected override bool IsTarget(string n) =>
            n.StartsWith("FalseSonBossBodyBrokenLunarShard");
    }

    [RegisterAchievement(
        LuffyMementoMoriAchievement.identifier,
        LuffyMementoMoriAchievement.unlockableIdentifier,
        null,
        10u,
        typeof(LuffyMementoMoriAchievement.LuffyMementoMoriServerAchievement))]
    public class LuffyMementoMoriAchievement : BasePerSurvivorClearUltimaAchievement
    {
        public const string identifier = "LuffyModMementoMori";
        public const string unlockableIdentifier = "Skins.LuffyMod.MementoMori";

        // "As Luffy X": per-character path, bound to our survivor.
        public override BodyIndex LookUpRequiredBodyIndex()
        {
            return BodyCatalog.FindBodyIndex("LuffyBody");
        }

        /// <summary>
        /// Adds nothing to its base class; it exists so that RegisterAchievement can name a server
        /// tracker type for this achievement.
        /// </summary>
        public class LuffyMementoMoriServerAchievement : BasePerSurvivorClearUltimaServerAchievement
        {
        }
    }
}
