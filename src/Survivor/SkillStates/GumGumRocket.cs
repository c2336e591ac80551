/*
 * Runs a grapple-like utility state. On the authority, OnEnter sphere-casts along the aim for a
 * target. With no target it spawns two loose arms, refunds the stock and ends after missDuration.
 * With a target, both arms extend for extendDuration, and then the authority's FixedUpdate pulls
 * the character motor toward the target every tick. The pull ends in Impact, a blast scaled by
 * speed, when the character gets close enough or a movement hit opposes the pull; it ends in
 * Release when the key is let go, the target dies or the grip times out. Both endings set finished
 * and go to main. OnExit unsubscribes the authority's movement-hit handler and releases the arms.
 */
using System;
using System.Globalization;
using EntityStates;
using LuffyMod.Modules;
using LuffyMod.Survivor.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LuffyMod.Survivor.SkillStates
{
    // Utility skill, Gum-Gum Rocket: fire both arms, stick to what they hit, and get pulled
    // along. Reaching the target or slamming into a wall deals the rocket's damage around
    // the point of impact; letting go of the key, losing the target or holding too long
    // just releases the grip.
    public class GumGumRocket : BaseSkillState
    {
        public static float maxRange = LuffyStaticValues.rocketRange;
        /// <summary>
        /// The sphere radius used by AcquireTarget, so the arms can catch things slightly off the
        /// crosshair.
        /// </summary>
        public static float grabRadius = 0.6f;

        /// <summary>
        /// Impact speed maps linearly onto the damage coefficient. With hypothetical values of min
        /// 10, full 30 and coefficients 2 to 6, a speed of 20 gives 0.5 and therefore 4.
        /// </summary>
        public static float minImpactSpeed = LuffyStaticValues.rocketMinImpactSpeed;
        public static float fullDamageSpeed = LuffyStaticValues.rocketFullDamageSpeed;
        public static float minDamageCoefficient = LuffyStaticValues.rocketMinDamageCoefficient;
        public static float maxDamageCoefficient = LuffyStaticValues.rocketMaxDamageCoefficient;
        public static float blastRadius = LuffyStaticValues.rocketBlastRadius;
        public static float maxGripDuration = LuffyStaticValues.rocketMaxGripDuration;

        // the shot whiffing: don't let the state outlive what the model shows
        public static float missDuration = 0.35f;

        /// <summary>
        /// The authority sets this in AcquireTarget; other machines get it from OnDeserialize.
        /// </summary>
        bool hasTarget;
        /// <summary>
        /// For terrain this is the hit point; for an enemy it is the hurtbox position, refreshed
        /// every tick.
        /// </summary>
        Vector3 targetPoint;
        bool grabbedEnemy;
        HurtBox targetHurtBox;

        /// <summary>
        /// This stays 0 on a miss.
        /// </summary>
        float extendDuration;
        /// <summary>
        /// It turns true once, when the extension ends; OnMovementHit ignores every collision
        /// before then.
        /// </summary>
        bool gripping;
        float gripStopwatch;
        /// <summary>
        /// The distance on the previous tick; growing distance means the character is pulling away,
        /// and that raises the acceleration.
        /// </summary>
        float lastDistance;
        /// <summary>
        /// This is never cleared; the next authority tick that reads it ends the state through
        /// Impact.
        /// </summary>
        bool collidedThisFrame;
        /// <summary>
        /// This guards Impact and Release against running twice and stops any further pulling.
        /// </summary>
        bool finished;
        bool subscribedToMovementHit;
        /// <summary>
        /// The last unit direction to the hook; it stays at zero until the first grip tick, so the
        /// dot test in OnMovementHit cannot pass before then.
        /// </summary>
        Vector3 lastToHook;

        public override void OnEnter()
        {
            base.OnEnter();

            // Only the authority searches; other machines rely on the serialized target fields.
            if (isAuthority) AcquireTarget();

            Ray aimRay = GetAimRay();
            ChildLocator locator = GetModelChildLocator();
            Vector3 muzzle = characterBody ? characterBody.corePosition : transform.position;
            bool gear2 = LuffyArmHelper.InGear2(characterBody);

            LuffyAudio.Play("rocket", characterBody ? characterBody.corePosition : transform.position);

            PlayAnimation("Grapple", "FireHookIntro");

            // On a miss, both arms go to full range without anchoring, and the state does nothing
            // more until missDuration.
            if (!hasTarget)
            {
                Vector3 end = aimRay.GetPoint(maxRange);
                StretchArm.Create(LuffyArmHelper.FindHand(locator, false), muzzle, end, 0.15f, 0f, 0.2f, gear2, false);
                StretchArm.Create(LuffyArmHelper.FindHand(locator, true), muzzle, end, 0.15f, 0f, 0.2f, gear2, false);

                // Refunding a stock means a whiff costs no charge.
                if (isAuthority && activatorSkillSlot) activatorSkillSlot.AddOneStock();
                LogRocket("miss (nothing within " + maxRange + "m)", 0f, 0f);
                return;
            }

            float distance = Vector3.Distance(muzzle, targetPoint);
            // The extend time is distance over hook speed, clamped to 0.05–0.6s; for example, 30m
            // at 100 m/s takes 0.3s.
            extendDuration = Mathf.Clamp(distance / LuffyAssets.grappleHookSpeed, 0.05f, 0.6f);

            leftArm = StretchArm.Create(LuffyArmHelper.FindHand(locator, false), muzzle, targetPoint, extendDuration, 0f, 0.15f, gear2, true);
            rightArm = StretchArm.Create(LuffyArmHelper.FindHand(locator, true), muzzle, targetPoint, extendDuration, 0f, 0.15f, gear2, true);

            // On an enemy, the arms track its transform instead of a fixed point.
            if (grabbedEnemy && targetHurtBox)
            {
                leftArm.SetTargetTransform(targetHurtBox.transform);
                rightArm.SetTargetTransform(targetHurtBox.transform);
            }

            // Only the authority pulls, so only it listens for collisions; the flag lets OnExit
            // unsubscribe only when it subscribed.
            if (isAuthority && characterMotor)
            {
                characterMotor.onMovementHit += OnMovementHit;
                subscribedToMovementHit = true;
            }
        }

        // The first hit of an arm-wide sphere cast along the aim ray within rope length:
        // a living enemy is grabbed, any other surface becomes the anchor. Hurtboxes that
        // may not be hit (our own, allies, the dead) are skipped.
        void AcquireTarget()
        {
            // SphereCastAll returns hits in no set order, so they are sorted nearest first.
            RaycastHit[] hits = Physics.SphereCastAll(GetAimRay(), grabRadius, maxRange, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            TeamIndex team = teamComponent ? teamComponent.teamIndex : TeamIndex.None;
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                // Unity reports colliders that overlap the sphere at the cast start with distance
                // 0 and point zero; those are skipped.
                if (hit.distance <= 0f && hit.point == Vector3.zero) continue;
                HurtBox hurt = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
                // A hurtbox that cannot be hit is skipped and the search moves on; the nearest
                // collider without a hurtbox becomes a terrain anchor and ends the search.
                if (hurt)
                {
                    HealthComponent health = hurt.healthComponent;
                    if (health && health != healthComponent && health.alive && FriendlyFireManager.ShouldDirectHitProceed(health, team))
                    {
                        hasTarget = true;
                        grabbedEnemy = true;
                        targetHurtBox = hurt;
                        targetPoint = hurt.transform.position;
                        break;
                    }
                    continue;
                }
                hasTarget = true;
                grabbedEnemy = false;
                targetPoint = hit.point;
                break;
            }
        }

        void OnMovementHit(ref CharacterMotor.MovementHitInfo info)
        {
            // Collisions during the arm extension never count.
            if (!gripping) return;
            // only a collision mostly against the pull counts as landing
            if (Vector3.Dot(info.hitNormal, -lastToHook) > 0.5f)
                collidedThisFrame = true;
        }

        Vector3 AimOrigin => characterBody ? characterBody.aimOrigin : transform.position;
        StretchArm leftArm;
        StretchArm rightArm;

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!hasTarget)
            {
                // The authority ends a missed shot after missDuration.
                if (isAuthority && fixedAge >= missDuration) outer.SetNextStateToMain();
                return;
            }

            // Every machine keeps the point on the moving enemy, so the arms and the pull follow
            // it.
            if (grabbedEnemy && targetHurtBox)
                targetPoint = targetHurtBox.transform.position;

            // There is no pull while the arms are still extending.
            if (fixedAge < extendDuration) return;

            // Every machine plays the loop animation, but only the authority sets the velocity in
            // BeginGrip.
            if (!gripping)
            {
                gripping = true;
                PlayAnimation("Grapple", "FireHookLoop");
                if (isAuthority) BeginGrip();
            }

            // From here on only the authority applies movement, and only until Impact or Release
            // sets finished.
            if (!isAuthority || !characterMotor || finished) return;

            gripStopwatch += Time.fixedDeltaTime;

            Vector3 toHook = targetPoint - AimOrigin;
            float distance = toHook.magnitude;
            // When the character is too close to normalise the vector, the previous direction is
            // reused.
            Vector3 hookDirection = distance > 0.01f ? toHook / distance : lastToHook;
            lastToHook = hookDirection;

            bool targetGone = grabbedEnemy && (!targetHurtBox || !targetHurtBox.healthComponent || !targetHurtBox.healthComponent.alive);

            // reaching the target or hitting a wall ends the grip with the impact
            if (distance < LuffyAssets.grappleNearBreakDistance || collidedThisFrame)
            {
                // Impact is checked before the key, so arriving on the same tick the key is
                // released still deals damage.
                Impact(hookDirection, collidedThisFrame ? "hit wall" : "reached target");
                return;
            }

            if (!base.IsKeyDownAuthority())
            {
                Release("key released");
                return;
            }

            if (targetGone)
            {
                Release("target lost");
                return;
            }

            if (gripStopwatch >= maxGripDuration)
            {
                Release("max grip time");
                return;
            }

            float acceleration = LuffyAssets.grappleAcceleration * LuffyStaticValues.rocketPullMultiplier;
            // Moving away from the target since the last tick multiplies the acceleration by the
            // escape factor; lastDistance starts from the value in BeginGrip.
            if (distance > lastDistance)
                acceleration *= LuffyAssets.grappleEscapeForceMultiplier;
            lastDistance = distance;

            Vector3 pull = hookDirection * acceleration;

            Ray aimRay = GetAimRay();
            // look-steering uses the full aim direction, not its horizontal projection
            Vector3 look = aimRay.direction;
            // The look steering fades in along the curve over the ramp duration of the grip.
            float ramp = LuffyAssets.grappleLookRampUpCurve.Evaluate(Mathf.Clamp01(gripStopwatch / LuffyAssets.grappleLookRampUpDuration));
            // The remap turns a dot of 1 (looking at the hook) into 0 and a dot of -1 into 1, so a
            // look at 90° steers at half strength.
            float towardness = Util.Remap(Vector3.Dot(look, hookDirection), -1f, 1f, 1f, 0f);
            pull += look * (LuffyAssets.grappleLookAcceleration * LuffyStaticValues.rocketSteerMultiplier * ramp * towardness);

            // Movement input adds its own acceleration on top.
            pull += characterMotor.moveDirection * LuffyAssets.grappleMoveAcceleration;

            // The acceleration times mass times the tick length gives this tick's velocity change
            // as a force; air control stays off until the character touches something.
            characterMotor.ApplyForce(pull * (characterMotor.mass * Time.fixedDeltaTime), alwaysApply: true, disableAirControlUntilCollision: true);
        }

        void BeginGrip()
        {
            if (!characterMotor) return;

            lastDistance = Vector3.Distance(AimOrigin, targetPoint);
            Vector3 castDir = GetAimRay().direction;
            // keep only the part of the current velocity that already goes along the aim,
            // then add the initial look, move and toward-hook impulses
            Vector3 towardHook = targetPoint - AimOrigin;
            Vector3 inheritedVelocity = characterMotor.velocity;
            // A velocity against the aim is dropped entirely; otherwise only its part along the
            // aim is kept. For example, (3,0,4) with an aim of (0,0,1) becomes (0,0,4).
            inheritedVelocity = Vector3.Dot(inheritedVelocity, castDir) >= 0f ? Vector3.Project(inheritedVelocity, castDir) : Vector3.zero;
            inheritedVelocity += castDir * LuffyAssets.grappleInitialLookImpulse;
            inheritedVelocity += characterMotor.moveDirection * LuffyAssets.grappleInitialMoveImpulse;
            // This avoids normalising a near-zero vector when the character starts on top of the
            // hook.
            if (towardHook.sqrMagnitude > 0.01f)
                inheritedVelocity += towardHook.normalized * LuffyStaticValues.rocketInitialPull;
            characterMotor.velocity = inheritedVelocity;

            string targetName = grabbedEnemy && targetHurtBox && targetHurtBox.healthComponent && targetHurtBox.healthComponent.body ? targetHurtBox.healthComponent.body.name : "terrain";
            LogRocket("grip " + targetName + " @" + lastDistance.ToString("0.0") + "m", 0f, 0f);
        }

        void Impact(Vector3 direction, string reason)
        {
            if (finished) return;
            finished = true;

            // The speed is read before the bounce overwrites the velocity.
            float speed = characterMotor.velocity.magnitude;
            // The Max(1, …) keeps the divisor at least 1 even when fullDamageSpeed is not above
            // minImpactSpeed.
            float interpolation = Mathf.Clamp01((speed - minImpactSpeed) / Mathf.Max(1f, fullDamageSpeed - minImpactSpeed));
            float coefficient = Mathf.Lerp(minDamageCoefficient, maxDamageCoefficient, interpolation);

            // The blast is centred 1m ahead of the character along the pull direction.
            Vector3 blastPoint = transform.position + direction * 1f;

            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = blastPoint,
                radius = blastRadius,
                baseDamage = coefficient * (characterBody ? characterBody.damage : damageStat),
                // faster impacts knock harder, with an extra shove along the approach
                baseForce = 800f + 1200f * interpolation,
                bonusForce = direction * (600f * interpolation),
                procCoefficient = 1f,
                falloffModel = BlastAttack.FalloffModel.None,
                crit = RollCrit(),
                damageType = DamageTypeCombo.GenericUtility,
                damageColorIndex = DamageColorIndex.Default
            }.Fire();

            if (LuffyAssets.rocketImpactEffect)
            {
                // The effect grows from half to full blast radius with impact speed.
                EffectManager.SpawnEffect(LuffyAssets.rocketImpactEffect, new EffectData
                {
                    origin = blastPoint,
                    scale = blastRadius * (0.5f + 0.5f * interpolation)
                }, true);
            }

            LogRocket("IMPACT (" + reason + ")", speed, coefficient);

            // bounce back and up off an enemy or a wall
            if (grabbedEnemy || collidedThisFrame)
                characterMotor.velocity = -direction * 8f + Vector3.up * 14f;

            // Reaching terrain without a wall collision keeps the pull velocity; only enemy or
            // wall impacts bounce.
            outer.SetNextStateToMain();
        }

        /// <summary>
        /// Release deals no damage and leaves the current velocity unchanged.
        /// </summary>
        void Release(string reason)
        {
            if (finished) return;
            finished = true;
            LogRocket("release (" + reason + ")", characterMotor ? characterMotor.velocity.magnitude : 0f, 0f);
            outer.SetNextStateToMain();
        }

        void LogRocket(string what, float speed, float coefficient)
        {
            // Logs come only from the authority, and only when the config enables them.
            if (!isAuthority || !LuffyConfig.LogRocketImpacts) return;
            Log.Info(string.Format(CultureInfo.InvariantCulture,
                "[Rocket] {0} t={1:0.00}s speed={2:0.0}m/s coef={3:0.00} gear2={4}",
                what, fixedAge, speed, coefficient, LuffyArmHelper.InGear2(characterBody)));
        }

        public override void OnExit()
        {
            if (subscribedToMovementHit && characterMotor) characterMotor.onMovementHit -= OnMovementHit;
            subscribedToMovementHit = false;
            // On a miss these fields were never set, because OnEnter drops those arms, so nothing
            // is released here.
            if (leftArm) leftArm.Release();
            if (rightArm) rightArm.Release();
            PlayAnimation("Grapple", "FireHookExit");
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The write order must match OnDeserialize, and the hurtbox reference is written only
            // when an enemy was grabbed.
            writer.Write(hasTarget);
            writer.Write(targetPoint);
            writer.Write(grabbedEnemy);
            if (grabbedEnemy) HurtBoxReference.FromHurtBox(targetHurtBox).Write(writer);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            hasTarget = reader.ReadBoolean();
            targetPoint = reader.ReadVector3();
            grabbedEnemy = reader.ReadBoolean();
            if (grabbedEnemy)
            {
                HurtBoxReference hurtBoxReference = default;
                hurtBoxReference.Read(reader);
                // If the reference does not resolve, targetHurtBox stays null and FixedUpdate
                // keeps the serialized targetPoint.
                targetHurtBox = hurtBoxReference.ResolveHurtBox();
            }
        }
    }
}
