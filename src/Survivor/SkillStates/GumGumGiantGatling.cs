/*
 * Special skill state with two phases timed by fixedAge. During a wind-up of windup seconds the
 * authority lifts the body at a constant climb speed; a barrage then runs until total while the
 * body hovers. Each barrage tick turns elapsed time into BarrageHit calls. A hit finds an impact
 * point along the aim ray past self and allies and spawns an impact effect. It also spawns a
 * spread volley of giant fist shots through the arm rig on every instance, and fires a BlastAttack
 * there on the authority. OnEnter sets up the giant arms, animation, server invincibility,
 * weapon-machine cancels, camera override and a shake emitter, and OnExit undoes each.
 */
using EntityStates;
using LuffyMod.Modules;
using LuffyMod.Survivor.Components;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace LuffyMod.Survivor.SkillStates
{
    /// <summary>
    /// Giant Gatling: a short wind-up with a climb, then a 4 second
    /// barrage of giant fists raining on the aim point. The body is
    /// invincible throughout, other weapon states are cancelled, the
    /// camera pulls out to the side and the screen shakes.
    /// </summary>
    public class GumGumGiantGatling : BaseState
    {
        /// <summary>
        /// Animator playback rate during the barrage; the wind-up and exit use 1.
        /// </summary>
        private const float BarrageRate = 1.15f;

        private float windup;
        private float barrage;
        private float total;
        /// <summary>
        /// Seconds between barrage hits, taken from the hits-per-second setting.
        /// </summary>
        private float hitInterval;
        /// <summary>
        /// Accumulates time between barrage hits and starts at hitInterval when the barrage begins.
        /// </summary>
        private float hitStopwatch;
        private bool barrageStarted;
        /// <summary>
        /// Flips after each hit so the giant arms alternate.
        /// </summary>
        private bool punchRight;
        private LuffyArmRig armRig;
        private Animator animator;
        private LuffyAudio.Voice sound;
        private CameraTargetParams.CameraParamsOverrideHandle camHandle;
        /// <summary>
        /// True only after AddParamsOverride succeeded, so OnExit never removes a handle that was
        /// never added.
        /// </summary>
        private bool hasCam;
        private GameObject shaker;
        /// <summary>
        /// Shared buffer for RaycastNonAlloc; at most 32 hits are returned per ray.
        /// </summary>
        private static readonly RaycastHit[] aimHits = new RaycastHit[32];

        public override void OnEnter()
        {
            base.OnEnter();

            windup = LuffyStaticValues.giantWindup;
            barrage = LuffyStaticValues.giantBarrageDuration;
            total = windup + barrage;
            // For example, 8 hits per second gives 0.125 seconds.
            hitInterval = 1f / LuffyStaticValues.giantHitsPerSecond;

            sound = LuffyAudio.Play("giantgatling", characterBody ? characterBody.corePosition : transform.position);

            Transform model = GetModelTransform();
            armRig = model ? model.GetComponent<LuffyArmRig>() : null;
            animator = GetModelAnimator();

            // Paired with SetGiant(false) in OnExit.
            if (armRig)
                armRig.SetGiant(true);

            // Clear the gesture and grapple layers, then play the
            // full-body start at normal rate.
            if (LuffyModel.applied && animator)
            {
                PlayAnimation("Gesture, Additive", "Empty");
                PlayAnimation("Gesture, Override", "Empty");
                PlayAnimation("Grapple", "Empty");
                animator.SetFloat("GiantGatling.playbackRate", 1f);
                PlayAnimation("FullBody, Override", "GiantGatlingStart");
            }

            // The buff outlasts total by 0.3 seconds, and OnExit clears it so that it ends with
            // the state.
            if (NetworkServer.active && characterBody)
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, total + 0.3f);

            if (isAuthority)
            {
                // Any weapon ability cancels on this one.
                EntityStateMachine[] machines =
                {
                    EntityStateMachine.FindByCustomName(gameObject, "Weapon"),
                    EntityStateMachine.FindByCustomName(gameObject, "Weapon2"),
                    EntityStateMachine.FindByCustomName(gameObject, "Hook")
                };
                // Machines that aren't found are null and skipped; idle machines are left as they
                // are.
                foreach (EntityStateMachine machine in machines)
                    if (machine && !(machine.state is Idle))
                        machine.SetNextStateToMain();

                // Stop all movement and leave the ground.
                if (characterMotor)
                {
                    characterMotor.velocity = Vector3.zero;
                    // Zeroed velocity plus ForceUnground takes the body off the ground before the
                    // climb.
                    characterMotor.Motor.ForceUnground(0.1f);
                }

                // The camera change, like the motor changes, happens only on the authority.
                CameraSide();
            }

            // Screen shake for the whole move.
            shaker = new GameObject("LuffyGiantGatlingShake");
            shaker.transform.SetParent(transform, false);
            ShakeEmitter emitter = shaker.AddComponent<ShakeEmitter>();
            emitter.wave = new Wave { amplitude = 0.3f, frequency = 16f, cycleOffset = 0f };
            emitter.duration = total;
            emitter.radius = 40f;
            emitter.amplitudeTimeDecay = false;
            emitter.scaleShakeRadiusWithLocalScale = false;
            emitter.shakeOnStart = true;
        }

        // Wider field of view and a camera pulled out to the side.
        private void CameraSide()
        {
            try
            {
                // Skipped when there are no camera params. An exception is logged and leaves
                // hasCam false.
                if (cameraTargetParams && cameraTargetParams.cameraParams)
                {
                    // Starts from the current camera data and overrides the field of view and the
                    // camera offset, moving it to the right and behind.
                    CharacterCameraParamsData data = cameraTargetParams.cameraParams.data;
                    data.fov = new HG.BlendableTypes.BlendableFloat { value = 72f, alpha = 1f };
                    data.idealLocalCameraPos = new HG.BlendableTypes.BlendableVector3
                    {
                        value = new Vector3(3.2f, 0.6f, -4.2f),
                        alpha = 1f
                    };
                    // Applied at priority 2 and blended in over 0.35 seconds; OnExit removes it
                    // over 0.6 seconds.
                    camHandle = cameraTargetParams.AddParamsOverride(
                        new CameraTargetParams.CameraParamsOverrideRequest { cameraParamsData = data, priority = 2f },
                        0.35f);
                    hasCam = true;
                }
            }
            catch (System.Exception ex)
            {
                Log.Warning("LuffyMod: Giant Gatling camera failed: " + ex.Message);
            }
        }

        private Vector3 AimDirection()
        {
            // Falls back to the body's forward direction when there is no input bank.
            if (!inputBank)
                return transform.forward;
            return inputBank.aimDirection;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (isAuthority && characterMotor)
            {
                // A climb during the wind-up, hovering during the barrage.
                float climb = fixedAge < windup ? LuffyStaticValues.giantRiseHeight / windup : 0f;
                characterMotor.velocity = Vector3.up * climb;
                characterMotor.moveDirection = Vector3.zero;
                if (climb > 0f)
                    characterMotor.Motor.ForceUnground(0.1f);
            }

            if (characterDirection)
            {
                Vector3 aim = AimDirection();
                // Flattens the aim so the body turns to face it without pitching.
                aim.y = 0f;
                if (aim.sqrMagnitude > 0.0001f)
                    characterDirection.forward = aim.normalized;
                characterDirection.moveVector = Vector3.zero;
            }

            if (characterBody)
                characterBody.isSprinting = false;
            StartAimMode(0.5f, false);

            // Runs once at the wind-up boundary. Seeding hitStopwatch with a full interval makes
            // the first hit land on that same tick.
            if (!barrageStarted && fixedAge >= windup)
            {
                barrageStarted = true;
                if (animator)
                    animator.SetFloat("GiantGatling.playbackRate", BarrageRate);
                hitStopwatch = hitInterval;
            }

            // Barrage hits run on every instance for the visuals; BarrageHit restricts the blast
            // to the authority.
            if (barrageStarted && fixedAge < total)
            {
                hitStopwatch += Time.fixedDeltaTime;
                int fired = 0;
                // At most 3 hits fire per tick. Any remaining backlog isn't clamped, so it fires
                // on later ticks.
                while (hitStopwatch >= hitInterval && fired < 3)
                {
                    hitStopwatch -= hitInterval;
                    BarrageHit();
                    fired++;
                }
            }

            // total is the wind-up plus the barrage.
            if (isAuthority && fixedAge >= total)
                outer.SetNextStateToMain();
        }

        private Vector3 ImpactPoint(out Vector3 dir)
        {
            Ray aim = GetAimRay();
            dir = aim.direction;

            float searchDistance = LuffyStaticValues.giantReach;
            // Without a qualifying hit, the impact sits at three quarters of giantReach.
            float hitDistance = searchDistance * 0.75f;

            // RaycastNonAlloc returns hits in no particular order, so take
            // the nearest one that isn't ourselves or an ally.
            int count = Physics.RaycastNonAlloc(aim, aimHits, searchDistance,
                LayerIndex.CommonMasks.bullet.value, QueryTriggerInteraction.Ignore);

            // Keeps the smallest distance among hits that aren't this body or a teammate.
            // Colliders without a HurtBox count as well.
            for (int i = 0; i < count; i++)
            {
                Collider col = aimHits[i].collider;
                if (!col)
                    continue;

                HurtBox hurtBox = col.GetComponent<HurtBox>();
                if (hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.body)
                {
                    if (hurtBox.healthComponent.body == characterBody)
                        continue;
                    if (hurtBox.healthComponent.body.teamComponent
                        && hurtBox.healthComponent.body.teamComponent.teamIndex == GetTeam())
                        continue;
                }

                if (aimHits[i].distance < hitDistance)
                    hitDistance = aimHits[i].distance;
            }

            // The point is at least 3 units out: an enemy hit at 1.5 units still yields a point 3
            // units along the ray.
            return aim.GetPoint(Mathf.Max(3f, hitDistance));
        }

        // One barrage hit: an impact effect, a volley of giant fists
        // from behind the body toward the impact area, and (on the
        // authority) the blast itself.
        private void BarrageHit()
        {
            Vector3 dir;
            Vector3 impact = ImpactPoint(out dir);
            // splash is a const, so giantBarrageRadius must be a compile-time constant.
            const float splash = LuffyStaticValues.giantBarrageRadius;

            Vector3 side = Vector3.Cross(Vector3.up, dir);
            // side is horizontal and perpendicular to the aim. Aiming straight up or down falls
            // back to the body's right.
            if (side.sqrMagnitude < 0.0001f)
                side = transform.right;
            side.Normalize();
            // Cross(side, up) gives the aim's flattened horizontal direction, so rise spreads
            // landing points nearer and farther along the aim.
            Vector3 rise = Vector3.Cross(side, Vector3.up);

            if (LuffyAssets.punchImpactEffect)
            {
                // Offset randomly within 0.6 of splash from the impact, scaled up 5 times and
                // facing back along the aim.
                EffectManager.SpawnEffect(
                    LuffyAssets.punchImpactEffect,
                    new EffectData
                    {
                        origin = impact + Random.insideUnitSphere * splash * 0.6f,
                        scale = 5f,
                        rotation = Util.QuaternionSafeLookRotation(-dir)
                    },
                    false);
            }

            if (armRig)
            {
                // The giant arms take turns reaching for the impact.
                armRig.GiantPunch(punchRight, impact, hitInterval * 2f);
                punchRight = !punchRight;
                Vector3 from = characterBody ? characterBody.corePosition : transform.position;
                float distance = Vector3.Distance(from, impact);
                // Spread grows with distance between 4 and 20 units. At 12 units both InverseLerps
                // give 0.5, so spreadSide is 2.85 and spreadAlong is 0.725 times splash.
                float spreadSide = Mathf.Lerp(1.2f, 4.5f, Mathf.InverseLerp(4f, 20f, distance));
                float spreadAlong = Mathf.Lerp(0.35f, 1.1f, Mathf.InverseLerp(4f, 20f, distance)) * splash;
                // Volleys launch 1.5 units behind the body's center, against the aim.
                Vector3 origin = from - dir * 1.5f;

                // The integer Random.Range excludes its upper bound, so each volley has 4 to 7
                // fists.
                int bombs = Random.Range(4, 8);
                for (int i = 0; i < bombs; i++)
                {
                    // Random launch and land points so the fists spread
                    // across the area instead of hitting one spot.
                    Vector3 launch = origin
                        + side * Random.Range(-spreadSide, spreadSide)
                        + Vector3.up * Random.Range(-0.6f, 0.6f + spreadSide * 0.6f)
                        - dir * Random.Range(0f, 1f);
                    Vector2 land = Random.insideUnitCircle * spreadAlong;
                    Vector3 end = impact
                        + side * land.x
                        + rise * land.y
                        + Vector3.up * Random.Range(-0.5f, 1f);
                    // Keep each shot within 30 degrees of the aim direction
                    // and at least 6 units long.
                    Vector3 leg = end - launch;
                    // Each shot is at least 6 units long and is bent to within 30 degrees of the
                    // aim. end is then recomputed from launch, so it can differ from the sampled
                    // landing point.
                    float length = Mathf.Max(leg.magnitude, 6f);
                    leg = Vector3.RotateTowards(dir, leg.normalized, 30f * Mathf.Deg2Rad, 0f);
                    end = launch + leg * length;
                    // Fist shots are spawned on every instance that has the arm rig.
                    armRig.SpawnGiantFistShot(
                        launch,
                        end,
                        Random.Range(80f, 115f),
                        Random.Range(0.7f, 1.05f),
                        Random.value < 0.8f ? Random.Range(1f, 1.7f) : 0f,
                        characterBody);
                }
            }

            // Non-authority instances stop after the visuals, so the blast fires only from the
            // authority.
            if (!isAuthority)
                return;
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = impact,
                radius = splash,
                falloffModel = BlastAttack.FalloffModel.None,
                baseDamage = LuffyStaticValues.giantBarrageDamageCoefficient * damageStat,
                baseForce = 500f,
                bonusForce = dir * 300f,
                crit = RollCrit(),
                damageType = DamageTypeCombo.GenericSpecial,
                procCoefficient = LuffyStaticValues.giantBarrageProcCoefficient
            }.Fire();
        }

        public override void OnExit()
        {
            // Undoes OnEnter: giant arms, animation rate and layer, sound, camera, shake and then
            // invincibility.
            if (armRig)
                armRig.SetGiant(false);
            if (LuffyModel.applied && animator)
            {
                animator.SetFloat("GiantGatling.playbackRate", 1f);
                PlayCrossfade("FullBody, Override", "Empty", 0.3f);
            }

            LuffyAudio.Stop(sound, 0.6f);

            if (hasCam && cameraTargetParams)
                cameraTargetParams.RemoveParamsOverride(camHandle, 0.6f);
            hasCam = false;

            if (shaker)
                Destroy(shaker);

            if (NetworkServer.active && characterBody)
                characterBody.ClearTimedBuffs(RoR2Content.Buffs.HiddenInvincibility);

            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Death priority means only death-level interrupts end the barrage early.
            return InterruptPriority.Death;
        }
    }
}
