// Stand-in for the game's entity state machines and base states (EntityStates), and the main state that moves and fires skills.
using System;
using System.Linq;
using EntityStates;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public struct SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        internal EntityState Instantiate() => stateType != null ? (EntityState)Activator.CreateInstance(stateType) : null;
    }

    public class EntityState
    {
        public RoR2.EntityStateMachine outer;
        public float fixedAge, age;

        public GameObject gameObject => outer ? outer.gameObject : null;
        public Transform transform => outer ? outer.transform : null;
        /// <summary>
        /// Always true here, where the game answers whether this object is controlled on the local
        /// side.
        /// </summary>
        public bool isAuthority => true;
        protected RoR2.CharacterBody characterBody => gameObject ? gameObject.GetComponent<RoR2.CharacterBody>() : null;
        protected RoR2.CharacterMotor characterMotor => gameObject ? gameObject.GetComponent<RoR2.CharacterMotor>() : null;
        protected RoR2.CharacterDirection characterDirection => gameObject ? gameObject.GetComponent<RoR2.CharacterDirection>() : null;
        protected RoR2.InputBankTest inputBank => gameObject ? gameObject.GetComponent<RoR2.InputBankTest>() : null;
        protected RoR2.HealthComponent healthComponent => gameObject ? gameObject.GetComponent<RoR2.HealthComponent>() : null;
        protected RoR2.TeamComponent teamComponent => gameObject ? gameObject.GetComponent<RoR2.TeamComponent>() : null;
        protected RoR2.SkillLocator skillLocator => gameObject ? gameObject.GetComponent<RoR2.SkillLocator>() : null;
        protected RoR2.ModelLocator modelLocator => gameObject ? gameObject.GetComponent<RoR2.ModelLocator>() : null;
        protected RoR2.CameraTargetParams cameraTargetParams => gameObject ? gameObject.GetComponent<RoR2.CameraTargetParams>() : null;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() { fixedAge += Time.fixedDeltaTime; }
        public virtual void Update() { age += Time.deltaTime; }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);

        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected ChildLocator GetModelChildLocator() { var m = GetModelTransform(); return m ? m.GetComponent<ChildLocator>() : null; }
        protected Animator GetModelAnimator() { var m = GetModelTransform(); return m ? m.GetComponent<Animator>() : null; }

        // Animation only shows: the animator keeps the state asked of each layer.
        protected void PlayAnimation(string layerName, string animationStateName)
        {
            var a = GetModelAnimator();
            // Only records the state name under the layer name's hash, where the game plays that
            // state on the animator layer.
            if (a) a.layerStates[layerName.GetHashCode()] = animationStateName;
        }
        /// <summary>
        /// The rate parameter is set to 1, and duration and crossfadeDuration go unused, where the
        /// game sets the rate so that the clip lasts duration.
        /// </summary>
        protected void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration)
        {
            var a = GetModelAnimator();
            if (!a) return;
            a.SetFloat(playbackRateParam, 1f);
            a.layerStates[layerName.GetHashCode()] = animationStateName;
        }
        protected void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration) => PlayAnimation(layerName, animationStateName);
    }

    public class BaseState : EntityState
    {
        protected float damageStat, attackSpeedStat, critStat, moveSpeedStat;
        protected float aimModeTimer;

        public override void OnEnter()
        {
            base.OnEnter();
            var b = characterBody;
            if (!b) return;
            damageStat = b.damage;
            attackSpeedStat = b.attackSpeed;
            critStat = b.crit;
            moveSpeedStat = b.moveSpeed;
        }

        public Ray GetAimRay() => inputBank ? new Ray(inputBank.aimOrigin, inputBank.aimDirection) : new Ray(transform.position, transform.forward);
        protected bool RollCrit() => characterBody && RoR2.Util.CheckRoll(critStat, characterBody.master);
        protected void StartAimMode(float duration, bool snap = false) { aimModeTimer = Math.Max(aimModeTimer, duration); }
        /// <summary>
        /// Empty here, so no camera recoil is ever applied, unlike the game.
        /// </summary>
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
        protected RoR2.TeamIndex GetTeam() => RoR2.TeamComponent.GetObjectTeam(gameObject);
    }

    public class BaseSkillState : BaseState
    {
        public RoR2.GenericSkill activatorSkillSlot;

        // Whether the key of the slot that started this state is still held.
        protected bool IsKeyDownAuthority()
        {
            var sl = skillLocator;
            var input = inputBank;
            if (!sl || !input || !activatorSkillSlot) return false;
            switch (sl.FindSkillSlot(activatorSkillSlot))
            {
                case RoR2.SkillSlot.Primary: return input.skill1.down;
                case RoR2.SkillSlot.Secondary: return input.skill2.down;
                case RoR2.SkillSlot.Utility: return input.skill3.down;
                case RoR2.SkillSlot.Special: return input.skill4.down;
                default: return false;
            }
        }
    }

    public class Idle : EntityState { }

    public class Uninitialized : EntityState { }

    public class SpawnTeleporterState : BaseState
    {
        /// <summary>
        /// Moves to the main state on its first tick, with none of the game's spawn wait or
        /// effects.
        /// </summary>
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            outer.SetNextStateToMain();
        }
    }

    public class GenericCharacterDeath : BaseState
    {
        /// <summary>
        /// Only stops the motor, where the game's death state also plays the death animation and
        /// effects.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
        }
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // Moves and jumps from the input bank, and fires each slot's skill while its button is held
    // (a mustKeyPress skill once per press).
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var input = inputBank;
            if (!input) return;
            if (characterMotor) characterMotor.moveDirection = input.moveVector;
            if (characterDirection) characterDirection.moveVector = input.moveVector;
            if (input.jump.justPressed && characterMotor && characterMotor.isGrounded && characterBody)
            {
                characterMotor.Motor.ForceUnground(0.1f);
                characterMotor.velocity.y = characterBody.jumpPower;
            }
            var sl = skillLocator;
            if (!sl) return;
            HandleSkill(sl.primary, ref input.skill1);
            HandleSkill(sl.secondary, ref input.skill2);
            HandleSkill(sl.utility, ref input.skill3);
            HandleSkill(sl.special, ref input.skill4);
        }

        private static void HandleSkill(RoR2.GenericSkill skill, ref RoR2.InputBankTest.ButtonState button)
        {
            if (!skill || !button.down || !skill.skillDef) return;
            if (skill.skillDef.mustKeyPress && button.hasPressBeenClaimed) return;
            if (skill.ExecuteIfReady()) button.hasPressBeenClaimed = true;
        }
    }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        private EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject go, string customName)
            => go ? go.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == customName) : null;

        private void Awake() { state = new Uninitialized { outer = this }; }

        private void Start()
        {
            if (state is Uninitialized) SetState(initialStateType.Instantiate() ?? mainStateType.Instantiate());
        }

        public bool HasPendingState() => nextState != null;

        public bool CanInterruptState(InterruptPriority priority) => (nextState ?? state).GetMinimumInterruptPriority() <= priority;

        public void SetNextState(EntityState newState) { newState.outer = this; nextState = newState; }
        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate());
        public bool SetInterruptState(EntityState newState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newState);
            return true;
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update() { state?.Update(); }

        private void OnDestroy() { state?.OnExit(); }
    }

    /// <summary>
    /// Holds the list only, and nothing is sent over the network, unlike the game, which keeps
    /// these machines' states in step across the network.
    /// </summary>
    public class NetworkStateMachine : MonoBehaviour
    {
        public EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();

        internal void OnDeath()
        {
            // Always enters GenericCharacterDeath, where the game builds the death state set up
            // for the body.
            if (deathStateMachine) deathStateMachine.SetNextState(new GenericCharacterDeath());
            foreach (var m in idleStateMachine) if (m) m.SetNextState(new Idle());
        }
    }

    /// <summary>
    /// Holds the targets only and never reacts to damage, unlike the game, which puts the body into
    /// pain, stun or frozen states.
    /// </summary>
    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
    }
}
