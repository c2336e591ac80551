/*
 * Builds skill slots and skill definitions on a body prefab and registers each created asset in
 * ContentPacks' lists. The helpers fit together in order: existing GenericSkill components are
 * cleared, then one GenericSkill is added per slot, each with a fresh, empty SkillFamily. Next,
 * SkillDefs are made from SkillDefInfo settings, and each one is appended to a family as a
 * variant. A family must exist before defs can be added to it.
 */
using RoR2.Skills;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using System;
using EntityStates;

namespace LuffyMod.Modules
{
    internal static class Skills
    {
        /// <summary>
        /// Removes every GenericSkill on the prefab and on its children at once, so skills added
        /// afterwards are the only ones found. The SkillLocator's slot fields are left as they are;
        /// the slot overload below overwrites them.
        /// </summary>
        public static void ClearGenericSkills(GameObject targetPrefab)
        {
            GenericSkill[] skills = targetPrefab.GetComponentsInChildren<GenericSkill>();

            for(int i = 0; i < skills.Length; i++)
            {
                GameObject.DestroyImmediate(skills[i]);
            }
        }
        /// <summary>
        /// Needs a SkillLocator on the prefab. Stores the new skill in the matching locator field
        /// and returns it, using the slot name (e.g. "Secondary") as the family name. Any other
        /// slot value returns null and adds nothing.
        /// </summary>
        public static GenericSkill CreateGenericSkillWithSkillFamily(GameObject targetPrefab, SkillSlot skillSlot)
        {
            var loc = targetPrefab.GetComponent<SkillLocator>();

            switch (skillSlot)
            {
                case SkillSlot.Primary:
                    return loc.primary = CreateGenericSkillWithSkillFamily(targetPrefab, "Primary");
                case SkillSlot.Secondary:
                    return loc.secondary = CreateGenericSkillWithSkillFamily(targetPrefab, "Secondary");
                case SkillSlot.Utility:
                    return loc.utility = CreateGenericSkillWithSkillFamily(targetPrefab, "Utility");
                case SkillSlot.Special:
                    return loc.special = CreateGenericSkillWithSkillFamily(targetPrefab, "Special");
                default:
                    return null;
            }
        }
        /// <summary>
        /// The family's name joins the prefab name, familyName and "Family"; for example, a prefab
        /// named "LuffyBody" with "Primary" gives "LuffyBodyPrimaryFamily".
        /// </summary>
        public static GenericSkill CreateGenericSkillWithSkillFamily(GameObject targetPrefab, string familyName)
        {
            GenericSkill newSkill = targetPrefab.AddComponent<GenericSkill>();
            newSkill.skillName = familyName;
            newSkill.hideInCharacterSelect = false;

            SkillFamily newFamily = ScriptableObject.CreateInstance<SkillFamily>();

            newFamily.name = targetPrefab.name + familyName + "Family";
            // Stays empty until AddSkillToFamily is called.
            newFamily.variants = new SkillFamily.Variant[0];
            newSkill._skillFamily = newFamily;

            ContentPacks.skillFamilies.Add(newFamily);

            return newSkill;
        }
        /// <summary>
        /// Each call grows the variants array by one and puts the def last, so defs keep the order
        /// they were added in. A null unlockableDef sets no unlock requirement, and the viewable
        /// node is keyed by the def's name token.
        /// </summary>
        public static void AddSkillToFamily(SkillFamily skillFamily, SkillDef skillDef)
        {
            System.Array.Resize(ref skillFamily.variants, skillFamily.variants.Length + 1);
            skillFamily.variants[skillFamily.variants.Length - 1] = new SkillFamily.Variant
            {
                skillDef = skillDef,
                unlockableDef = null,
                viewableNode = new ViewablesCatalog.Node(skillDef.skillNameToken, false, null)
            };
        }
        /// <summary>
        /// Copies every SkillDefInfo field onto a new SkillDef of type T and registers it;
        /// skillName also becomes the asset name. With SkillDefInfo's stock defaults of 1, the def
        /// has one charge, which is consumed and restored one at a time.
        /// </summary>
        public static T CreateSkillDef<T>(SkillDefInfo info) where T : SkillDef
        {
            T newSkillDef = ScriptableObject.CreateInstance<T>();

            newSkillDef.skillName = info.skillName;
            newSkillDef.name = info.skillName;
            newSkillDef.skillNameToken = info.skillNameToken;
            newSkillDef.skillDescriptionToken = info.skillDescriptionToken;
            newSkillDef.icon = info.skillIcon;

            newSkillDef.activationState = info.activationState;
            newSkillDef.activationStateMachineName = info.activationStateMachineName;
            newSkillDef.interruptPriority = info.interruptPriority;

            newSkillDef.baseMaxStock = info.baseMaxStock;
            newSkillDef.baseRechargeInterval = info.baseRechargeInterval;
            newSkillDef.rechargeStock = info.rechargeStock;
            newSkillDef.requiredStock = info.requiredStock;
            newSkillDef.stockToConsume = info.stockToConsume;

            newSkillDef.dontAllowPastMaxStocks = info.dontAllowPastMaxStocks;
            newSkillDef.beginSkillCooldownOnSkillEnd = info.beginSkillCooldownOnSkillEnd;
            newSkillDef.canceledFromSprinting = info.canceledFromSprinting;
            newSkillDef.forceSprintDuringState = info.forceSprintDuringState;
            newSkillDef.fullRestockOnAssign = info.fullRestockOnAssign;
            newSkillDef.resetCooldownTimerOnUse = info.resetCooldownTimerOnUse;
            newSkillDef.isCombatSkill = info.isCombatSkill;
            newSkillDef.mustKeyPress = info.mustKeyPress;
            newSkillDef.cancelSprintingOnActivation = info.cancelSprintingOnActivation;
            newSkillDef.keywordTokens = info.keywordTokens;

            ContentPacks.skillDefs.Add(newSkillDef);

            return newSkillDef;
        }
    }

    /// <summary>
    /// Settings holder read by CreateSkillDef. The defaults below (one stock, combat skill, cancels
    /// sprinting, full restock on assign) apply to any field a caller leaves unset.
    /// </summary>
    internal class SkillDefInfo
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public Sprite skillIcon;

        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority;

        public float baseRechargeInterval;

        public bool resetCooldownTimerOnUse; //refreshes interval
        public bool dontAllowPastMaxStocks;
        public bool beginSkillCooldownOnSkillEnd;
        public bool mustKeyPress;
        public bool canceledFromSprinting;
        public bool forceSprintDuringState;

        /// <summary>
        /// Empty rather than null, so a def built without keywords still gets a usable array.
        /// </summary>
        public string[] keywordTokens = Array.Empty<string>();

        public int baseMaxStock = 1; //stock simply represents amount of times you can use a skill. 
        public int rechargeStock = 1; //the amount of recharged stock given after the interval is reached. you may want to change this for charged shots
        public int requiredStock = 1; //the amount of stock required to fire a skill. you may want to change this instead of stockToConsume if you want a charged shot
        public int stockToConsume = 1; //the amount of stock consumed when using a skill

        public bool fullRestockOnAssign = true;

        public bool isCombatSkill = true;

        public bool cancelSprintingOnActivation = true; //if you want to cancel the sprinting state after activating the skill
    }
}
