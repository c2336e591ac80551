using RoR2;
using UnityEngine;

namespace LuffyMod.Survivor.Components
{
    /// <summary>
    /// Luffy's aim-and-run twist off the model's own joints: hips toward the movement direction, shoulders toward the aim, each
    /// smoothed. The yaw is capped, and when moving backwards the hips stay forward while the shoulders take the turn.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class LuffyAimTwist : MonoBehaviour
    {
        private const float LegMax = 65f;
        private const float BackpedalAngle = 110f;
        private const float TorsoMax = 70f;          // shoulders yaw from where the body is heading, not from the hips
        private const float PitchFactor = 0.35f;     // spine2 takes the posture lean
        private const float PitchMax = 25f;
        private const float SmoothTime = 0.08f;

        private CharacterModel characterModel;
        private Transform hip;
        private Transform spine1;
        private Transform spine2;

        private float legYaw, legVel;
        private float torsoYaw, torsoVel;
        private float pitch, pitchVel;

        /// <summary>
        /// Adds the twist to a model that has all three joints; returns null otherwise.
        /// </summary>
        public static LuffyAimTwist Setup(GameObject model)
        {
            if (!FindDeep(model.transform, "hip_joint") || !FindDeep(model.transform, "spine1_joint") || !FindDeep(model.transform, "spine2_joint"))
            {
                return null;
            }
            return model.AddComponent<LuffyAimTwist>();
        }

        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name)
            {
                return t;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Transform found = FindDeep(t.GetChild(i), name);
                if (found)
                {
                    return found;
                }
            }
            return null;
        }

        private void Awake()
        {
            characterModel = GetComponent<CharacterModel>();
            hip = FindDeep(transform, "hip_joint");
            spine1 = FindDeep(transform, "spine1_joint");
            spine2 = FindDeep(transform, "spine2_joint");
        }

        private static float Yaw(Vector3 from, Vector3 to)
        {
            from.y = 0f;
            to.y = 0f;
            if (from.sqrMagnitude < 1e-6f || to.sqrMagnitude < 1e-6f)
            {
                return 0f;
            }
            return Vector3.SignedAngle(from, to, Vector3.up);
        }

        private void LateUpdate()
        {
            CharacterBody body = characterModel ? characterModel.body : null;
            if (!body || !hip || !spine1 || !spine2)
            {
                return;
            }
            InputBankTest input = body.inputBank;
            if (!input)
            {
                return;
            }
            Vector3 forward = transform.forward;
            Vector3 aim = input.aimDirection;

            float legTarget = 0f;
            Vector3 move = input.moveVector;
            if (move.sqrMagnitude > 0.01f && body.characterMotor && body.characterMotor.isGrounded)
            {
                float moveDelta = Yaw(forward, move);
                if (Mathf.Abs(moveDelta) < BackpedalAngle)
                {
                    legTarget = Mathf.Clamp(moveDelta, -LegMax, LegMax);
                }
                // backpedal: the hips stay facing forward
            }
            float torsoTarget = Mathf.Clamp(Yaw(forward, aim), -TorsoMax, TorsoMax);
            float pitchTarget = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(aim.normalized.y, -1f, 1f)) * Mathf.Rad2Deg * PitchFactor, -PitchMax, PitchMax);

            float dt = Time.deltaTime;
            legYaw = Mathf.SmoothDampAngle(legYaw, legTarget, ref legVel, SmoothTime, Mathf.Infinity, dt);
            torsoYaw = Mathf.SmoothDampAngle(torsoYaw, torsoTarget, ref torsoVel, SmoothTime, Mathf.Infinity, dt);
            pitch = Mathf.SmoothDampAngle(pitch, pitchTarget, ref pitchVel, SmoothTime, Mathf.Infinity, dt);

            // yaw is pre-multiplied in world space on top of the animated pose
            hip.rotation = Quaternion.AngleAxis(legYaw, Vector3.up) * hip.rotation;
            // spine1 and spine2 each take half of the remaining yaw so the shoulders end up at the torso target
            float spineYaw = torsoYaw - legYaw;
            spine1.rotation = Quaternion.AngleAxis(spineYaw * 0.5f, Vector3.up) * spine1.rotation;
            // posture: spine2 also tilts the chest up/down around the turned shoulders' right axis
            Vector3 pitchAxis = Quaternion.AngleAxis(torsoYaw, Vector3.up) * transform.right;
            spine2.rotation = Quaternion.AngleAxis(pitch, pitchAxis) * Quaternion.AngleAxis(spineYaw * 0.5f, Vector3.up) * spine2.rotation;
        }
    }
}
