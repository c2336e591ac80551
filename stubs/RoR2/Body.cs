// Stand-in for the game's (RoR2) bodies: stats and buffs, masters, teams, health and damage, direction, input bank, model locator.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum BodyIndex { None = -1 }
    public enum BuffIndex { None = -1 }
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2 }

    public struct TeamMask
    {
        public byte mask;
        public bool HasTeam(TeamIndex t) => t >= 0 && (mask & (1 << (int)t)) != 0;
        public static TeamMask GetEnemyTeams(TeamIndex team)
        {
            var m = new TeamMask();
            foreach (TeamIndex t in new[] { TeamIndex.Neutral, TeamIndex.Player, TeamIndex.Monster })
                if (t != team) m.mask |= (byte)(1 << (int)t);
            return m;
        }
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
        public static TeamIndex GetObjectTeam(GameObject go)
        {
            var t = go ? go.GetComponent<TeamComponent>() : null;
            return t ? t.teamIndex : TeamIndex.None;
        }
    }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack, isDebuff, isCooldown, isHidden;
        public EliteDef eliteDef;
        public Sprite iconSprite;
        public BuffIndex buffIndex = BuffIndex.None;
    }

    public class EliteDef : ScriptableObject { }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef HiddenInvincibility = Make("bdHiddenInvincibility");
            private static BuffDef Make(string name) { var b = ScriptableObject.CreateInstance<BuffDef>(); b.name = name; b.isHidden = true; return b; }
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags : uint { None = 0, IgnoreFallDamage = 1, Mechanical = 2, ImmuneToExecutes = 4 }

        public string baseNameToken, subtitleNameToken;
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public GameObject _defaultCrosshairPrefab;
        public bool hideCrosshair;
        public GameObject preferredPodPrefab;
        public BodyFlags bodyFlags;
        public bool isChampion;
        public float baseMaxHealth, baseRegen, baseMaxShield, baseMoveSpeed, baseAcceleration = 80f, baseJumpPower, baseDamage, baseAttackSpeed = 1f, baseCrit, baseArmor;
        public int baseJumpCount = 1;
        public bool autoCalculateLevelStats;
        public float levelMaxHealth, levelRegen, levelMaxShield, levelMoveSpeed, levelJumpPower, levelDamage, levelAttackSpeed, levelCrit, levelArmor;
        public EntityStateMachine[] vehicleIdleStateMachine = Array.Empty<EntityStateMachine>();

        public float level = 1f;
        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float jumpPower { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public int maxJumpCount { get; private set; }
        public bool isSprinting;
        public CharacterMaster master { get; internal set; }

        // Timed buffs: each entry is one stack with its time left.
        private readonly List<(BuffDef def, float left)> timedBuffs = new List<(BuffDef, float)>();
        private readonly List<BuffDef> buffs = new List<BuffDef>();

        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public Rigidbody rigidbody => GetComponent<Rigidbody>();
        public BodyIndex bodyIndex => BodyCatalog.FindBodyIndex(gameObject);

        public bool isFlying => !characterMotor || characterMotor.isFlying;
        /// <summary>
        /// Authority is fixed to true in this stub, so every body acts as if this machine controls
        /// it, unlike the game, which derives it from network authority.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        public bool isPlayerControlled => master && master.playerControlled;
        public bool isBoss => master && master.isBoss;
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition
        {
            get
            {
                var c = GetComponent<CapsuleCollider>();
                return transform.position + Vector3.down * (c ? c.height * 0.5f - c.center.y : 0.9f);
            }
        }
        public Vector3 aimOrigin => transform.position + Vector3.up * 0.5f;

        private void Awake() { RecalculateStats(); }

        private void Start()
        {
            var hc = healthComponent;
            if (hc) hc.health = maxHealth;
        }

        /// <summary>
        /// This stub builds stats only from the base values, the per-level values and the R2API
        /// hook arguments, unlike the game, which also applies items, buffs and other modifiers.
        /// </summary>
        public void RecalculateStats()
        {
            float lv = level - 1f;
            var args = new R2API.RecalculateStatsAPI.StatHookEventArgs();
            R2API.RecalculateStatsAPI.Collect(this, args);
            maxHealth = (baseMaxHealth + levelMaxHealth * lv) * (1f + args.healthMultAdd);
            maxShield = baseMaxShield + levelMaxShield * lv;
            regen = baseRegen + levelRegen * lv;
            moveSpeed = (baseMoveSpeed + levelMoveSpeed * lv) * (1f + args.moveSpeedMultAdd);
            jumpPower = baseJumpPower + levelJumpPower * lv;
            damage = (baseDamage + levelDamage * lv) * (1f + args.damageMultAdd);
            attackSpeed = (baseAttackSpeed + levelAttackSpeed * lv) * (1f + args.attackSpeedMultAdd);
            crit = baseCrit + levelCrit * lv + args.critAdd;
            armor = baseArmor + levelArmor * lv + args.armorAdd;
            maxJumpCount = baseJumpCount;
        }

        public bool HasBuff(BuffDef def) => def && buffs.Contains(def);

        public void AddTimedBuff(BuffDef def, float duration)
        {
            if (!def) return;
            if (!def.canStack && HasBuff(def))
            {
                for (int i = 0; i < timedBuffs.Count; i++)
                    if (timedBuffs[i].def == def) timedBuffs[i] = (def, Math.Max(timedBuffs[i].left, duration));
                return;
            }
            timedBuffs.Add((def, duration));
            buffs.Add(def);
            Debug.Show("Buff", name + " +" + def.name + " for " + duration.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "s");
            RecalculateStats();
        }

        public void ClearTimedBuffs(BuffDef def)
        {
            if (timedBuffs.RemoveAll(b => b.def == def) == 0) return;
            buffs.RemoveAll(b => b == def);
            Debug.Show("Buff", name + " -" + def.name + " (cleared)");
            RecalculateStats();
        }

        public IEnumerable<(BuffDef def, float left)> TimedBuffs => timedBuffs;

        private void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var (def, left) = timedBuffs[i];
                left -= Time.fixedDeltaTime;
                if (left > 0f) { timedBuffs[i] = (def, left); continue; }
                timedBuffs.RemoveAt(i);
                buffs.Remove(def);
                Debug.Show("Buff", name + " -" + def.name + " (expired)");
                RecalculateStats();
            }
            var hc = healthComponent;
            if (hc && hc.alive && regen > 0f) hc.health = Math.Min(maxHealth, hc.health + regen * Time.fixedDeltaTime);
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool isBoss;
        public bool playerControlled;
        private CharacterBody body;

        public CharacterBody GetBody() => body;

        // Spawns this master's body into the world.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var go = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            body = go.GetComponent<CharacterBody>();
            body.master = this;
            var team = go.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            body.RecalculateStats();
            if (playerControlled) AchievementManager.UpdateBodyRequirements();
            return body;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
        public Transform modelBaseTransform;
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public bool godMode;
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f || !started;
        public float fullHealth => body ? body.maxHealth : 0f;
        private bool started;
        private bool dead;

        private void Start() { started = true; if (health <= 0f && body) health = body.maxHealth; }

        public void TakeDamage(DamageInfo info)
        {
            if (!alive || dead) return;
            var b = body;
            if (b && b.HasBuff(RoR2Content.Buffs.HiddenInvincibility))
            {
                Debug.Show("Damage", name + " is invincible: " + info.damage.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " rejected");
                return;
            }
            float amount = info.damage * (info.crit ? 2f : 1f);
            float armor = b ? b.armor : 0f;
            amount *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            if (godMode) amount = 0f;
            health -= amount;
            var attackerBody = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
            Debug.Show("Damage", (info.attacker ? info.attacker.name : "world") + " -> " + name + ": " + amount.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)
                + (info.crit ? " (crit)" : "") + ", health " + Math.Max(0f, health).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "/" + fullHealth.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            if (info.force != Vector3.zero) TakeDamageForce(info.force, false, false);
            var report = new DamageReport(info, this, amount);
            GlobalEventManager.ServerDamageDealt(report);
            GlobalEventManager.ClientDamageNotified(new DamageDealtMessage { attacker = info.attacker, victim = gameObject, damage = amount, crit = info.crit, position = info.position });
            if (health <= 0f) Die(report);
        }

        private void Die(DamageReport report)
        {
            dead = true;
            health = 0f;
            Debug.Show("Death", name + " died");
            var deathBehavior = GetComponent<CharacterDeathBehavior>();
            if (deathBehavior) deathBehavior.OnDeath();
            GlobalEventManager.CharacterDeath(report);
            if (body && body.isPlayerControlled) AchievementManager.UpdateBodyRequirements();
            var model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            var ragdoll = model ? model.GetComponent<RagdollController>() : null;
            if (ragdoll) ragdoll.BeginRagdoll(report.damageInfo.force);
            if (body && !body.isPlayerControlled) Destroy(gameObject, 2f);
        }

        public void TakeDamageForce(Vector3 force, bool alwaysApply, bool disableAirControlUntilCollision)
        {
            var b = body;
            if (b && b.characterMotor) b.characterMotor.ApplyForce(force, alwaysApply, disableAirControlUntilCollision);
            else if (b && b.rigidbody) b.rigidbody.velocity += force / Math.Max(1f, b.rigidbody.mass);
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Transform targetTransform;
        public Transform overrideAnimatorForwardTransform;
        public Component rootMotionAccumulator;
        public Animator modelAnimator;
        public bool driveFromRootRotation;
        public Vector3 moveVector;
        private Vector3 forwardValue = Vector3.forward;

        public Vector3 forward
        {
            get => forwardValue;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-6f) return;
                forwardValue = value.normalized;
                if (targetTransform) targetTransform.rotation = Quaternion.LookRotation(forwardValue);
            }
        }

        private void FixedUpdate()
        {
            if (moveVector.sqrMagnitude > 1e-4f) forward = moveVector;
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool hasPressBeenClaimed;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState)
            {
                hasPressBeenClaimed &= newState;
                wasDown = down;
                down = newState;
            }
        }

        private Vector3 aim = Vector3.forward;
        public Vector3 aimDirection { get => aim; set => aim = value.normalized; }
        public Vector3 aimOrigin => GetComponent<CharacterBody>() ? GetComponent<CharacterBody>().aimOrigin : transform.position;
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;

        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }
}

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor
    {
        internal float mustUngroundTime;
        public void ForceUnground(float time = 0.1f) { mustUngroundTime = Math.Max(mustUngroundTime, time); }
    }
}
