// Stand-in for the game's combat: layers, hurtboxes, damage, bullets, blasts, bullseye search, global events, effects and sounds (printed).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        private LayerIndex(int v) { intVal = v; }

        public static readonly LayerIndex ragdoll = new LayerIndex(8);
        public static readonly LayerIndex body = new LayerIndex(9);
        public static readonly LayerIndex entityPrecise = new LayerIndex(10);
        public static readonly LayerIndex world = new LayerIndex(11);

        public static class CommonMasks
        {
            public static readonly LayerMask bullet = world.mask | entityPrecise.mask;
        }
    }

    [Flags]
    public enum DamageType : uint { Generic = 0, FallDamage = 1 }
    public enum DamageSource { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8 }
    public enum DamageColorIndex { Default }
    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo { damageSource = DamageSource.Primary };
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo { damageSource = DamageSource.Secondary };
        public static DamageTypeCombo GenericUtility => new DamageTypeCombo { damageSource = DamageSource.Utility };
        public static DamageTypeCombo GenericSpecial => new DamageTypeCombo { damageSource = DamageSource.Special };
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public Vector3 force;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
    }

    public class DamageReport
    {
        public DamageInfo damageInfo;
        public HealthComponent victim;
        public CharacterBody victimBody, attackerBody;
        public CharacterMaster victimMaster, attackerMaster;
        public BodyIndex victimBodyIndex = BodyIndex.None, attackerBodyIndex = BodyIndex.None;
        public bool victimIsBoss, victimIsChampion;
        public float damageDealt;

        public DamageReport(DamageInfo info, HealthComponent victim, float damageDealt)
        {
            damageInfo = info;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            attackerBody = info.attacker ? info.attacker.GetComponent<CharacterBody>() : null;
            victimMaster = victimBody ? victimBody.master : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            if (victimBody) victimBodyIndex = victimBody.bodyIndex;
            if (attackerBody) attackerBodyIndex = attackerBody.bodyIndex;
            victimIsBoss = victimBody && victimBody.isBoss;
            victimIsChampion = victimBody && victimBody.isChampion;
        }
    }

    public class DamageDealtMessage
    {
        public GameObject attacker, victim;
        public float damage;
        public bool crit;
        public Vector3 position;
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageDealtMessage> onClientDamageNotified;

        internal static void ServerDamageDealt(DamageReport r) => onServerDamageDealt?.Invoke(r);
        internal static void CharacterDeath(DamageReport r) => onCharacterDeathGlobal?.Invoke(r);
        // This machine is the host, so every hit is also notified to its client.
        internal static void ClientDamageNotified(DamageDealtMessage m) => onClientDamageNotified?.Invoke(m);
    }

    public static class FriendlyFireManager
    {
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeam)
        {
            var team = victim ? victim.GetComponent<TeamComponent>() : null;
            return !team || team.teamIndex == TeamIndex.None || team.teamIndex != attackerTeam;
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }
        public HealthComponent healthComponent;
        public bool isBullseye, isSniperTarget;
        public DamageModifier damageModifier;
        public HurtBoxGroup hurtBoxGroup;
        public short indexInGroup = -1;
        public TeamIndex teamIndex => healthComponent ? TeamComponent.GetObjectTeam(healthComponent.gameObject) : TeamIndex.None;
        public Collider collider => GetComponent<Collider>();

        // Every hurtbox in the world.
        internal static IEnumerable<HurtBox> Live() => Physics.LiveColliders().Select(c => c.GetComponent<HurtBox>()).Where(h => h);
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
    }

    public struct HurtBoxReference
    {
        public GameObject rootObject;
        public byte hurtBoxIndexPlusOne;

        public static HurtBoxReference FromHurtBox(HurtBox hb) => hb && hb.healthComponent
            ? new HurtBoxReference { rootObject = hb.healthComponent.gameObject, hurtBoxIndexPlusOne = (byte)(hb.indexInGroup + 1) }
            : default;

        public void Write(NetworkWriter writer) { writer.Write(rootObject); writer.Write(hurtBoxIndexPlusOne); }
        public void Read(NetworkReader reader) { rootObject = reader.ReadGameObject(); hurtBoxIndexPlusOne = reader.ReadByte(); }

        public HurtBox ResolveHurtBox()
        {
            if (!rootObject || hurtBoxIndexPlusOne == 0) return null;
            var ml = rootObject.GetComponent<ModelLocator>();
            var group = ml && ml.modelTransform ? ml.modelTransform.GetComponent<HurtBoxGroup>() : null;
            int i = hurtBoxIndexPlusOne - 1;
            return group && i < group.hurtBoxes.Length ? group.hurtBoxes[i] : null;
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }
        public struct BulletHit
        {
            public Vector3 direction, point, surfaceNormal;
            public float distance;
            public Collider collider;
            public HurtBox hitHurtBox;
            public GameObject entityObject;
        }
        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public GameObject owner, weapon;
        public Vector3 origin, aimVector;
        public float minSpread, maxSpread;
        public uint bulletCount = 1;
        public float damage, procCoefficient = 1f, force, maxDistance = 200f, radius;
        public DamageTypeCombo damageType;
        public FalloffModel falloffModel;
        public bool smartCollision, isCrit;
        public LayerMask hitMask = LayerIndex.CommonMasks.bullet;
        public GameObject hitEffectPrefab, tracerEffectPrefab;
        public QueryTriggerInteraction queryTriggerInteraction;
        public HitCallback hitCallback = defaultHitCallback;

        // Damages the hurtbox it hit and shows the hit effect; either way the bullet stops here.
        public static readonly HitCallback defaultHitCallback = (BulletAttack attack, ref BulletHit hit) =>
        {
            var hc = hit.hitHurtBox ? hit.hitHurtBox.healthComponent : null;
            if (hc && FriendlyFireManager.ShouldDirectHitProceed(hc, TeamComponent.GetObjectTeam(attack.owner)))
            {
                hc.TakeDamage(new DamageInfo
                {
                    damage = attack.damage, crit = attack.isCrit, attacker = attack.owner, inflictor = attack.weapon,
                    position = hit.point, force = hit.direction * attack.force, procCoefficient = attack.procCoefficient,
                    damageType = attack.damageType,
                });
            }
            if (attack.hitEffectPrefab) EffectManager.SpawnEffect(attack.hitEffectPrefab, new EffectData { origin = hit.point, scale = 1f }, false);
            return true;
        };

        /// <summary>
        /// This stub fires a single ray along aimVector and ignores bulletCount, minSpread,
        /// maxSpread, falloffModel and tracerEffectPrefab, unlike the game, which fires each bullet
        /// with spread, scales damage by falloff and spawns tracers.
        /// </summary>
        public void Fire()
        {
            Vector3 dir = aimVector.normalized;
            // Smart collision: a thin ray against the world, the bullet's radius against entities.
            IEnumerable<RaycastHit> hits = smartCollision && radius > 0f
                ? Physics.Cast(origin, dir, 0f, maxDistance, hitMask & LayerIndex.world.mask, queryTriggerInteraction)
                    .Concat(Physics.Cast(origin, dir, radius, maxDistance, hitMask & ~LayerIndex.world.mask, queryTriggerInteraction))
                : Physics.Cast(origin, dir, radius, maxDistance, hitMask, queryTriggerInteraction);
            hits = hits.OrderBy(h => h.distance).ToList();
            foreach (var h in hits)
            {
                var hurt = h.collider.GetComponent<HurtBox>();
                // A bullet passes through its owner.
                if (hurt && hurt.healthComponent && hurt.healthComponent.gameObject == owner) continue;
                var hit = new BulletHit
                {
                    direction = dir, point = h.point, surfaceNormal = h.normal, distance = h.distance, collider = h.collider,
                    hitHurtBox = hurt, entityObject = hurt && hurt.healthComponent ? hurt.healthComponent.gameObject : h.collider.gameObject,
                };
                if (hitCallback(this, ref hit)) return;
            }
        }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }
        public struct Result { public int hitCount; }

        public GameObject attacker, inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius, baseDamage, baseForce, procCoefficient = 1f;
        public Vector3 bonusForce;
        public FalloffModel falloffModel;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;

        // Every living body of another team with a hurtbox within the radius takes the blast once.
        public Result Fire()
        {
            // This stub ignores falloffModel, so every victim takes the full baseDamage however
            // far it is from the centre, unlike the game, which reduces damage with distance under
            // Linear and SweetSpot.
            var victims = new Dictionary<HealthComponent, float>();
            foreach (var hb in HurtBox.Live())
            {
                var hc = hb.healthComponent;
                if (!hc || !hc.alive) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && hc.gameObject == attacker) continue;
                var team = hc.GetComponent<TeamComponent>();
                if (team && team.teamIndex == teamIndex && teamIndex != TeamIndex.None) continue;
                float d = Distance(hb, position);
                if (d > radius) continue;
                if (!victims.TryGetValue(hc, out float best) || d < best) victims[hc] = d;
            }
            foreach (var kv in victims)
            {
                Vector3 away = (kv.Key.transform.position - position).normalized;
                kv.Key.TakeDamage(new DamageInfo
                {
                    damage = baseDamage, crit = crit, attacker = attacker, inflictor = inflictor, position = kv.Key.transform.position,
                    force = away * baseForce + bonusForce, procCoefficient = procCoefficient, damageType = damageType, damageColorIndex = damageColorIndex,
                });
            }
            return new Result { hitCount = victims.Count };
        }

        // Distance from a point to a hurtbox's collider surface (0 inside).
        private static float Distance(HurtBox hb, Vector3 p)
        {
            var col = hb.collider;
            float r = col is SphereCollider s ? s.radius * col.Scale : col is CapsuleCollider c ? c.radius * col.Scale : 0.5f;
            Vector3 center = col ? col.transform.TransformPoint(col.center) : hb.transform.position;
            if (col is CapsuleCollider cap)
            {
                Vector3 axis = cap.transform.TransformDirection(cap.direction == 0 ? Vector3.right : cap.direction == 1 ? Vector3.up : Vector3.forward).normalized;
                float half = Math.Max(0f, cap.height * col.Scale * 0.5f - r);
                float t = Mathf.Clamp(Vector3.Dot(p - center, axis), -half, half);
                center += axis * t;
            }
            return Math.Max(0f, Vector3.Distance(center, p) - r);
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        public CharacterBody viewer;
        public Vector3 searchOrigin, searchDirection;
        public TeamMask teamMaskFilter;
        public float minDistanceFilter, maxDistanceFilter = float.PositiveInfinity, maxAngleFilter = 180f;
        public bool filterByLoS = true, filterByDistinctEntity;
        public QueryTriggerInteraction queryTriggerInteraction;
        public SortMode sortMode;
        private List<HurtBox> candidates = new List<HurtBox>();

        public void RefreshCandidates()
        {
            var found = new List<(HurtBox hb, float dist, float angle)>();
            foreach (var hb in HurtBox.Live())
            {
                if (!hb.isBullseye || !hb.healthComponent || !hb.healthComponent.alive) continue;
                if (!teamMaskFilter.HasTeam(hb.teamIndex)) continue;
                Vector3 to = hb.transform.position - searchOrigin;
                float dist = to.magnitude, angle = Vector3.Angle(searchDirection, to);
                if (dist < minDistanceFilter || dist > maxDistanceFilter || angle > maxAngleFilter) continue;
                // Line of sight: no world surface between the eye and the target.
                if (filterByLoS && Physics.Raycast(new Ray(searchOrigin, to), out RaycastHit block, dist, LayerIndex.world.mask, queryTriggerInteraction)) continue;
                found.Add((hb, dist, angle));
            }
            IEnumerable<(HurtBox hb, float dist, float angle)> q = found;
            if (sortMode == SortMode.Angle) q = q.OrderBy(f => f.angle);
            else if (sortMode == SortMode.Distance) q = q.OrderBy(f => f.dist);
            else if (sortMode == SortMode.DistanceAndAngle) q = q.OrderBy(f => f.dist * f.angle);
            candidates = q.Select(f => f.hb).ToList();
            if (filterByDistinctEntity) candidates = candidates.GroupBy(h => h.healthComponent).Select(g => g.First()).ToList();
        }

        public void FilterOutGameObject(GameObject go) => candidates.RemoveAll(h => h.healthComponent && h.healthComponent.gameObject == go);
        public IEnumerable<HurtBox> GetResults() => candidates;
    }

    public class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
    }

    public static class EffectManager
    {
        /// <summary>
        /// This stub only prints the effect, unlike the game, which instantiates the prefab and,
        /// when transmit is set, sends it to clients.
        /// </summary>
        public static void SpawnEffect(GameObject effectPrefab, EffectData data, bool transmit)
        {
            Debug.Show("Effect", (effectPrefab ? effectPrefab.name : "?") + " at " + data.origin + " scale " + data.scale.ToString("0.##", CultureInfo.InvariantCulture));
        }
    }

    public static class Util
    {
        private static uint nextSoundId;

        /// <summary>
        /// This stub only prints the sound and returns a counter as the ID, unlike the game, which
        /// posts the Wwise event and returns its playing ID.
        /// </summary>
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            Debug.Show("Sound", soundString + " on " + (gameObject ? gameObject.name : "?"));
            return ++nextSoundId;
        }

        /// <summary>
        /// This stub ignores attackSpeedStat, unlike the game, which passes the attack speed to the
        /// sound engine so that it can alter the sound.
        /// </summary>
        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) => PlaySound(soundString, gameObject);

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward) => forward.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(forward) : Quaternion.identity;

        public static float Remap(float value, float inMin, float inMax, float outMin, float outMax) => outMin + (value - inMin) / (inMax - inMin) * (outMax - outMin);

        /// <summary>
        /// This stub ignores master, so luck never changes the roll, unlike the game, which rerolls
        /// by the master's luck.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master = null) => percentChance > 0f && UnityEngine.Random.Range(0f, 100f) < percentChance;
    }
}

public static class AkSoundEngine
{
    /// <summary>
    /// This stub only prints the ID, unlike the Wwise call, which stops that playing sound.
    /// </summary>
    public static void StopPlayingID(uint id) => UnityEngine.Debug.Show("Sound", "stop #" + id);
}
