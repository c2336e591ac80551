/*
 * Gatling skill state that flies the body and fires a stream of punches for duration seconds.
 * FixedUpdate drives both parts. On the authority, Fly steers characterMotor toward a
 * speed-limited velocity built from aim and move input. On every instance, an accumulator turns
 * elapsed time into punches at a rate recomputed from current attack speed. Each Punch alternates
 * arms and spawns a stretching arm visual; only on the authority does it fire a BulletAttack,
 * whose hit callback retargets that arm. OnEnter and OnExit pair the adrenaline begin and end
 * calls and the looping sound.
 */
using EntityStates;
using LuffyMod.Modules;
using LuffyMod.Survivor.Components;
using RoR2;
using UnityEngine;

namespace LuffyMod.Survivor.SkillStates
{
    /// <summary>
    /// Gum Gum Gatling: a 5 second punch barrage while flying. The punch
    /// rate follows attack speed live, each punch spawns a stretching arm
    /// toward the hit point, and the state returns to main when the
    /// barrage is over.
    /// </summary>
    public class GumGumGatling : BaseSkillState
    {
        public static float duration = LuffyStaticValues.gatlingDuration;
        public static float punchesPerSecond = LuffyStaticValues.gatlingPunchesPerSecond;
        public static float damageCoefficient = LuffyStaticValues.gatlingDamageCoefficient;
        public static float procCoefficient = LuffyStaticValues.gatlingProcCoefficient;
        public static float range = LuffyStaticValues.gatlingRange;
        public static float radius = 1.5f;
        public static float spreadDegrees = 3f;
        /// <summary>
        /// Caps punches per FixedUpdate so that a very high attack speed can't fire an unbounded
        /// burst in a single tick.
        /// </summary>
        public static int maxPunchesPerTick = 8;
        public static float flySpeed = LuffyStaticValues.gatlingFlySpeed;
        public static float flyAcceleration = LuffyStaticValues.gatlingFlyAcceleration;

        private float punchStopwatch;
        /// <summary>
        /// Carried between ticks so Fly accelerates from the previous velocity instead of snapping
        /// to its target.
        /// </summary>
        private Vector3 flyVelocity;
        /// <summary>
        /// Its parity picks the arm, so the arms alternate punch by punch.
        /// </summary>
        private int punchCount;
        private ChildLocator childLocator;
        private LuffyAudio.Voice sound;

        public override void OnEnter()
        {
            base.OnEnter();

            // With the custom model applied, clear the gesture layers.
            if (LuffyModel.applied)
            {
                PlayAnimation("Gesture, Additive", "Empty");
                PlayAnimation("Gesture, Override", "Empty");
            }

            childLocator = GetModelChildLocator();

            // Start at a full interval so the first punch fires right away.
            punchStopwatch = CurrentInterval();

            // Seeding with the motor's current velocity keeps existing momentum on entry.
            if (characterMotor)
                flyVelocity = characterMotor.velocity;

            sound = LuffyAudio.Play("gatling", characterBody ? characterBody.corePosition : transform.position);

            // Begin here and End in OnExit are both authority-only, so they always stay paired.
            if (isAuthority)
                LuffyAdrenaline.Begin(characterBody, cameraTargetParams);
        }

        public override void OnExit()
        {
            LuffyAudio.Stop(sound, 0.4f);
            if (isAuthority)
                LuffyAdrenaline.End(characterBody, cameraTargetParams);

            base.OnExit();
        }

        // Attack speed is read live, so anything that changes it
        // mid-charge speeds the barrage up instead of sitting at its
        // OnEnter snapshot.
        private float CurrentAttackSpeed()
        {
            // The 0.1 floor keeps CurrentInterval finite; an attack speed of 0 would otherwise
            // divide by zero.
            return characterBody ? Mathf.Max(0.1f, characterBody.attackSpeed) : Mathf.Max(0.1f, attackSpeedStat);
        }

