/*
 * Poses a fighter's arm rig after animation each frame. Callers Claim a side, then Drive it toward
 * a target every frame, and LateUpdate hides any side that stops being driven, restoring its
 * normal arm parts. For each body variant the component builds a left and a right Side from the
 * sleeve mesh's bind poses. The active variant is read once per frame from whichever body marker
 * is visible. SpawnFlurry and SpawnAfterimage bake the posed sleeve into short-lived mesh copies.
 * SetGiant swaps in the giant arm meshes; after that GiantPunch starts a timed reach that
 * LateUpdate plays, and the ghost and fist-shot spawners bake the giant meshes into fading or
 * flying copies.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LuffyMod.Survivor.Components
{
    /// <summary>
    /// Drives the stretching arm meshes toward a target. Each sleeve mesh is skinned to ten
    /// joints running from the shoulder to the hand; moving and rotating that chain along a
    /// line is what makes it "stretch", with the joints kept at unit scale. SpawnFlurry bakes
    /// throwaway poses along such lines to leave a blur of them.
    /// </summary>
    [DefaultExecutionOrder(20)]
    public class LuffyArmRig : MonoBehaviour
    {
        /// <summary>
        /// One arm of one variant: its ten sleeve joints with their bind rotations, the mesh-space
        /// direction and length from the first to the tenth joint at bind time, and the normal
        /// parts it hides while stretched.
        /// </summary>
        private sealed class Side
        {
            public Transform shoulder;
            public Transform hand;
            public Transform[] joints;
            public SkinnedMeshRenderer stretchMesh;
            public GameObject[] normalParts;
            /// <summary>
            /// Filled by Show when a side stretches, so that un-stretching returns each part to the
            /// state it had before rather than simply switching it on.
            /// </summary>
            public bool[] normalWasActive;
            /// <summary>
            /// Each joint's bind-time rotation in the sleeve mesh's own space; PoseSide turns all
            /// of them by one shared delta, so the chain keeps its relative twist.
            /// </summary>
            public Quaternion[] bindRot;
            public Transform spall;
            public Transform spine;
            /// <summary>
            /// Built from the bind poses, this maps spall-local space into spine2-local space;
            /// PoseSide uses it to put the spall joint back where it sat relative to the torso at
            /// bind time.
            /// </summary>
            public Matrix4x4 spallFromSpine;
            // Where the sleeve's base (arm1 joint) sits relative to spine2.
            public Vector3 arm1FromSpine;
            public bool hasArm1FromSpine;
            /// <summary>
            /// Unit vector in mesh space from joint one to joint ten at bind time; bindLen is that
            /// distance in mesh units.
            /// </summary>
            public Vector3 bindDir;
            public float bindLen;
            /// <summary>
            /// Incremented by Claim; Drive ignores any call that does not carry the latest value.
            /// </summary>
            public int token;
            public Vector3 lastTarget;
            public bool shown;
            /// <summary>
            /// Starts far in the past so that Release's one-frame check and grace check never hold
            /// a side that has never been driven.
            /// </summary>
            public int lastDriveFrame = -100;
            public float lastDriveTime = -100f;
        }

        /// <summary>
        /// The same idea as Side, for a giant arm: six joints from shoulder to hand, plus the
        /// timing of the current punch.
        /// </summary>
        private sealed class GiantSide
        {
            public Transform[] joints;
            public SkinnedMeshRenderer mesh;
            public Quaternion[] bindRot;
            public Vector3 bindDir;
            public float bindLen;
            public Vector3 target;
            /// <summary>
            /// A start of -10 puts the punch far outside DriveGiantPunch's window, so nothing plays
            /// until GiantPunch sets a real start time.
            /// </summary>
            public float start = -10f;
            public float duration = 0.25f;
        }
        /// <summary>
        /// BuildAll fills lefts, rights, markers and builtPrefixes together and keeps them
        /// index-aligned: entry i of each list belongs to the same variant.
        /// </summary>
        private readonly List<Side> lefts = new List<Side>();
        private readonly List<Side> rights = new List<Side>();
        private readonly List<GameObject> markers = new List<GameObject>();
        private readonly List<string> builtPrefixes = new List<string>();
        private int variant;
        /// <summary>
        /// Frame on which variant was last computed; -1 forces a lookup on the first read.
        /// </summary>
        private int variantFrame = -1;
        private Transform neck;
        private Transform head;
        private Transform[] headChain;
        private Vector3[] headChainPos;
        private Quaternion[] headChainRot;
        /// <summary>
        /// Static, so the head-chain warning is logged once per process across every rig.
        /// </summary>
        private static bool headChainWarned;
        private Quaternion neckIdle;
        private Quaternion headIdle;
        private const float GhostShrinkScale = 0.75f;
        /// <summary>
        /// Seconds after the last Drive during which Release keeps a side shown at rest length
        /// instead of hiding it.
        /// </summary>
        private const float Grace = 0.1f;
        private bool giantActive;

        /// <summary>
        /// Adding the component runs Awake at once. The BuildAll result here decides whether the
        /// rig is kept, and a model with no variant that has both arms complete gets no component
        /// and a null result.
        /// </summary>
        public static LuffyArmRig Setup(GameObject model)
        {
            var rig = model.AddComponent<LuffyArmRig>();
            if (!rig.BuildAll()) { UnityEngine.Object.DestroyImmediate(rig); return null; }
            return rig;
        }

        /// <summary>
        /// Appended after the variant prefix and side letter, so the prefix "pre_" with side "l"
        /// looks for "pre_l_arm", "pre_l_hand_close" and "pre_l_hand_open".
        /// </summary>
        private static readonly string[] normalPartNames =
            { "_arm", "_hand_close", "_hand_open" };

        // Checked in order; the first variant whose body marker is active is used.
        private static readonly string[] variantPrefixes = { "pre_", "alab_", "stam_", "afro_", "" };

        // Gigantamax arms: built on first punch, with the normal parts hidden while it stays on.
        private GiantSide giantL, giantR;
        /// <summary>
        /// Set by the first GiantPunch even when building fails, so a failed build is never
        /// retried.
        /// </summary>
        private bool giantSidesBuilt;
        private readonly List<GameObject> giantHidden = new List<GameObject>();

        /// <summary>
        /// Indexes the built-variant lists, not variantPrefixes. The value is computed once per
        /// frame: it is the first marker that is active in the hierarchy, or 0 when none is. For
        /// example, if markers hold [inactive, null, active], Variant is 2.
        /// </summary>
        private int Variant
        {
            get
            {
                if (variantFrame == Time.frameCount) return variant;
                variantFrame = Time.frameCount;
                variant = 0;
                for (int i = 0; i < markers.Count; i++)
                {
                    if (markers[i] && markers[i].activeInHierarchy)
                    {
                        variant = i;
                        break;
                    }
                }
                return variant;
            }
        }

        /// <summary>
        /// These follow Variant, so they can refer to a different Side on a later frame if the
        /// visible body changes.
        /// </summary>
        private Side left => lefts.Count > 0 ? lefts[Variant] : null;
        private Side right => rights.Count > 0 ? rights[Variant] : null;

        /// <summary>
        /// LateUpdate runs after animation, and execution order 20 puts it after default-order
        /// scripts, so the pose written here is the one that renders this frame.
        /// </summary>
        private void LateUpdate()
        {
            // During the giant form, the whole head-to-spine2 chain is held at the local pose
            // captured in Awake, overriding what the animation set.
            if (giantActive && headChain != null)
            {
                for (int i = headChain.Length - 1; i >= 0; i--)
                {
                    if (!headChain[i]) continue;
                    headChain[i].localPosition = headChainPos[i];
                    headChain[i].localRotation = headChainRot[i];
                }
            }
            else if (giantActive)
            {
                if (neck) neck.localRotation = neckIdle;
                if (head) head.localRotation = headIdle;
            }

            // Every variant is released, not only the current one, so a side left shown when the
            // visible body changes still gets hidden.
            for (int v = 0; v < lefts.Count; v++)
            {
                Release(lefts[v]);
                Release(rights[v]);
            }
            // Giant punches are posed after the release pass.
            if (giantActive)
            {
                DriveGiantPunch(giantL);
                DriveGiantPunch(giantR);
            }
        }

        /// <summary>
        /// Uses the first giant renderer whose name contains "_l_" or "_r_". Each of the six named
        /// joints must be a bone of that mesh and have a bind pose. The inverse bind pose gives the
        /// joint's bind-time transform in mesh space, from which the rotation and the position
        /// (column 3) are read.
        /// </summary>
        private GiantSide BuildGiantSide(string side)
        {
            foreach (var sm in GiantArms())
            {
                if (!sm || !sm.sharedMesh || !sm.name.Contains("_" + side + "_")) continue;
                var g = new GiantSide { mesh = sm, joints = new Transform[6], bindRot = new Quaternion[6] };
                var bones = sm.bones;
                var binds = sm.sharedMesh.bindposes;
                Vector3 p0 = Vector3.zero, p5 = Vector3.zero;
                for (int i = 0; i < 6; i++)
                {
                    g.joints[i] = FindDeepCached(side + "_arm_giga_sp_0" + (i + 1));
                    int bi = g.joints[i] ? Array.IndexOf(bones, g.joints[i]) : -1;
                    // A missing joint or bind pose rejects the whole side at once; other renderers
                    // are not tried.
                    if (bi < 0 || bi >= binds.Length) return null;
                    var bm = binds[bi].inverse;
                    g.bindRot[i] = bm.rotation;
                    var jw = (Vector3)bm.GetColumn(3);
                    if (i == 0) p0 = jw;
                    if (i == 5) p5 = jw;
                }
                g.bindLen = (p5 - p0).magnitude;
                if (g.bindLen < 1e-4f) return null;
                g.bindDir = (p5 - p0) / g.bindLen;
                return g;
            }
            return null;
        }

        /// <summary>
        /// Depth-first and pre-order, starting with t itself; the first transform with an exact
        /// name match wins.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var f = FindDeep(t.GetChild(i), name);
                if (f) return f;
            }
            return null;
        }

        /// <summary>
        /// Awake builds the variant Sides and captures the head and neck rest pose used while the
        /// giant form is on.
        /// </summary>
        private void Awake()
        {
            // Drive and SpawnFlurry check enabled, so a rig whose build failed ignores them.
            if (!BuildAll()) enabled = false;

            neck = FindDeep(transform, "neck_joint");
            head = FindDeep(transform, "Head_Face");
            // Idle rotations are taken from whatever pose the bones hold at this moment.
            if (neck) neckIdle = neck.localRotation;
            if (head) headIdle = head.localRotation;

            // Everything between the head and spine2.
            // A head that does not reach spine2 (different parent) gets no chain lock.
            var spine = FindDeep(transform, "spine2_joint");
            var list = new List<Transform>();
            // Collects transforms from Head_Face upward, stopping before spine2 or the model root.
            for (var t = head; t && t != spine && t != transform; t = t.parent) list.Add(t);
            // The chain is kept only if its top element is a direct child of spine2, so every
            // transform between the head and spine2 is included.
            if (spine && list.Count > 0 && list[list.Count - 1].parent == spine)
            {
                headChain = list.ToArray();
                headChainPos = new Vector3[headChain.Length];
                headChainRot = new Quaternion[headChain.Length];
                for (int i = 0; i < headChain.Length; i++)
                {
                    headChainPos[i] = headChain[i].localPosition;
                    headChainRot[i] = headChain[i].localRotation;
                }
            }
            else if (!headChainWarned)
            {
                headChainWarned = true;
                Log.Warning("LuffyMod: head/neck chain to spine2 not found (" + list.Count + " bones up from Head_Face) - ultimate only locks head/neck rotation.");
            }
        }

        /// <summary>
        /// True when the current variant was built from the "afro_" or "alab_" prefix; the bounds
        /// check covers the fallback Variant of 0 when no variants were built.
        /// </summary>
        private bool AfroActive => Variant < builtPrefixes.Count &&
            (builtPrefixes[Variant] == "afro_" || builtPrefixes[Variant] == "alab_");

        /// <summary>
        /// Tries each prefix in variantPrefixes order and keeps only variants where both sides
        /// build. Because order is kept, Variant's first-active rule follows the priority in
        /// variantPrefixes. Returns false when no variant is complete.
        /// </summary>
        private bool BuildAll()
        {
            lefts.Clear(); rights.Clear(); markers.Clear(); builtPrefixes.Clear();
            foreach (string v in variantPrefixes)
            {
                var l = Build(v, "l");
                var r = Build(v, "r");
                if (l != null && r != null)
                {
                    lefts.Add(l);
                    rights.Add(r);
                    builtPrefixes.Add(v);
                    var m = FindDeep(transform, v + "body");
                    markers.Add(m ? m.gameObject : null);
                }
            }
            return lefts.Count > 0;
        }
        private bool Ready => lefts.Count > 0;

        /// <summary>
        /// The shoulder, hand and ten sleeve joints are found by side-only names, so every
        /// variant's Side drives the same joint transforms; only the sleeve mesh and the normal
        /// parts carry the variant prefix.
        /// </summary>
        private Side Build(string variant, string p)
        {
            var s = new Side();
            s.shoulder = FindDeep(transform, p + "_shoulder_joint");
            s.hand = FindDeep(transform, p + "_hand_joint");

            var mesh = FindDeep(transform, variant + p + "_sp_arm");
            s.stretchMesh = mesh ? mesh.GetComponent<SkinnedMeshRenderer>() : null;
            // The hand is not required here; IsRight compares against it and tolerates null.
            if (!s.shoulder || !s.stretchMesh || !s.stretchMesh.sharedMesh) return null;

            s.joints = new Transform[10];
            for (int i = 0; i < 10; i++)
            {
                s.joints[i] = FindDeep(transform, p + "_arm" + (i + 1) + "_sp_joint");
                if (!s.joints[i]) return null;
            }

            // The normal arm parts of this variant, hidden while it is stretched.
            s.normalParts = new GameObject[normalPartNames.Length];
            s.normalWasActive = new bool[normalPartNames.Length];
            // Parts that are not found stay null, and Show skips them.
            for (int i = 0; i < normalPartNames.Length; i++)
            {
                var t = FindDeep(transform, variant + p + normalPartNames[i]);
                s.normalParts[i] = t ? t.gameObject : null;
            }

            // bones and bindposes are parallel arrays, so a joint's index in bones also selects
            // its bind pose.
            var bones = s.stretchMesh.bones;
            var binds = s.stretchMesh.sharedMesh.bindposes;
            s.bindRot = new Quaternion[10];
            Vector3 p0 = Vector3.zero, p9 = Vector3.zero;
            for (int i = 0; i < 10; i++)
            {
                int bi = Array.IndexOf(bones, s.joints[i]);
                if (bi < 0 || bi >= binds.Length) return null;
                // Inverting the bind pose gives the joint's bind-time transform in mesh space; its
                // rotation and column 3 (position) are read from it.
                var bm = binds[bi].inverse;
                s.bindRot[i] = bm.rotation;
                var jp = (Vector3)bm.GetColumn(3);
                if (i == 0) p0 = jp;
                if (i == 9) p9 = jp;
            }

            var spall = FindDeep(transform, p + "_arm_spall_joint");
            var spine = FindDeep(transform, "spine2_joint");
            int spallIndex = spall ? Array.IndexOf(bones, spall) : -1;
            int spineIndex = spine ? Array.IndexOf(bones, spine) : -1;
            // The spall correction is set up only when both spall and spine2 are bones of this
            // sleeve mesh with bind poses.
            if (spallIndex >= 0 && spineIndex >= 0 && spallIndex < binds.Length && spineIndex < binds.Length)
            {
                s.spall = spall;
                s.spine = spine;
                s.spallFromSpine = binds[spineIndex] * binds[spallIndex].inverse;
            }

            // Anchor the sleeve's base to the torso rather than to the shoulder joint.
            int arm1Index = Array.IndexOf(bones, s.joints[0]);
            // Column 3 of the product is the first sleeve joint's bind position in spine2's local
            // space; Socket turns it back into a world point each frame.
            if (spineIndex >= 0 && arm1Index >= 0 && spineIndex < binds.Length && arm1Index < binds.Length)
            {
                s.spine = spine;
                s.arm1FromSpine = (binds[spineIndex] * binds[arm1Index].inverse).GetColumn(3);
                s.hasArm1FromSpine = true;
            }

            s.bindLen = (p9 - p0).magnitude;
            // A chain whose first and last joints coincide has no direction, so the side is
            // rejected before dividing by its length.
            if (s.bindLen < 1e-4f) return null;
            s.bindDir = (p9 - p0) / s.bindLen;
            return s;
        }

        /// <summary>True for the right arm, by either the playing hand's root or a gesture origin.</summary>
        public bool IsRight(Transform handOrOrigin)
        {
            // A null transform, or a rig that is not ready, counts as the right side.
            if (!handOrOrigin || !Ready) return true;
            if (handOrOrigin == right.hand) return true;
            if (handOrOrigin == left.hand) return false;
            // Anything that is neither the left nor the right hand is judged by name: only names
            // starting with "l_" count as left.
            return !handOrOrigin.name.StartsWith("l_");
        }

        /// <summary>
        /// Takes the side for a new cast; drives that still carry an older token are ignored.
        /// </summary>
        public int Claim(bool rightSide)
        {
            // Returns -1 when not ready. Tokens start at 0, so the first claim on a side returns
            // 1. Tokens live on each variant's Side, so a claim applies to the variant visible at
            // that moment.
            if (!Ready) return -1;
            var s = rightSide ? right : left;
            return ++s.token;
        }

        /// <summary>
        /// Must be called every frame to keep the arm out. When calls stop, Release hides the side
        /// after one missed frame plus the grace period. While the giant form is on, calls are
        /// ignored.
        /// </summary>
        public void Drive(bool rightSide, int token, Vector3 target, float fraction)
        {
            if (!Ready || !enabled || giantActive) return;
            var s = rightSide ? right : left;
            if (token != s.token || !s.shoulder) return;
            if (!PoseSide(s, Socket(s), target, fraction)) return;
            s.lastTarget = target;
            s.lastDriveFrame = Time.frameCount;
            s.lastDriveTime = Time.time;
            Show(s, true);
        }

        /// <summary>Where the base of this sleeve sits: on the torso when known, else at the shoulder.</summary>
        private Vector3 Socket(Side s)
            => s.hasArm1FromSpine && s.spine
                ? s.spine.TransformPoint(s.arm1FromSpine)
                : s.shoulder.position;

        /// <summary>Poses one side along a to target, and reports whether that succeeded.</summary>
        private bool PoseSide(Side s, Vector3 a, Vector3 target, float fraction)
        {
            // Lays the ten joints evenly along the straight line from a toward the target, all
            // turned by the single rotation that takes the bind direction onto that line. Returns
            // false, and touches nothing, when the target is within 1e-3 of a.
            var d = target - a;
            float dist = d.magnitude;
            if (dist < 1e-3f) return false;
            var dir = d / dist;

            var t = s.stretchMesh.transform;
            var meshRotation = t.rotation;
            // The bind direction is in mesh space; the renderer's current rotation carries it into
            // world space.
            var axis = meshRotation * s.bindDir;
            var delta = Quaternion.FromToRotation(axis, dir);

            // The rest length in world units, scaled by the mesh transform's x scale only.
            float bone = s.bindLen * t.lossyScale.x;
            // Fraction blends from rest length to full reach, and the reach never drops below rest
            // length. For example, with bone 2, dist 5 and fraction 0.5, span is 3.5; with dist 1,
            // span stays 2 for any fraction.
            float span = Mathf.Lerp(bone, Mathf.Max(bone, dist), Mathf.Clamp01(fraction));

            for (int i = 0; i < 10; i++)
            {
                var j = s.joints[i];
                // Joint i sits at i/9 of the span, so joint 0 is on a and joint 9 is at the span's
                // end.
                j.position = a + dir * (span * i / 9f);
                j.rotation = delta * meshRotation * s.bindRot[i];
                // Scale is reset to one on every joint, so the stretch comes from joint spacing
                // alone.
                j.localScale = Vector3.one;
            }

            // Puts the spall joint back at its bind-time placement relative to spine2, since the
            // sleeve chain was moved away from it.
            if (s.spall && s.spine)
            {
                var m = s.spine.localToWorldMatrix * s.spallFromSpine;
                s.spall.SetPositionAndRotation(m.GetColumn(3), m.rotation);
                s.spall.localScale = Vector3.one;
            }

            return true;
        }

        /// <summary>
        /// Bakes count arm poses, each from a jittered shoulder toward a point scattered
        /// around aimPoint, each dying after about lifetime seconds.
        /// </summary>
        public void SpawnFlurry(Vector3 aimPoint, int count, float spreadRadius, float lifetime)
        {
            // Each copy poses the live joints, so the sides used keep the last flurry pose until
            // Drive or Release poses them again.
            if (!Ready || !enabled || giantActive) return;

            for (int i = 0; i < count; i++)
            {
                // Each copy picks a side at random with even odds.
                var s = Random.value < 0.5f ? left : right;
                var shoulder = Socket(s);

                var toTarget = aimPoint - shoulder;
                if (toTarget.sqrMagnitude < 1e-4f) continue;
                toTarget.Normalize();

                // Builds a frame around the shot; when aiming straight up or down the cross
                // product vanishes, and world right is used instead.
                var side = Vector3.Cross(Vector3.up, toTarget);
                if (side.sqrMagnitude < 1e-4f) side = Vector3.right;
                side.Normalize();
                // Perpendicular to both the shot and the side axis, so the three axes are
                // orthonormal.
                var up = Vector3.Cross(toTarget, side);

                // Start offset jitters around the shoulder: sideways, vertically, and a
                // little back along the shot.
                var a = shoulder
                    + side * Random.Range(-0.5f, 0.5f)
                    + up * Random.Range(-0.35f, 0.5f)
                    - toTarget * Random.Range(0f, 0.15f);

                // Three in ten land beyond the stated radius, so the cloud reads as a smear
                // around the burst rather than clamped to its edge.
                float r = spreadRadius * (Random.value < 0.3f ? 1.6f : 1f);

                // Hits spread wider across than up, with some depth along the shot.
                var c = Random.insideUnitCircle;
                // Depth scales with the base spreadRadius, not the widened r.
                float depth = Random.Range(-0.4f, 0.4f);
                var target = aimPoint
                    + side * (c.x * r * 1.3f)
                    + up * (c.y * r * 0.9f)
                    + toTarget * (depth * spreadRadius);

                // Fractions above 1 are clamped in PoseSide, so about one copy in ten (0.05 of the
                // 0.5 range) reaches fully.
                if (!PoseSide(s, a, target, Random.Range(0.55f, 1.05f))) continue;

                // Lifetimes vary from 0.6 to 1.4 times the given value; for example, 0.5 gives 0.3
                // to 0.7 seconds.
                Bake(s, lifetime * Random.Range(0.6f, 1.4f));
            }
        }

        /// <summary>Leaves one frozen copy of whatever arm is stretched right now.</summary>
        public void SpawnAfterimage(bool rightSide, float lifetime)
        {
            // Nothing is baked unless that side is currently shown stretched.
            if (!Ready) return;
            var s = rightSide ? right : left;
            if (s.shown) Bake(s, lifetime);
        }

        /// <summary>
        /// Bake freezes the sleeve's current skinned shape into a standalone mesh object that lives
        /// for the given time and then removes itself and its mesh.
        /// </summary>
        private void Bake(Side s, float lifetime)
        {
            // The stretch mesh is switched on for the bake if it is hidden.
            var node = s.stretchMesh.gameObject;
            bool wasActive = node.activeSelf;
            if (!wasActive) node.SetActive(true);
            // Each bake makes a new Mesh, which the Afterimage destroys along with itself.
            var mesh = new Mesh();
            s.stretchMesh.BakeMesh(mesh);
            if (!wasActive) node.SetActive(false);

            var go = new GameObject("LuffyArmAfterimage");
            // The copy is placed at the renderer's position and rotation, so the baked vertices
            // line up with the live sleeve.
            go.transform.SetPositionAndRotation(s.stretchMesh.transform.position, s.stretchMesh.transform.rotation);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = s.stretchMesh.sharedMaterials;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The copy is parented with its world pose kept, so from then on it moves with the
            // model.
            go.transform.SetParent(transform, true);
            go.AddComponent<Afterimage>().Init(mesh, lifetime);
        }

        /// <summary>
        /// Afterimage counts its age each frame and destroys itself at the end of its life;
        /// optionally it moves by a fixed velocity and shrinks.
        /// </summary>
        private sealed class Afterimage : MonoBehaviour
        {
            private Mesh mesh;
            private float life, age;
            // Gigantamax ghosts drift and shrink as they go; arm afterimages
            // keep zero drift and full scale.
            private Vector3 drift;
            private bool shrink;
            private Vector3 startScale;

            public void Init(Mesh m, float lifetime) => Init(m, lifetime, Vector3.zero, false);
            public void Init(Mesh m, float lifetime, Vector3 drift, bool shrink)
            {
                mesh = m;
                // Lifetimes below 0.02 seconds are raised to 0.02.
                life = Mathf.Max(0.02f, lifetime);
                this.drift = drift;
                this.shrink = shrink;
                // Init runs after parenting, so this captures the scale relative to the new
                // parent.
                startScale = transform.localScale;
            }

            private void Update()
            {
                age += Time.deltaTime;
                if (age >= life)
                {
                    UnityEngine.Object.Destroy(gameObject);
                    return;
                }
                if (drift != Vector3.zero) transform.position += drift * Time.deltaTime;
                // Shrinking lerps the scale from full size to GhostShrinkScale (0.75) times
                // startScale over the life, so at half life it is 0.875.
                if (shrink)
                    transform.localScale = Mathf.Lerp(1f, GhostShrinkScale, age / life) * startScale;
            }

            private void OnDestroy()
            {
                // Each copy owns its baked Mesh, so the mesh is freed when the copy goes.
                if (mesh) UnityEngine.Object.Destroy(mesh);
            }
        }

        /// <summary>True when the model has giant arms.</summary>
        public bool HasGiantArms => GiantArms().Length > 0;
        /// <summary>
        /// Turning the form on hides the stretched sleeves and the current variant's normal parts,
        /// then shows the giant meshes. Turning it off reverses this and cancels any punch in
        /// progress. Repeated calls with the same value do nothing.
        /// </summary>
        public void SetGiant(bool on)
        {
            if (on == giantActive) return;
            if (on)
            {
                // The normal arm set is hidden for the form's length, then the giant set comes up.
                if (Ready)
                {
                    // Un-stretching first returns the normal parts to their pre-stretch states, so
                    // the loop below records their true visibility.
                    Show(left, false);
                    Show(right, false);
                }
                giantHidden.Clear();
                if (Ready)
                {
                    foreach (var s in new[] { left, right })
                        foreach (var go in s.normalParts)
                        {
                            // Only parts that are active get hidden and recorded, so turning the
                            // form off never switches on a part that was already off.
                            if (!go || !go.activeSelf) continue;
                            go.SetActive(false);
                            giantHidden.Add(go);
                        }
                }
                foreach (var sm in GiantArms()) sm.gameObject.SetActive(true);
                giantActive = true;
                return;
            }
            // Moving the start times back makes DriveGiantPunch skip both sides until the next
            // GiantPunch.
            if (giantL != null) giantL.start = -10f;
            if (giantR != null) giantR.start = -10f;
            foreach (var sm in GiantArms()) if (sm) sm.gameObject.SetActive(false);
            // Only the parts this form hid are re-enabled.
            foreach (var go in giantHidden) if (go) go.SetActive(true);
            giantHidden.Clear();
            giantActive = false;
        }

        /// <summary>
        /// Ignored outside the giant form. The giant sides are built lazily on the first punch.
        /// Durations below 0.08 seconds are raised to 0.08.
        /// </summary>
        public void GiantPunch(bool rightSide, Vector3 target, float duration)
        {
            if (!giantActive) return;
            if (!giantSidesBuilt)
            {
                giantSidesBuilt = true;
                giantL = BuildGiantSide("l");
                giantR = BuildGiantSide("r");
            }
            var g = rightSide ? giantR : giantL;
            if (g == null) return;
            g.target = target;
            g.start = Time.time;
            g.duration = Mathf.Max(0.08f, duration);
        }

        /// <summary>
        /// Extension of a giant punch at the current time: it ramps up over the first 35%, holds
        /// until 50%, then falls back to zero at 100%. For example, t = 0.2 gives about 0.571 and t
        /// = 0.75 gives 0.5. It is zero outside the punch.
        /// </summary>
        private static float PunchFraction(GiantSide g)
        {
            if (g == null) return 0f;
            float t = (Time.time - g.start) / g.duration;
            if (t < 0f || t >= 1f) return 0f;
            if (t < 0.35f) return t / 0.35f;
            if (t < 0.5f) return 1f;
            return 1f - (t - 0.5f) / 0.5f;
        }

        /// <summary>
        /// Bakes one giant arm chosen at random into a copy offset from it, scaled by the given
        /// factor relative to the arm's world scale, which drifts and shrinks over its life.
        /// </summary>
        public void SpawnGiantGhost(Vector3 offset, Vector3 drift, float scale, float lifetime)
        {
            var arms = GiantArms();
            if (arms.Length == 0 || !giantActive) return;
            var sm = arms[Random.Range(0, arms.Length)];
            // An inactive giant arm yields no ghost.
            if (!sm || !sm.gameObject.activeInHierarchy) return;
            var mesh = new Mesh();
            sm.BakeMesh(mesh);
            var go = new GameObject("LuffyGiantAfterimage");
            var t = sm.transform;
            go.transform.SetPositionAndRotation(t.position + offset, t.rotation);
            go.transform.localScale = t.lossyScale * scale;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = sm.sharedMaterials;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.transform.SetParent(transform, true);
            go.AddComponent<Afterimage>().Init(mesh, lifetime, drift, true);
        }

        /// <summary>
        /// A baked giant arm in free flight toward a fixed target: it stops at the first
        /// obstacle or enemy in its way, or past its range, then holds and shrinks away.
        /// </summary>
        private sealed class FistShot : MonoBehaviour
        {
            /// <summary>
            /// FistShot tracks the fist tip separately from the transform, because the rays are
            /// cast from the tip while the transform sits at the baked mesh's origin.
            /// </summary>
            private Mesh mesh;
            private Vector3 tipPos, target;
            private Vector3 velocity;
            private float burstScale;
            private float age;
            private float maxTravel;            // distance to the target, plus a margin
            private float travelled;
            private CharacterBody owner;        // the shot passes through this body and its team
            private Vector3 startScale;

            private const float Hold = 0.12f;   // stopped with the mesh intact, before shrinking
            private const float Fade = 0.12f;   // back down to zero
            private const float MaxLife = 1.2f; // guard for a shot that never stops on its own

            /// <summary>
            /// Range is the straight distance to the target plus 6, so a target 20 units away
            /// allows 26 units of travel. The speed is fixed along the initial aim.
            /// </summary>
            public void Init(Mesh m, Vector3 tipStart, Vector3 target, float speed, float burstScale, CharacterBody owner)
            {
                mesh = m;
                tipPos = tipStart;
                this.target = target;
                this.burstScale = burstScale;
                this.owner = owner;
                var toTarget = target - tipStart;
                maxTravel = toTarget.magnitude + 6f;
                velocity = toTarget.normalized * speed;
                startScale = transform.localScale;
            }

            private float stopAge = -1f;        // age at the hit, or at maxTravel with nothing hit
            /// <summary>
            /// One static buffer is shared by all shots; each cast reads its results before the
            /// next cast, and at most 16 hits are recorded per ray.
            /// </summary>
            private static readonly RaycastHit[] hits = new RaycastHit[16];

            /// <summary>
            /// While moving, each frame casts ahead by one step and advances either the full step
            /// or up to the nearest blocker. Once stopped, the shot holds, shrinks and is
            /// destroyed.
            /// </summary>
            private void Update()
            {
                float dt = Time.deltaTime;
                age += dt;

                if (stopAge < 0f)
                {
                    // For example, speed 100 at a 0.016 second frame gives a step of 1.6 units.
                    float step = velocity.magnitude * dt;
                    var dir = velocity.normalized;
                    float hit;
                    // Cast reports true when something blocks within this step, with hit set to
                    // its distance.
                    bool immovable = Cast(tipPos, dir, step, out hit);
                    bool stopped = immovable;
                    // Reaching the range end counts as a stop, and the last advance is clipped to
                    // the remaining distance, but stopped stays false, so no burst is spawned.
                    if (!immovable && travelled + step >= maxTravel)
                    {
                        immovable = true;
                        hit = Mathf.Max(0f, maxTravel - travelled);
                    }

                    float advance = immovable ? hit : step;
                    transform.position += dir * advance;
                    tipPos += dir * advance;
                    travelled += advance;

                    // MaxLife stops a shot that has neither hit anything nor reached its range in
                    // time.
                    if (immovable || age > MaxLife)
                    {
                        stopAge = age;
                        // Only a real hit after some travel gets a burst.
                        if (burstScale > 0f && stopped && travelled > 2f)
                            LuffyImpactBurst.Spawn(tipPos, -dir, burstScale);
                    }
                }
                else
                {
                    // 0.12 seconds after stopping, the scale lerps from 1 to 0.05 over 0.12
                    // seconds, and the shot is destroyed 0.24 seconds after it stopped. At fade
                    // 0.18 the scale is 0.525.
                    float fade = age - stopAge;
                    if (fade > Hold)
                        transform.localScale = startScale * Mathf.Lerp(1f, 0.05f, (fade - Hold) / Fade);
                    if (fade > Hold + Fade)
                        UnityEngine.Object.Destroy(gameObject);
                }
            }

            /// <summary>
            /// Casts one ray that ignores triggers and keeps the nearest hit not belonging to the
            /// owner's body or team. Colliders without a HurtBox, such as terrain, always count.
            /// </summary>
            private bool Cast(Vector3 from, Vector3 dir, float dist, out float hitDist)
            {
                hitDist = dist;
                int n = Physics.RaycastNonAlloc(from, dir, hits, dist,
                    LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore);
                bool any = false;

                for (int i = 0; i < n; i++)
                {
                    var col = hits[i].collider;
                    if (!col) continue;
                    var hb = col.GetComponent<HurtBox>();
                    // The owner's own hurtboxes are skipped.
                    if (hb && hb.healthComponent && owner && hb.healthComponent.body == owner) continue;
                    // Hurtboxes of any body on the owner's team are skipped as well; this check
                    // needs both bodies to have a team component.
                    if (hb && hb.healthComponent && owner && hb.healthComponent.body &&
                        hb.healthComponent.body.teamComponent && owner.teamComponent &&
                        hb.healthComponent.body.teamComponent.teamIndex == owner.teamComponent.teamIndex) continue;
                    if (hits[i].distance < hitDist)
                    {
                        hitDist = hits[i].distance;
                        any = true;
                    }
                }
                return any;
            }

            private void OnDestroy()
            {
                if (mesh) UnityEngine.Object.Destroy(mesh);
            }

        }

        /// <summary>
        /// Bakes the posture of one giant arm and launches the copy as a FistShot from tipStart
        /// toward target. The copy is not parented, so it flies in world space independent of the
        /// model.
        /// </summary>
        public void SpawnGiantFistShot(Vector3 tipStart, Vector3 target, float speed, float scale, float burstScale, CharacterBody owner)
        {
            var arms = GiantArms();
            if (arms.Length == 0 || !giantActive) return;

            // With both arms mid-punch and clearly apart, take the arm that is less extended;
            // otherwise pick one at random.
            int pick = Random.Range(0, arms.Length);
            // When both giant arms exist and both punch states are known, the less extended arm is
            // preferred.
            if (arms.Length == 2 && giantL != null && giantR != null)
            {
                float fl = PunchFraction(giantL), fr = PunchFraction(giantR);
                // For example, with arms[0] on the left, fl = 0.2 and fr = 0.9, left is less
                // extended and index 0 is taken; a gap of 0.05 or less keeps the random pick.
                if (Mathf.Abs(fl - fr) > 0.05f)
                    pick = arms[0].name.Contains("_l_") == (fl < fr) ? 0 : 1;
            }

            var sm = arms[pick];
            if (!sm || !sm.gameObject.activeInHierarchy) return;

            // The renderer's name decides which bones serve as the hand and the shoulder.
            var side = sm.name.Contains("_l_") ? "l" : "r";
            var hand = FindDeepCached(side + "_arm_giga_sp_06");
            var shoulder = FindDeepCached(side + "_arm_giga_sp_01");
            if (!hand || !shoulder) return;

            var aim = target - tipStart;
            if (aim.sqrMagnitude < 1e-4f) return;
            aim.Normalize();

            // Rotate the baked arm so its shoulder-to-hand direction points along aim, with a
            // random roll about it, then place it so the hand lands at tipStart.
            var t = sm.transform;
            // The live arm's current shoulder-to-hand direction is rotated onto the aim.
            var fromDir = hand.position - shoulder.position;
            var fromTip = fromDir.sqrMagnitude > 1e-6f ? Quaternion.FromToRotation(fromDir.normalized, aim) : Quaternion.identity;
            // A random roll about the aim keeps repeated shots from looking identical.
            fromTip = Quaternion.AngleAxis(Random.Range(0f, 360f), aim) * fromTip;

            var mesh = new Mesh();
            sm.BakeMesh(mesh);

            var go = new GameObject("LuffyGiantFistShot");
            var worldRot = fromTip * t.rotation;
            var worldScale = t.lossyScale * scale;
            // The hand position in the renderer's local space, which the copy shares.
            var tipLocal = t.InverseTransformPoint(hand.position);
            go.transform.rotation = worldRot;
            go.transform.localScale = worldScale;
            // Rotating and scaling that local hand offset gives where the hand would land, and
            // subtracting it puts the copy's hand exactly on tipStart.
            go.transform.position = tipStart - worldRot * Vector3.Scale(worldScale, tipLocal);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = sm.sharedMaterials;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            go.AddComponent<FistShot>().Init(mesh, tipStart, target, speed, burstScale, owner);
        }

        /// <summary>
        /// Poses the six giant joints along the line from joint 0 toward the target, using the same
        /// reach curve as PunchFraction. Between 1 and 1.6 the reach is held at rest length; after
        /// that the joints are left to the animation.
        /// </summary>
        private void DriveGiantPunch(GiantSide g)
        {
            if (g == null || !g.mesh || !g.joints[0]) return;
            float t = (Time.time - g.start) / g.duration;
            if (t < 0f || t > 1.6f) return;
            // Reach out, hold at full reach, pull back.
            float b = t < 0.35f ? t / 0.35f
                : t < 0.5f ? 1f
                : t < 1f ? 1f - (t - 0.5f) / 0.5f : 0f;
            // This eases out, so 0.5 becomes 0.75 and 1 stays 1.
            b = 1f - (1f - b) * (1f - b);             // ease out

            // The line starts at joint 0's current world position, so the shoulder root stays
            // where the animation left it.
            var shoulder = g.joints[0].position;
            var d = g.target - shoulder;
            float dist = d.magnitude;
            if (dist < 1e-3f) return;
            var dir = d / dist;

            var meshTransform = g.mesh.transform;
            var meshRotation = meshTransform.rotation;
            var axis = meshRotation * g.bindDir;
            var delta = Quaternion.FromToRotation(axis, dir);

            float bone = g.bindLen * meshTransform.lossyScale.x;
            // The span blends between the rest length and the target distance, never falling below
            // rest length.
            float span = Mathf.Lerp(bone, Mathf.Max(bone, dist), b);
            for (int i = 0; i < 6; i++)
            {
                var j = g.joints[i];
                var before = j.rotation;
                // Joint i sits at i/5 of the span, so joint 5 is at its end.
                j.position = shoulder + dir * (span * i / 5f);
                var full = delta * meshRotation * g.bindRot[i];
                // The two joints nearest the shoulder follow the aim only partly.
                float w = i == 1 ? 0.6f : i == 0 ? 0.25f : 1f;
                // Rotations blend from the animated pose toward the aimed one, with weights 0.25
                // and 0.6 near the shoulder and full weight elsewhere.
                j.rotation = Quaternion.Slerp(before, full, w);
            }
        }

        /// <summary>
        /// Looks a name up in the cache and searches the hierarchy again when the entry is missing,
        /// was null, or points to a destroyed transform.
        /// </summary>
        private Transform FindDeepCached(string n)
        {
            if (!boneCache.TryGetValue(n, out var t) || !t)
            {
                t = FindDeep(transform, n);
                boneCache[n] = t;
            }
            return t;
        }
        private readonly Dictionary<string, Transform> boneCache = new Dictionary<string, Transform>();

        /// <summary>
        /// Keeps a side shown if it was driven this frame or the last. Within the grace time it
        /// re-poses the side toward its last target at rest length (fraction 0). Otherwise, or if
        /// that pose fails, it hides the side.
        /// </summary>
        private void Release(Side s)
        {
            if (s == null || !s.shown) return;
            // Driven this frame or within the grace period: keep holding.
            if (Time.frameCount - s.lastDriveFrame <= 1) return;
            if (Time.time - s.lastDriveTime < Grace && PoseSide(s, Socket(s), s.lastTarget, 0f)) return;
            Show(s, false);
        }

        /// <summary>
        /// Hides the stretched sleeves of every variant and restores their normal parts.
        /// </summary>
        private void RestoreAll()
        {
            for (int i = 0; i < lefts.Count; i++)
            {
                Show(lefts[i], false);
                Show(rights[i], false);
            }
        }
        /// <summary>
        /// The giant form is turned off before restoring, so parts it hid come back before the
        /// sleeves are un-stretched.
        /// </summary>
        private void OnDisable() { if (giantActive) SetGiant(false); RestoreAll(); }

        /// <summary>
        /// Does nothing when the side is already in the requested state. Stretching records each
        /// normal part's visibility and hides it; un-stretching puts back exactly the recorded
        /// states.
        /// </summary>
        private void Show(Side s, bool stretched)
        {
            if (s.shown == stretched) return;
            s.shown = stretched;
            for (int i = 0; i < s.normalParts.Length; i++)
            {
                var go = s.normalParts[i];
                if (!go) continue;
                if (stretched)
                {
                    s.normalWasActive[i] = go.activeSelf;
                    go.SetActive(false);
                }
                else
                {
                    go.SetActive(s.normalWasActive[i]);
                }
            }
            if (s.stretchMesh) s.stretchMesh.gameObject.SetActive(stretched);
        }

        // Resolved lazily on first use.
        private SkinnedMeshRenderer[] giantArms;

        /// <summary>
        /// Looked up once and cached, even when empty. Only names that exist and carry a
        /// SkinnedMeshRenderer are listed, left first, then right.
        /// </summary>
        private SkinnedMeshRenderer[] GiantArms()
        {
            if (giantArms == null)
            {
                var list = new List<SkinnedMeshRenderer>();
                foreach (string n in new[] { "giant_l_arm", "giant_r_arm" })
                {
                    var t = FindDeep(transform, n);
                    var sm = t ? t.GetComponent<SkinnedMeshRenderer>() : null;
                    if (sm)
                    {
                        // Bounds are recomputed every frame, so a giant arm posed far from its
                        // rest shape is not culled by stale bounds.
                        sm.updateWhenOffscreen = true;
                        list.Add(sm);
                    }
                }
                giantArms = list.ToArray();
            }
            return giantArms;
        }
    }
}
