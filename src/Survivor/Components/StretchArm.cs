/*
 * Drives one stretch-arm animation from an origin to a target and destroys its own GameObject when
 * the animation ends. On each LateUpdate, age advances, Finished is checked, and UpdateLine
 * applies the extension from CurrentFraction. CurrentFraction is the only source of that extension
 * for both output paths: the rig's Drive call and the LineRenderer's end point. Create must be
 * used to build an arm, because it sets up the clamped timings, the line and any rig claim.
 */
using LuffyMod.Modules;
using UnityEngine;

namespace LuffyMod.Survivor.Components
{
    // Straight stretch arm (the Loader's hook-rope material) from the fist to a
    // point or a moving transform. When a LuffyArmRig above the origin grants a
    // claim, the rig drives the forearm toward the target every LateUpdate and the
    // line is hidden; otherwise the line is drawn. With persistent=true the arm
    // holds at full extension until Release() and then retracts over retractTime.
    public class StretchArm : MonoBehaviour
    {
        LineRenderer line;
        Transform origin;
        Vector3 originFallback;
        Vector3 target;
        Transform targetTransform;
        float extendTime;
        float holdTime;
        float retractTime;
        bool persistent;
        bool releasing;
        float releaseStart;
        float age;
        LuffyArmRig rig;
        bool rigRight;
        /// <summary>
        /// The value returned by Claim; a negative value means the claim was refused. It is passed
        /// back to Drive each frame.
        /// </summary>
        int rigToken;
        /// <summary>
        /// When set and a rig is driving, two afterimage flurries are spawned; it has no effect in
        /// line mode.
        /// </summary>
        public bool afterimages;
        bool afterimageDone;
        bool flurryStarted;

        public static StretchArm Create(Transform origin, Vector3 originFallback, Vector3 target, float extendTime, float holdTime, float retractTime, bool gear2, bool persistent = false)
        {
            var go = new GameObject("LuffyStretchArm");
            var sa = go.AddComponent<StretchArm>();
            sa.origin = origin;
            sa.originFallback = originFallback;
            sa.target = target;
            // Extend and retract times are at least 0.01 s, so the divisions in CurrentFraction
            // and Finished never use zero; hold may be zero.
            sa.extendTime = Mathf.Max(0.01f, extendTime);
            sa.holdTime = Mathf.Max(0f, holdTime);
            sa.retractTime = Mathf.Max(0.01f, retractTime);
            sa.persistent = persistent;

            var lr = go.AddComponent<LineRenderer>();
            lr.positionCount = 2;
            lr.useWorldSpace = true;
            lr.numCapVertices = 6;
            lr.numCornerVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // 0.22 wide along the first 85% of the line, then widening to 0.55 at the far end for
            // the fist.
            lr.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.22f),
                new Keyframe(0.85f, 0.22f),
                new Keyframe(1f, 0.55f));
            Color c = gear2 ? LuffyAssets.gear2SkinColor : LuffyAssets.skinColor;
            lr.startColor = c;
            lr.endColor = c;
            if (LuffyAssets.armMaterial) lr.sharedMaterial = LuffyAssets.armMaterial;
            sa.line = lr;

            // With the forearm visual model showing, the forearm is re-posed each
            // frame through LuffyArmRig and the vanilla tether line is hidden.
            if (origin)
            {
                sa.rig = origin.GetComponentInParent<LuffyArmRig>();
                if (sa.rig)
                {
                    sa.rigRight = sa.rig.IsRight(origin);
                    sa.rigToken = sa.rig.Claim(sa.rigRight);
                    // A refused claim clears rig, so the visible line is used instead.
                    if (sa.rigToken >= 0)
                    {
                        lr.enabled = false;
                    }
                    else
                    {
                        sa.rig = null;
                    }
                }
            }

            // The first position is set at once, at age 0 and extension 0, before any LateUpdate.
            sa.UpdateLine();
            return sa;
        }

        public void SetTarget(Vector3 point)
        {
            // Clearing the transform makes the fixed point take effect.
            target = point;
            targetTransform = null;
        }

        public void SetTargetTransform(Transform t)
        {
            targetTransform = t;
        }

        // Starts retracting (from the arm's current extension). Always safe to call more
        // than once; the animation only kicks off the first time.
        float releaseFraction = 1f;

        public void Release()
        {
            if (releasing) return;
            // Retraction starts from the current extension, so an arm released at 0.6 shrinks from
            // 0.6 to 0 over retractTime.
            releaseFraction = CurrentFraction();
            releasing = true;
            releaseStart = age;
            // Clearing persistent lets the release timing decide when the arm is finished.
            persistent = false;
        }

        /// <summary>
        /// With extend 0.2, hold 0.1 and retract 0.3: age 0.1 gives 0.5, age 0.25 gives 1, and age
        /// 0.45 gives 1-(0.45-0.3)/0.3=0.5.
        /// </summary>
        float CurrentFraction()
        {
            if (releasing)
                return Mathf.Clamp01(releaseFraction * (1f - (age - releaseStart) / retractTime));
            if (age < extendTime) return age / extendTime;
            if (persistent || age < extendTime + holdTime) return 1f;
            return Mathf.Clamp01(1f - (age - extendTime - holdTime) / retractTime);
        }

        bool Finished()
        {
            // A persistent arm that is never released never finishes.
            if (releasing) return (age - releaseStart) >= retractTime;
            return !persistent && age >= extendTime + holdTime + retractTime;
        }

        void LateUpdate()
        {
            // Age advances only here, so all timing follows this object's LateUpdate calls.
            age += Time.deltaTime;
            if (Finished())
            {
                Destroy(gameObject);
                return;
            }
            UpdateLine();
        }

        void UpdateLine()
        {
            if (!line) return;
            Vector3 real = origin ? origin.position : originFallback;
            // Remembers the last origin position, so the arm stays anchored there if the origin is
            // destroyed.
            if (origin) originFallback = real;
            Vector3 tgt = targetTransform ? targetTransform.position : target;
            if (rig)
            {
                float fraction = CurrentFraction();
                if (afterimages)
                {
                    // The spread is 18% of the origin-to-target distance, clamped to 1.2–4; a 10 m
                    // reach gives 1.8.
                    float spread = Mathf.Clamp(Vector3.Distance(real, tgt) * 0.18f, 1.2f, 4f);
                    // One flurry is spawned on the first rig frame and one when full extension is
                    // reached, each only once.
                    if (!flurryStarted)
                    {
                        flurryStarted = true;
                        rig.SpawnFlurry(tgt, 4, spread, 0.17f);
                    }
                    if (!afterimageDone && fraction >= 0.999f)
                    {
                        afterimageDone = true;
                        rig.SpawnFlurry(tgt, 4, spread, 0.17f);
                    }
                }
                rig.Drive(rigRight, rigToken, tgt, fraction);
                return;
            }
            line.SetPosition(0, real);
            // The end point moves from the origin toward the target by the current fraction.
            line.SetPosition(1, Vector3.Lerp(real, tgt, CurrentFraction()));
        }
    }
}
