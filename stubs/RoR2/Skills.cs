// Stand-in for the game's skills: skill defs (plain and stepped), families, GenericSkill with stock and cooldown, SkillLocator.
using System;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public InterruptPriority interruptPriority;
        public float baseRechargeInterval;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool dontAllowPastMaxStocks, beginSkillCooldownOnSkillEnd, canceledFromSprinting, forceSprintDuringState,
            fullRestockOnAssign = true, resetCooldownTimerOnUse, isCombatSkill, mustKeyPress, cancelSprintingOnActivation = true;
        public string[] keywordTokens = Array.Empty<string>();

        internal virtual EntityState InstantiateNextState(GenericSkill skillSlot) => activationState.Instantiate();
        internal virtual void OnFixedUpdate(GenericSkill skillSlot) { }
    }

    public class SteppedSkillDef : SkillDef
    {
        public interface IStepSetter { void SetStep(int i); }

        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;

        // Each new state gets the next step; the count goes back to 0 after the grace time out of the state.
        internal override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = base.InstantiateNextState(skillSlot);
            if (state is IStepSetter setter) setter.SetStep(skillSlot.step);
            skillSlot.step = (skillSlot.step + 1) % Math.Max(1, stepCount);
            skillSlot.stepResetTimer = 0f;
            return state;
        }

        internal override void OnFixedUpdate(GenericSkill skillSlot)
        {
            var sm = skillSlot.stateMachine;
            if (sm && sm.state != null && sm.state.GetType() == activationState.stateType) return;
            skillSlot.stepResetTimer += Time.fixedDeltaTime;
            if (skillSlot.stepResetTimer > stepGraceDuration) skillSlot.step = 0;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }
        public Variant[] variants = new Variant[0];
        public int defaultVariantIndex;
        public SkillDef defaultSkillDef => variants.Length > 0 ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }

    public class GenericSkill : MonoBehaviour
    {
        public string skillName;
        public bool hideInCharacterSelect;
        public string loadoutTitleToken;
        public SkillFamily _skillFamily;
        public SkillFamily skillFamily => _skillFamily;

        /// <summary>
        /// Nothing here ever sets this field, so skillDef always comes from the family's default
        /// variant; the game's GenericSkill takes prioritised skill overrides through
        /// SetSkillOverride and UnsetSkillOverride.
        /// </summary>
        private SkillDef overrideDef;
        public SkillDef skillDef => overrideDef ? overrideDef : (_skillFamily ? _skillFamily.defaultSkillDef : null);
        public int stock;
        public float rechargeStopwatch;
        internal int step;
        internal float stepResetTimer;
        private bool restocked;

        /// <summary>
        /// Stock and cooldown come straight from the def here, ignoring the body; in the game,
        /// bonus stock from the body and cooldown scaling or flat reductions from items change
        /// both.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;
        public float finalRechargeInterval => skillDef ? skillDef.baseRechargeInterval : 0f;
        public float cooldownRemaining => skillDef && stock < maxStock && skillDef.rechargeStock > 0 ? Math.Max(0f, finalRechargeInterval - rechargeStopwatch) : 0f;
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
        public CharacterBody characterBody => GetComponent<CharacterBody>();

        private void Awake() { Restock(); }

        private void Restock()
        {
            if (restocked || !skillDef) return;
            restocked = true;
            stock = skillDef.fullRestockOnAssign ? maxStock : 0;
        }

        public bool IsReady() => skillDef && stock >= skillDef.requiredStock;

        public bool CanExecute()
        {
            var sm = stateMachine;
            return IsReady() && sm && !sm.HasPendingState() && sm.CanInterruptState(skillDef.interruptPriority);
        }

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            var def = skillDef;
            var state = def.InstantiateNextState(this);
            if (state is BaseSkillState bss) bss.activatorSkillSlot = this;
            stateMachine.SetInterruptState(state, def.interruptPriority);
            if (def.cancelSprintingOnActivation && characterBody) characterBody.isSprinting = false;
            stock -= def.stockToConsume;
            if (def.resetCooldownTimerOnUse) rechargeStopwatch = 0f;
            return true;
        }

        public void AddOneStock()
        {
            if (stock < maxStock || (skillDef && !skillDef.dontAllowPastMaxStocks)) stock++;
        }

        private void FixedUpdate()
        {
            var def = skillDef;
            if (!def) return;
            def.OnFixedUpdate(this);
            if (stock >= maxStock || def.rechargeStock <= 0) { rechargeStopwatch = 0f; return; }
            // With beginSkillCooldownOnSkillEnd the clock waits while the skill's own state runs.
            var sm = stateMachine;
            if (def.beginSkillCooldownOnSkillEnd && sm && sm.state != null && sm.state.GetType() == def.activationState.stateType) return;
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch >= def.baseRechargeInterval)
            {
                rechargeStopwatch -= def.baseRechargeInterval;
                stock = Math.Min(maxStock, stock + def.rechargeStock);
            }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;

        public GenericSkill GetSkill(SkillSlot slot) => slot == SkillSlot.Primary ? primary : slot == SkillSlot.Secondary ? secondary : slot == SkillSlot.Utility ? utility : slot == SkillSlot.Special ? special : null;
        public SkillSlot FindSkillSlot(GenericSkill skill)
        {
            if (!skill) return SkillSlot.None;
            return skill == primary ? SkillSlot.Primary : skill == secondary ? SkillSlot.Secondary : skill == utility ? SkillSlot.Utility : skill == special ? SkillSlot.Special : SkillSlot.None;
        }
    }
}