        private float CurrentInterval()
        {
            // For instance, 10 punches per second at attack speed 1.5 gives 1 / 15, about 0.067
            // seconds between punches.
            return 1f / (punchesPerSecond * CurrentAttackSpeed());
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // No sprinting while charging.
            if (isAuthority && characterBody)
                characterBody.isSprinting = false;
            StartAimMode(0.5f, false);

            // Flight input is applied only on the authority.
            if (isAuthority && fixedAge < duration)
                Fly();

            // Punch timing runs on every instance so the arm visuals appear everywhere; Punch
            // itself limits damage to the authority.
            if (fixedAge < duration)
            {
                punchStopwatch += Time.fixedDeltaTime;
                // Re-read every tick so attack speed changes apply at once.
                float interval = CurrentInterval();
                int fired = 0;
                // Fires every whole interval that fits into the accumulated time. A 0.02-second
                // tick with a 0.005-second interval fires four punches; with a 0.001-second
                // interval twenty would be due, but only 8 fire.
                while (punchStopwatch >= interval && fired < maxPunchesPerTick)
                {
                    punchStopwatch -= interval;
                    Punch(interval);
                    fired++;
                }
                // After the cap, at most one interval of backlog is kept, so punches that didn't
                // fit are dropped rather than piling up.
                if (punchStopwatch > interval)
                    punchStopwatch = interval;
            }

            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        // Flight: forward/back follows the aim direction (pitch included),
        // strafing follows the flattened aim, jump adds lift, and
        // ForceUnground when climbing so the motor doesn't stick to the floor.
        private void Fly()
        {
            if (!characterMotor || !inputBank)
                return;

            Vector3 aimDirection = inputBank.aimDirection;
            Vector3 flatAim = new Vector3(aimDirection.x, 0f, aimDirection.z);
            // Aiming almost straight up or down flattens to nearly zero, so the facing direction
            // stands in, or world forward when there is none.
            if (flatAim.sqrMagnitude < 0.0001f)
                flatAim = characterDirection ? characterDirection.forward : Vector3.forward;
            flatAim.Normalize();

            // Cross(up, forward) gives the rightward horizontal axis in Unity's left-handed
            // coordinates.
            Vector3 flatRight = Vector3.Cross(Vector3.up, flatAim);
            Vector3 moveInput = inputBank.moveVector;
            // Projects the move input onto the flattened aim and its right axis, recovering
            // forward and strafe amounts whatever the camera pitch.
            float verticalInput = Vector3.Dot(moveInput, flatAim);
            float horizontalInput = Vector3.Dot(moveInput, flatRight);

            // Forward input uses the full aim direction, so looking up while moving forward
            // climbs.
            Vector3 desired = aimDirection * verticalInput
                            + flatRight * horizontalInput;
            if (inputBank.jump.down)
                desired += Vector3.up;
            // Normalised only when longer than 1, so forward plus jump isn't faster than either
            // alone, while light analog input keeps its lower speed.
            if (desired.sqrMagnitude > 1f)
                desired.Normalize();

            // Speed is at least flySpeed and rises with the body's move speed when that is higher.
            float targetSpeed = Mathf.Max(flySpeed,
                characterBody ? characterBody.moveSpeed : flySpeed);
            Vector3 targetVelocity = desired * targetSpeed;
            // MoveTowards limits the change per tick to flyAcceleration times the tick length; for
            // example, 60 * 0.02 allows 1.2 units per second of change per tick.
            flyVelocity = Vector3.MoveTowards(flyVelocity, targetVelocity,
                flyAcceleration * Time.fixedDeltaTime);

            // Ungrounds only while rising, so the motor doesn't snap back onto the floor; level or
            // descending flight is left alone.
            if (flyVelocity.y > 0.2f)
                characterMotor.Motor.ForceUnground(0.1f);

            characterMotor.velocity = flyVelocity;
            // Zeroing moveDirection keeps the motor's own walking from adding to the velocity set
            // above.
            characterMotor.moveDirection = Vector3.zero;
        }

        private void Punch(float interval)
        {
            // punchCount 0 is left, 1 is right, and so on.
            bool left = (punchCount % 2) == 0;
            punchCount++;

            // The fallback swing gestures play only without the custom model. Their playback
            // length is twice the interval, with a minimum of 0.06 seconds.
            if (!LuffyModel.applied)
            {
                string gesture = left ? "SwingFistRight" : "SwingFistLeft";
                float playback = Mathf.Max(0.06f, interval * 2f);
                PlayCrossfade("Gesture, Additive", gesture, "SwingFist.playbackRate", playback, 0.02f);
                PlayCrossfade("Gesture, Override", gesture, "SwingFist.playbackRate", playback, 0.02f);
            }

            Ray aim = GetAimRay();
            // A random point inside the unit sphere is scaled by tan(3°), about 0.052, and added
            // to the unit aim vector. This tilts each punch up to roughly spreadDegrees off the
            // aim.
            Vector3 spread = Random.insideUnitSphere * Mathf.Tan(spreadDegrees * Mathf.Deg2Rad);
            Vector3 direction = (aim.direction + spread).normalized;
            Ray fire = new Ray(aim.origin, direction);

            // The arm flies from the body out to the impact point:
            // extension and retraction scale with the interval, clamped
            // so a fast stream stays legible.
            float telegraph = Mathf.Clamp(interval * 0.6f, 0.025f, 0.07f);
            // Extension and retraction both use telegraph. An interval of 0.05 gives 0.03 seconds,
            // while 0.2 would give 0.12 and clamps to 0.07. The arm targets VisualEndPoint for the
            // spread ray until a hit moves it.
            StretchArm arm = LuffyArmHelper.SpawnPunchArm(
                childLocator, characterBody, left,
                LuffyArmHelper.VisualEndPoint(fire, range),
                telegraph, 0.02f, telegraph, true);

            if (isAuthority)
            {
                // Damage is read from the body on each punch, the same way attack speed is.
                float damage = damageCoefficient * (characterBody ? characterBody.damage : damageStat);
                new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = aim.origin,
                    aimVector = fire.direction,
                    minSpread = 0f,
                    maxSpread = 0f,
                    bulletCount = 1,
                    damage = damage,
                    damageType = DamageTypeCombo.GenericSecondary,
                    procCoefficient = procCoefficient,
                    force = 150f,
                    falloffModel = BulletAttack.FalloffModel.None,
                    maxDistance = range,
                    radius = radius,
                    smartCollision = true,
                    isCrit = RollCrit(),
                    hitMask = LayerIndex.CommonMasks.bullet,
                    hitEffectPrefab = LuffyAssets.punchImpactEffect,
                    tracerEffectPrefab = null,
                    queryTriggerInteraction = QueryTriggerInteraction.UseGlobal,
                    hitCallback = delegate (BulletAttack attack, ref BulletAttack.BulletHit hit)
                    {
                        // Moves the arm's end to the real impact point, and returning
                        // defaultHitCallback keeps normal hit handling. Non-authority instances
                        // fire no bullet, so their arms keep the visual end point.
                        if (arm)
                            arm.SetTarget(hit.point);
                        return BulletAttack.defaultHitCallback(attack, ref hit);
                    }
                }.Fire();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
