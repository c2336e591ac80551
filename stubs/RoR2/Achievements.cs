// Stand-in for the game's achievements: each [RegisterAchievement] class per signed-in user, its body requirement, grants.
// The stand-in's rule for the per-survivor clear: its final boss body, DoorGuardianBody, dies while the required survivor is played.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2.Achievements;
using UnityEngine;

namespace RoR2
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAchievementAttribute : Attribute
    {
        public readonly string identifier, unlockableRewardIdentifier, prerequisiteAchievementIdentifier;
        public readonly uint lunarCoinReward;
        public readonly Type serverTrackerType;
        public RegisterAchievementAttribute(string identifier, string unlockableRewardIdentifier, string prerequisiteAchievementIdentifier, uint lunarCoinReward, Type serverTrackerType = null)
        {
            this.identifier = identifier; this.unlockableRewardIdentifier = unlockableRewardIdentifier;
            this.prerequisiteAchievementIdentifier = prerequisiteAchievementIdentifier; this.lunarCoinReward = lunarCoinReward; this.serverTrackerType = serverTrackerType;
        }
    }

    public static class AchievementManager
    {
        internal static readonly Dictionary<LocalUser, List<BaseAchievement>> installed = new Dictionary<LocalUser, List<BaseAchievement>>();
        private static bool contentLoaded;

        // A user's achievements are set up once the user is signed in and content is loaded, whichever comes last.
        internal static void OnUserSignedIn(LocalUser user) { if (contentLoaded) Install(user); }

        internal static void OnContentLoaded()
        {
            contentLoaded = true;
            foreach (var user in LocalUserManager.users) Install(user);
        }

        private static void Install(LocalUser user)
        {
            if (installed.ContainsKey(user)) return;
            var list = installed[user] = new List<BaseAchievement>();
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(Types))
            {
                var def = type.GetCustomAttribute<RegisterAchievementAttribute>();
                if (def == null || type.IsAbstract) continue;
                var reward = UnlockableCatalog.GetUnlockableDef(def.unlockableRewardIdentifier);
                // The profile keeps unlocks only, so a reward already held marks its achievement earned.
                if (reward && user.userProfile.HasUnlockable(reward)) continue;
                var a = (BaseAchievement)Activator.CreateInstance(type);
                a.localUser = user; a.def = def; a.reward = reward;
                a.requiredBodyIndex = a.LookUpRequiredBodyIndex();
                if (def.serverTrackerType != null)
                {
                    // This machine is the host, so the server part runs here beside its achievement.
                    a.server = (BaseServerAchievement)Activator.CreateInstance(def.serverTrackerType);
                    a.server.achievement = a;
                    a.server.OnInstall();
                }
                list.Add(a);
            }
            UpdateBodyRequirements();
        }

        private static IEnumerable<Type> Types(Assembly asm)
        {
            try { return asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        // Called when a player's body changes: each achievement learns whether its user's living body is the one
        // it requires (BodyIndex.None: no requirement, always met).
        internal static void UpdateBodyRequirements()
        {
            foreach (var kv in installed)
            {
                var body = kv.Key.cachedBody;
                var index = body && body.healthComponent.alive ? body.bodyIndex : BodyIndex.None;
                foreach (var a in kv.Value.ToArray())
                    a.SetBodyRequirement(a.requiredBodyIndex == BodyIndex.None || a.requiredBodyIndex == index);
            }
        }
    }
}

namespace RoR2.Achievements
{
    public abstract class BaseAchievement
    {
        internal LocalUser localUser;
        internal RegisterAchievementAttribute def;
        internal UnlockableDef reward;
        internal BodyIndex requiredBodyIndex = BodyIndex.None;
        internal BaseServerAchievement server;
        internal bool meetsBodyRequirement;
        private bool granted;

        public virtual BodyIndex LookUpRequiredBodyIndex() => BodyIndex.None;
        public virtual void OnBodyRequirementMet() { }
        public virtual void OnBodyRequirementBroken() { }

        internal void SetBodyRequirement(bool met)
        {
            if (met == meetsBodyRequirement) return;
            meetsBodyRequirement = met;
            if (met) OnBodyRequirementMet(); else OnBodyRequirementBroken();
        }

        // Granted once: the reward is unlocked and the achievement stops listening.
        public void Grant()
        {
            if (granted) return;
            granted = true;
            Debug.Show("Achievement", def.identifier + " granted: " + Language.GetString("ACHIEVEMENT_" + def.identifier.ToUpperInvariant() + "_NAME"));
            if (reward) localUser.userProfile.GrantUnlockable(reward);
            SetBodyRequirement(false);
            server?.OnUninstall();
            AchievementManager.installed[localUser].Remove(this);
        }
    }

    public abstract class BaseServerAchievement
    {
        internal BaseAchievement achievement;
        public virtual void OnInstall() { }
        public virtual void OnUninstall() { }
        protected void Grant() => achievement.Grant();
    }

    public abstract class BasePerSurvivorClearUltimaAchievement : BaseAchievement { }

    public abstract class BasePerSurvivorClearUltimaServerAchievement : BaseServerAchievement
    {
        private const string FinalBoss = "DoorGuardianBody";

        public override void OnInstall() => GlobalEventManager.onCharacterDeathGlobal += OnDeath;
        public override void OnUninstall() => GlobalEventManager.onCharacterDeathGlobal -= OnDeath;

        private void OnDeath(DamageReport report)
        {
            if (report.victimBodyIndex != BodyIndex.None && report.victimBodyIndex == BodyCatalog.FindBodyIndex(FinalBoss) && achievement.meetsBodyRequirement)
                Grant();
        }
    }
}
