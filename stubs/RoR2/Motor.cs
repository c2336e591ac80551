// Stand-in for the game's CharacterMotor: walking, gravity, forces, collisions with the world's boxes, ground and fall damage.
using System;
using System.Linq;
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour
    {
        public struct MovementHitInfo
        {
            public Vector3 velocity;
            public Vector3 hitNormal;
            public Collider hitCollider;
        }
        public delegate void MovementHitDelegate(ref MovementHitInfo movementHitInfo);

        public const float Gravity = -30f;

        public float mass = 100f;
        public bool isFlying;
        public Vector3 velocity;
        public Vector3 moveDirection;
        public bool disableAirControlUntilCollision;
        public KinematicCharacterMotor Motor = new KinematicCharacterMotor();
        public event MovementHitDelegate onMovementHit;

        public bool isGrounded { get; private set; }
        private float fallSpeed;

        private CharacterBody body => GetComponent<CharacterBody>();

        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            Vector3 dv = force / mass;
            if (dv.y > 0f && isGrounded) Motor.ForceUnground(0.1f);
            velocity += dv;
            if (disableAirControlUntilCollision) this.disableAirControlUntilCollision = true;
        }

        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            var b = body;
            bool alive = !b || !b.healthComponent || b.healthComponent.alive;
            if (Motor.mustUngroundTime > 0f)
            {
                Motor.mustUngroundTime -= dt;
                isGrounded = false;
            }

            // Walking: on the ground the horizontal velocity follows moveDirection; in the air it is steered.
            float speed = b ? b.moveSpeed : 7f;
            float accel = (b ? b.baseAcceleration : 80f) * (isGrounded ? 1f : 0.25f);
            if (alive && (!disableAirControlUntilCollision || isGrounded))
            {
                Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
                Vector3 want = moveDirection * speed;
                want.y = 0f;
                flat = Vector3.MoveTowards(flat, want, accel * dt);
                velocity = new Vector3(flat.x, velocity.y, flat.z);
            }
            if (!isGrounded && !isFlying) velocity.y += Gravity * dt;

            fallSpeed = velocity.y;
            transform.position += velocity * dt;
            Collide();
        }

        // Pushes the body out of every world box it overlaps and finds the ground beneath it.
        private void Collide()
        {
            var capsule = GetComponent<CapsuleCollider>();
            float radius = capsule ? capsule.radius : 0.5f, halfHeight = capsule ? capsule.height * 0.5f : 0.9f;
            Vector3 c = transform.position + (capsule ? capsule.center : Vector3.zero);
            bool grounded = false;
            foreach (var col in Physics.LiveColliders())
            {
                // Only BoxColliders on the world layer are collided with here, and only as
                // axis-aligned boxes; the game's motor uses the kinematic character controller,
                // which collides with any collider on its collidable layers.
                if (!(col is BoxCollider box) || col.gameObject.layer != LayerIndex.world.intVal) continue;
                box.Bounds(out Vector3 min, out Vector3 max);
                Vector3 bmin = c - new Vector3(radius, halfHeight, radius), bmax = c + new Vector3(radius, halfHeight, radius);
                // Standing on it: feet at its top within a small margin.
                bool above = bmin.x < max.x && bmax.x > min.x && bmin.z < max.z && bmax.z > min.z;
                if (above && bmin.y >= max.y - 0.02f && bmin.y <= max.y + 0.05f && velocity.y <= 0.01f && Motor.mustUngroundTime <= 0f)
                {
                    transform.position += Vector3.up * (max.y - bmin.y);
                    grounded = true;
                    continue;
                }
                if (bmax.x <= min.x || bmin.x >= max.x || bmax.y <= min.y || bmin.y >= max.y || bmax.z <= min.z || bmin.z >= max.z) continue;
                // The axis of least penetration is the one the body is pushed out along.
                float[] push = { max.x - bmin.x, bmax.x - min.x, max.y - bmin.y, bmax.y - min.y, max.z - bmin.z, bmax.z - min.z };
                int axis = Array.IndexOf(push, push.Min());
                Vector3 normal = axis == 0 ? Vector3.right : axis == 1 ? Vector3.left : axis == 2 ? Vector3.up : axis == 3 ? Vector3.down : axis == 4 ? Vector3.forward : Vector3.back;
                transform.position += normal * push[axis];
                c += normal * push[axis];
                var info = new MovementHitInfo { velocity = velocity, hitNormal = normal, hitCollider = col };
                onMovementHit?.Invoke(ref info);
                float into = Vector3.Dot(velocity, normal);
                if (into < 0f) velocity -= normal * into;
                disableAirControlUntilCollision = false;
                if (normal.y > 0.7f) grounded = true;
            }
            if (grounded && !isGrounded) Land();
            isGrounded = grounded;
            if (isGrounded && velocity.y < 0f) velocity.y = 0f;
        }

        // A hard landing hurts unless the body ignores fall damage.
        private void Land()
        {
            disableAirControlUntilCollision = false;
            var b = body;
            if (!b || !b.healthComponent) return;
            float excess = Math.Abs(Math.Min(0f, fallSpeed)) - (b.jumpPower + 20f);
            if (excess <= 0f) return;
            if ((b.bodyFlags & CharacterBody.BodyFlags.IgnoreFallDamage) != 0)
            {
                Debug.Show("Land", b.name + " lands at " + (-fallSpeed).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " m/s, no fall damage");
                return;
            }
            b.healthComponent.TakeDamage(new DamageInfo
            {
                damage = excess / 60f * b.healthComponent.fullHealth,
                position = b.footPosition,
                damageType = new DamageTypeCombo { damageType = DamageType.FallDamage, damageSource = DamageSource.NoneSpecified },
            });
        }
    }
}
