/*
 * Gives physics to a fixed set of named bones in a character model, so the engine's
 * RagdollController can take over from animation. Setup finds each bone in the parts table by a
 * depth-first name search. It gives each one a kinematic Rigidbody and a sphere or capsule
 * collider sized from the table's world radius. A second pass then joins each bone to its listed
 * parent with a CharacterJoint. A physics material borrowed from a built-in body's ragdoll is
 * applied when found, and the returned controller holds the bones in table order and lists two rig
 * components to switch off when it fires.
 */
using LuffyMod.Modules;
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace LuffyMod.Survivor.Components
{
    // Turns the clone's skinned bones into a ragdoll: rigidbodies +
    // sphere/capsule colliders + CharacterJoints reusing the animation hierarchy,
    // driven by the same RagdollController the engine uses for its own bodies.
    internal static class LuffyRagdoll
    {
        /// <summary>
        /// One table row: bone to simulate, child whose position sets capsule length and axis,
        /// parent bone to join to, world radius, mass, and sphere instead of capsule.
        /// </summary>
        private class Part
        {
            public string bone, child, parent;
            public float radius, mass;
            public bool sphere;
            public Part(string bone, string child, string parent, float radius, float mass, bool sphere = false)
            {
                this.bone = bone; this.child = child; this.parent = parent;
                this.radius = radius; this.mass = mass; this.sphere = sphere;
            }
        }
        /// <summary>
        /// Each parent must be the bone of another row, since joints look it up in the bodies
        /// dictionary; hip_joint has no parent and gets no joint.
        /// </summary>
        private static readonly Part[] parts = new[]
        {
            new Part("hip_joint", "spine1_joint", null, 0.14f, 10f),
            new Part("spine2_joint", "neck_joint", "hip_joint", 0.15f, 8f),
            new Part("Head_Face", null, "spine2_joint", 0.13f, 4f, true),
            new Part("l_shoulder_joint", "l_elbow_joint", "spine2_joint", 0.055f, 2f),
            new Part("l_elbow_joint", "l_hand_joint", "l_shoulder_joint", 0.05f, 1.5f),
            new Part("r_shoulder_joint", "r_elbow_joint", "spine2_joint", 0.055f, 2f),
            new Part("r_elbow_joint", "r_hand_joint", "r_shoulder_joint", 0.05f, 1.5f),
            new Part("l_leg1_ik_joint", "l_leg2_ik_joint", "hip_joint", 0.075f, 4f),
            new Part("l_leg2_ik_joint", "l_leg3_ik_joint", "l_leg1_ik_joint", 0.06f, 3f),
            new Part("r_leg1_ik_joint", "r_leg2_ik_joint", "hip_joint", 0.075f, 4f),
            new Part("r_leg2_ik_joint", "r_leg3_ik_joint", "r_leg1_ik_joint", 0.06f, 3f),
        };
        /// <summary>
        /// Cached once found; while it is still unset, every Setup call tries the lookup again.
        /// </summary>
        private static PhysicMaterial ragdollMaterial;

        /// <summary>
        /// Pre-order depth-first search that includes t itself; with duplicate names, the first hit
        /// in that order wins.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                var r = FindDeep(t.GetChild(i), name);
                if (r) return r;
            }
            return null;
        }

        // Returns the RagdollController (new if set up, existing if already there,
        // null on failure). Caller decides whether to fire it off.
        internal static RagdollController Setup(GameObject model)
        {
            // An existing controller is returned as is, so repeat calls don't stack a second set
            // of colliders and joints.
            if (model.GetComponent<RagdollController>()) return model.GetComponent<RagdollController>();
            if (!ragdollMaterial)
            {
                try
                {
                    // Any exception here is swallowed, and the ragdoll is then built without the
                    // borrowed physics material.
                    var c = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody")
                        .GetComponentInChildren<RagdollController>();
                    var col = c && c.bones.Length > 1 && c.bones[1] ? c.bones[1].GetComponent<Collider>() : null;
                    if (col) ragdollMaterial = col.sharedMaterial;
                }
                catch { }
            }

            var bodies = new Dictionary<string, Rigidbody>();
            var boneList = new List<Transform>();
            foreach (var p in parts)
            {
                var t = FindDeep(model.transform, p.bone);
                // A single missing bone aborts with null, because the joint pass expects a body
                // for every row.
                if (!t)
                {
                    Log.Warning($"LuffyMod: ragdoll bone missing: {p.bone}");
                    return null;
                }
                t.gameObject.layer = LayerIndex.ragdoll.intVal;
                var rb = t.gameObject.AddComponent<Rigidbody>();
                rb.mass = p.mass;
                // Kinematic so the animator keeps driving the bone until the controller switches
                // it to physics.
                rb.isKinematic = true;
                rb.useGravity = true;
                rb.interpolation = RigidbodyInterpolation.None;
                rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
                bodies[p.bone] = rb;

                Collider col;
                if (p.sphere)
                {
                    var sph = t.gameObject.AddComponent<SphereCollider>();
                    // Collider sizes are in the bone's local units, so the world radius is divided
                    // by scale: at lossyScale.x 0.01, 0.13 becomes 13. Only x is read, so scale is
                    // taken as uniform.
                    sph.radius = p.radius / Mathf.Max(0.0001f, t.lossyScale.x);
                    // The center is shifted 0.9 radius along the model's world up, then converted
                    // to local, so the sphere sits mostly above the head bone.
                    sph.center = t.InverseTransformPoint(t.position + model.transform.up * p.radius * 0.9f);
                    col = sph;
                }
                else
                {
                    var childTr = p.child != null ? FindDeep(model.transform, p.child) : null;
                    // The child's local position gives the bone's length and axis; with no child
                    // found, a 0.2 local-unit segment along y is used.
                    Vector3 dir = childTr ? t.InverseTransformPoint(childTr.position) : new Vector3(0, 0.2f, 0);
                    var cap = t.gameObject.AddComponent<CapsuleCollider>();
                    var adir = new Vector3(Mathf.Abs(dir.x), Mathf.Abs(dir.y), Mathf.Abs(dir.z));
                    // The axis is whichever component of dir is largest in magnitude, with ties
                    // going to x, then y: dir (0.02, -0.3, 0.05) picks 1 (y).
                    cap.direction = adir.x >= adir.y && adir.x >= adir.z ? 0 : (adir.y >= adir.z ? 1 : 2);
                    float sc = Mathf.Max(0.0001f, t.lossyScale.x);
                    cap.radius = p.radius / sc;
                    // Length to the child plus one radius, never less than a full sphere: |dir|
                    // 0.3 and radius 0.05 give 0.35. The half-dir center makes it span bone to
                    // child.
                    cap.height = Mathf.Max(dir.magnitude + p.radius / sc, 2f * cap.radius);
                    cap.center = dir * 0.5f;
                    col = cap;
                }
                if (ragdollMaterial) col.sharedMaterial = ragdollMaterial;
                boneList.Add(t);
            }

            // A separate pass, so every Rigidbody exists before any joint connects to it.
            foreach (var p in parts)
            {
                if (p.parent == null) continue;
                var j = bodies[p.bone].gameObject.AddComponent<CharacterJoint>();
                j.connectedBody = bodies[p.parent];
                j.enableProjection = true;
                j.lowTwistLimit = new SoftJointLimit { limit = -30f };
                j.highTwistLimit = new SoftJointLimit { limit = 30f };
                // Elbows and the lower leg rows (leg2) swing up to 80°, other joints 50°; all
                // twist within ±30°.
                j.swing1Limit = new SoftJointLimit { limit = p.bone.Contains("elbow") || p.bone.Contains("leg2") ? 80f : 50f };
                j.swing2Limit = new SoftJointLimit { limit = 35f };
            }

            var rc = model.AddComponent<RagdollController>();
            rc.bones = boneList.ToArray();
            var disable = new List<MonoBehaviour>();
            // Only components on the model's root object are checked, not its children.
            foreach (var m in model.GetComponents<MonoBehaviour>())
                if (m is LuffyAimTwist || m is LuffyArmRig) disable.Add(m);
            rc.componentsToDisableOnRagdoll = disable.ToArray();
            rc.animator = model.GetComponent<Animator>();
            return rc;
        }
    }
}
