/*
 * Runs one punch of a stepped primary skill as an entity state. OnEnter scales the timings by
 * attack speed and starts the fist animation for the hand chosen by the step. FixedUpdate calls
 * Fire once when fireTime is reached and returns to the main state at duration. On the authority,
 * Fire may bend the aim toward a nearby enemy and fires one bullet whose hit callback records the
 * first damaged target and its impact point. If an enemy was hit, it then fires a blast at that
 * point. Other clients only draw the arm, and the step is carried to them by OnSerialize and
 * OnDeserialize.
 */
using System.Linq;
using System.Globalization;
using EntityStates;
using LuffyMod.Modules;
using LuffyMod.Survivor.Components;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace LuffyMod.Survivor.SkillStates
{
    // Primary skill, Gum-Gum Pistol: extend an arm with a punch, the whole punch is
    // this state: wind-up, hit frame at firePercent, retract. Steps alternate the punching hand.
    public class GumGumPistol : BaseSkillState, SteppedSkillDef.IStepSetter
    {
        /// <summary>
        /// Static, so it is shared by every instance; only LogPunch increments it, which numbers
        /// the logged punches across the whole session.
        /// </summary>
        static int punchCounter;

        /// <summary>
        /// These statics are read from LuffyStaticValues once, when the class is first initialised,
        /// and changing them at runtime affects every later punch.
        /// </summary>
        public static float firePercent = LuffyStaticValues.pistolFirePercent;
        public static float range = LuffyStaticValues.pistolRange;
        public static float radius = LuffyStaticValues.pistolRadius;

        public static float procCoefficient = LuffyStaticValues.pistolProcCoefficient;
        /// <summary>
        /// Knockback is given only to the bullet; FireImpact passes zero force.
        /// </summary>
        public static float force = 600f;

        /// <summary>
        /// The stepped skill def sets this through SetStep, and other clients get it from
        /// OnDeserialize; its parity picks the hand.
        /// </summary>
        int step;
        /// <summary>
        /// duration is the whole state length, swingDuration never exceeds it, and fireTime always
        /// falls inside the swing.
        /// </summary>
        float duration;
        float swingDuration;
        float fireTime;
        float damageCoefficient;
        bool hasFired;
        StretchArm arm;

        /// <summary>
        /// The first health component the bullet touched; it stays null on a miss, and that null
        /// stops FireImpact from running.
        /// </summary>
        HealthComponent damagedTarget;
        string firstHitName;
        float firstHitDistance;
        /// <summary>
        /// Static and shared like punchCounter; -1 marks that no punch has been logged yet.
        /// </summary>
        static float lastPunchTime = -1f;
        /// <summary>
        /// OnBulletHit writes this during BulletAttack.Fire, so it is set before FireImpact reads
        /// it.
        /// </summary>
        Vector3 impactPoint;
        int blastHitCount;

        public void SetStep(int i)
        {
            step = i;
        }

        public override void OnEnter()
        {
            base.OnEnter();

            // The 0.1 floor keeps the divisions finite; an attack speed of 0 is treated as 0.1,
            // which makes the punch ten times longer.
            float speed = Mathf.Max(0.1f, attackSpeedStat);
            duration = LuffyConfig.PistolBaseDuration / speed;
            // the swing itself is capped so a long base duration does not slow the punch down
            swingDuration = Mathf.Min(duration, LuffyStaticValues.pistolSwingDuration / speed);
            // For example, with a firePercent of 0.5 and a swingDuration of 0.4s, the hit lands at
            // 0.2s.
            fireTime = firePercent * swingDuration;

            damageCoefficient = LuffyConfig.PistolDamageCoefficient;

            LuffyAudio.Play("pistol", characterBody ? characterBody.corePosition : transform.position);
            StartAimMode(2f, false);

            // one fist at a time
            string fistState = IsRightHand ? "SwingFistRight" : "SwingFistLeft";
            // Both gesture layers get the same fist state, timed to swingDuration with a 0.1s
            // crossfade.
            PlayCrossfade("Gesture, Additive", fistState, "SwingFist.playbackRate", swingDuration, 0.1f);
            PlayCrossfade("Gesture, Override", fistState, "SwingFist.playbackRate", swingDuration, 0.1f);
        }

        /// <summary>
        /// Steps 0, 2, 4… use the right hand and 1, 3… use the left.
        /// </summary>
        bool IsRightHand => step % 2 == 0;

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // hasFired makes the punch happen exactly once, on the first fixed tick at or after
            // fireTime, on every machine that runs this state.
            if (!hasFired && fixedAge >= fireTime) Fire();

            // Only the authority leaves the state; other machines follow the synced state machine.
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        void Fire()
        {
            // This is set first, so a second call in the same tick cannot fire again.
            hasFired = true;

            Ray aimRay = GetAimRay();

            Util.PlayAttackSpeedSound("Play_loader_m2_launch", gameObject, attackSpeedStat);

            if (!isAuthority)
            {
                // only the authority attacks; other clients just show the arm along the aim ray
                SpawnArm(LuffyArmHelper.VisualEndPoint(aimRay, range));
                return;
            }

            // aim assist: an enemy close to the crosshair turns the punch toward it
            HurtBox assistTarget = FindAssistTarget(aimRay, out float assistAngle);
            Vector3 direction = aimRay.direction;
            if (assistTarget) direction = (assistTarget.transform.position - aimRay.origin).normalized;
            Ray fireRay = new Ray(aimRay.origin, direction);
            // The arm reaches the assist target itself, because the search already required line
            // of sight; otherwise it stops at the first wall or at full range.
            SpawnArm(assistTarget ? assistTarget.transform.position : LuffyArmHelper.VisualEndPoint(fireRay, range));

            AddRecoil(-0.6f, -1f, -0.3f, 0.3f);

            // Crit is rolled once and shared by the bullet and the blast, so the two either both
            // crit or neither does.
            bool crit = RollCrit();
            float damage = damageCoefficient * damageStat;

            // A single bullet with zero spread, thickened by radius, out to range; each hit it
            // reports goes through OnBulletHit.
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = fireRay.origin,
                aimVector = fireRay.direction,
                minSpread = 0f,
                maxSpread = 0f,
                bulletCount = 1,
                damage = damage,
                damageType = DamageTypeCombo.GenericPrimary,
                procCoefficient = procCoefficient,
                force = force,
                falloffModel = BulletAttack.FalloffModel.None,
                maxDistance = range,
                radius = radius,
                smartCollision = true,
                isCrit = crit,
                hitMask = LayerIndex.CommonMasks.bullet,
                hitEffectPrefab = LuffyAssets.punchImpactEffect,
                tracerEffectPrefab = null,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal,
                hitCallback = OnBulletHit
            }.Fire();

            // the aoe: once an enemy is hit, the punch's damage also lands on everything
            // near the point of impact
            if (damagedTarget) FireImpact(damage, crit);

            if (LuffyConfig.LogPistolPunches) LogPunch(damage, crit, assistTarget, assistAngle);
        }

        void SpawnArm(Vector3 end)
        {
            // The extend time has a floor of 0.06s. For a 0.2s swing, 0.04 rises to 0.06, the hold
            // is 0.03 and the retract is 0.084.
            float extend = Mathf.Max(0.06f, swingDuration * 0.2f);
            // The arm is stored before the bullet fires so that OnBulletHit can retarget it to the
            // real hit point.
            arm = LuffyArmHelper.SpawnPunchArm(GetModelChildLocator(), characterBody, IsRightHand,
                end, extend, swingDuration * 0.15f, extend * 1.4f);
        }

        // Picks up enemies the crosshair just misses: a cone around the ray, nearest to the ray first
        HurtBox FindAssistTarget(Ray aimRay, out float angle)
        {
            angle = 0f;
            float assist = LuffyConfig.PistolAimAssistAngle;
            // A configured angle of zero or less turns aim assist off; the out angle then stays 0.
            if (assist <= 0f) return null;

            // Only enemies of our team within range and inside the assist cone, with line of sight
            // and one result per entity, are considered; sorting by angle puts the one closest to
            // the crosshair first.
            BullseyeSearch search = new BullseyeSearch
            {
                viewer = characterBody,
                searchOrigin = aimRay.origin,
                searchDirection = aimRay.direction,
                teamMaskFilter = TeamMask.GetEnemyTeams(GetTeam()),
                minDistanceFilter = 0f,
                maxDistanceFilter = range,
                maxAngleFilter = assist,
                filterByLoS = true,
                filterByDistinctEntity = true,
                queryTriggerInteraction = QueryTriggerInteraction.Ignore,
                sortMode = BullseyeSearch.SortMode.Angle
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);

            HurtBox target = search.GetResults().FirstOrDefault();
            // The reported angle is measured to the hurtbox transform, so it can differ slightly
            // from the angle the search sorted by.
            if (target) angle = Vector3.Angle(aimRay.direction, target.transform.position - aimRay.origin);
            return target;
        }

        // the punch's splash, fired on the same frame as the direct hit: whatever
        // stands near the impact point takes the fist too
        void FireImpact(float damage, bool crit)
        {
            float impactRadius = LuffyConfig.PistolImpactRadius;
            // The radius is floored at 0.75m, but the log prints the configured value.
            if (impactRadius < 0.75f) impactRadius = 0.75f;

            // The splash uses the same damage, crit and proc coefficient as the bullet, with no
            // falloff, and it never hits the attacker.
            BlastAttack.Result result = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = impactPoint,
                radius = impactRadius,
                // no knockback: the bullet already applies its force
                baseDamage = damage,
                baseForce = 0f,
                bonusForce = Vector3.zero,
                procCoefficient = procCoefficient,
                falloffModel = BlastAttack.FalloffModel.None,
                crit = crit,
                damageType = DamageTypeCombo.GenericPrimary,
                damageColorIndex = DamageColorIndex.Default
            }.Fire();

            // Kept only so that LogPunch can report how many were caught.
            blastHitCount = result.hitCount;

            if (LuffyAssets.punchImpactEffect)
            {
                // The effect is scaled to the blast radius.
                EffectManager.SpawnEffect(LuffyAssets.punchImpactEffect, new EffectData
                {
                    origin = impactPoint,
                    scale = impactRadius
                }, true);
            }
        }

        /// <summary>
        /// A hit on a health component is recorded and answered with true without calling
        /// defaultHitCallback; a hit on anything else gets the default handling.
        /// </summary>
        bool OnBulletHit(BulletAttack attack, ref BulletAttack.BulletHit hit)
        {
            HurtBox hurtBox = hit.hitHurtBox;
            HealthComponent health = hurtBox ? hurtBox.healthComponent : null;

            if (health)
            {
                // Only the first enemy hit sets the target and the impact point; later enemy hits
                // in the same shot change nothing.
                if (!damagedTarget)
                {
                    damagedTarget = health;
                    firstHitName = health.body ? health.body.name : health.name;
                    firstHitDistance = hit.distance;
                    // a hit with no usable point falls back to the hurtbox's position
                    impactPoint = hit.distance <= 0.01f || hit.point == Vector3.zero
                        ? hurtBox.transform.position : hit.point;

                    Util.PlaySound("Play_loader_m1_impact", gameObject);

                    // The arm is pulled to the impact point instead of its precomputed end.
                    if (arm) arm.SetTarget(impactPoint);
                }
                return true;
            }

            // The first world hit is recorded only while nothing has been hit yet, so that a miss
            // can still say what stopped the bullet.
            if (firstHitName == null)
            {
                firstHitName = "world:" + (hit.collider ? hit.collider.name : "?");
                firstHitDistance = hit.distance;
            }
            // The arm moves to every world hit point the bullet reports.
            if (arm) arm.SetTarget(hit.point);
            return BulletAttack.defaultHitCallback(attack, ref hit);
        }

        void LogPunch(float damage, bool crit, HurtBox assistTarget, float assistAngle)
        {
            float now = Time.time;
            // This is the time since the previous logged punch by any instance; the first one
            // shows "-".
            string interval = lastPunchTime >= 0f ? (now - lastPunchTime).ToString("0.000") + "s" : "-";
            lastPunchTime = now;
            punchCounter++;

            string aim = assistTarget
                ? "assist " + assistAngle.ToString("0.0") + "deg -> " + (assistTarget.healthComponent && assistTarget.healthComponent.body ? assistTarget.healthComponent.body.name : assistTarget.name)
                : "crosshair";
            // There are three outcomes: an enemy was hit (with the splash count), a world surface
            // was hit, or nothing was in range.
            string result = damagedTarget
                ? "HIT CONFIRMED " + firstHitName + " @" + firstHitDistance.ToString("0.0") + "m, impact radius " + LuffyConfig.PistolImpactRadius.ToString("0.0") + "m hit " + blastHitCount + " enem" + (blastHitCount == 1 ? "y" : "ies")
                : firstHitName != null
                    ? "MISS (" + firstHitName + " @" + firstHitDistance.ToString("0.0") + "m)"
                    : "MISS (nothing within " + range + "m)";

            // The format placeholders use the invariant culture.
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "[Pistol #{0}] hand={1} interval={2} duration={3:0.000}s atkSpd={4:0.00} dmgStat={5:0.0} coef={6:0.00} damage={7:0.0} crit={8} proc={9:0.0} gear2={10} aim={11} result={12}",
                punchCounter, IsRightHand ? "R" : "L", interval, duration, attackSpeedStat, damageStat, damageCoefficient, damage, crit, procCoefficient, LuffyArmHelper.InGear2(characterBody), aim, result));
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The step is sent as one byte, so values above 255 wrap. Parity survives the wrap,
            // because 256 is even: step 257 arrives as 1 and is still the left hand.
            writer.Write((byte)step);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            step = reader.ReadByte();
        }
    }
}
