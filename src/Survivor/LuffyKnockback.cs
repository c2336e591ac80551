/*
 * Pushes targets away when Luffy lands a primary-skill hit, driven by the server-side damage-dealt
 * event. Each report must pass a chain of filters before a mass-scaled force is applied: both
 * bodies valid, the attacker is LuffyBody, the damage comes from the primary slot, the victim is
 * neither boss nor champion, and the victim is still alive. Exceptions are caught and logged as
 * warnings, so a failure here does not propagate out of the event handler.
 */
using R2API;
using RoR2;
using RoR2.Projectile;
using System;
using UnityEngine;

namespace LuffyMod.Survivor
{
    /// <summary>
    /// Luffy's primary hits push non-boss targets away from him, with a small
    /// upward pop for grounded targets.
    /// </summary>
    internal static class LuffyKnockback
    {
        internal static void Init()
        {
            RoR2.GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        }

        /// <summary>
        /// Cached after the first successful lookup. While it stays BodyIndex.None the lookup is
        /// repeated on every event, which also covers LuffyBody not being in the catalog yet.
        /// </summary>
        private static BodyIndex luffyIndex = BodyIndex.None;

        private static void OnServerDamageDealt(DamageReport report)
        {
            try
            {
                if (report == null || report.damageInfo == null
                    || !report.attackerBody || !report.victimBody)
                {
                    return;
                }
                if (luffyIndex == BodyIndex.None)
                {
                    luffyIndex = BodyCatalog.FindBodyIndex("LuffyBody");
                }
                if (report.attackerBodyIndex != luffyIndex)
                {
                    return;
                }
                if (report.damageInfo.damageType.damageSource != DamageSource.Primary)
                {
                    return;
                }
                if (report.victimIsBoss || report.victimIsChampion)
                {
                    // Bosses and champions take the hits but are not sent flying.
                    return;
                }
                CharacterBody victim = report.victimBody;
                if (!victim.healthComponent || !victim.healthComponent.alive)
                {
                    return;
                }

                // Flattened to the horizontal plane, so the vertical part of the push comes only
                // from pistolKnockbackUp.
                Vector3 dir = victim.corePosition - report.attackerBody.corePosition;
                dir.y = 0f;
                // When the bodies nearly overlap (under 0.01 m apart) the vector would normalise
                // to zero, so the attacker's aim, or world forward, is used instead. y is cleared
                // again afterwards because the aim can point up or down.
                if (dir.sqrMagnitude < 0.0001f)
                {
                    dir = report.attackerBody.inputBank ? report.attackerBody.inputBank.aimDirection : Vector3.forward;
                }
                dir.y = 0f;
                dir.Normalize();

                // Scaled by mass so heavy targets are still moved.
                float mass = victim.characterMotor ? victim.characterMotor.mass : (victim.rigidbody ? victim.rigidbody.mass : 100f);
                // Horizontal push plus a small upward pop for grounded targets.
                Vector3 force = dir * LuffyStaticValues.pistolKnockback + (victim.isFlying ? Vector3.zero : Vector3.up * LuffyStaticValues.pistolKnockbackUp);
                // Multiplying by mass makes the resulting velocity change similar for light and
                // heavy targets. A body with neither motor nor rigidbody is treated as mass 100,
                // so it receives 100 times the base force vector.
                victim.healthComponent.TakeDamageForce(force * mass, true, false);
            }
            catch (Exception e)
            {
                Log.Warning("LuffyMod: Pistol knockback failed: " + e.Message);
            }
        }
    }
}
