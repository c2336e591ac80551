/*
 * Loads borrowed vanilla prefabs and materials through Addressables when Init runs, blocking on
 * each load. Every asset is tried first by GUID and then by path; if both fail, an error is logged
 * and the field stays null. Init also makes tinted copies of two vanilla materials for the arm and
 * the Gear 2 overlay. It reads the Loader hook's grapple tuning into static fields, which keep
 * their built-in fallback values if that read fails. The colour fields are readonly and usable at
 * any time, but the GameObject and Material fields are null until Init has run.
 */
using RoR2;
using System;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace LuffyMod.Modules
{
    // Borrowed vanilla pieces. A failed import is logged and left null.
    internal static class LuffyAssets
    {
        /// <summary>
        /// Null until Init and still null after a failed load, so users must test these before use.
        /// </summary>
        internal static GameObject loaderBody;
        internal static GameObject loaderDisplay;
        internal static GameObject loaderMaster;
        internal static GameObject standardCrosshair;
        internal static GameObject survivorPod;
        internal static GameObject punchImpactEffect;
        internal static GameObject rocketImpactEffect;
        internal static GameObject steamBurstEffect;

        // Loader hook-tether tuning, read back from the grapple prefabs below so
        // the rocket reel uses vanilla Loader constants. The fallbacks only apply
        // if the prefab read fails.
        internal static float grappleAcceleration = 50f;
        internal static float grappleLookAcceleration = 30f;
        internal static float grappleLookRampUpDuration = 0.5f;
        internal static AnimationCurve grappleLookRampUpCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        internal static float grappleInitialLookImpulse = 5f;
        internal static float grappleInitialMoveImpulse = 5f;
        internal static float grappleMoveAcceleration = 15f;
        internal static float grappleEscapeForceMultiplier = 2f;
        internal static float grappleNearBreakDistance = 4f;
        internal static float grappleHookSpeed = 120f;
        /// <summary>
        /// Set only when the grapple controller component was found; grappleHookSpeed can still be
        /// read from the prefab while this stays false.
        /// </summary>
        internal static bool grappleTuningFromLoader = false;

        /// <summary>
        /// Used both for the drawn icons and for the stretch arm's line colour.
        /// </summary>
        internal static readonly Color skinColor = new Color(0.96f, 0.76f, 0.6f, 1f);
        internal static readonly Color gear2SkinColor = new Color(1f, 0.42f, 0.5f, 1f);
        internal static readonly Color gear2Tint = new Color(1f, 0.18f, 0.35f, 1f);
        internal static Material armMaterial;
        internal static Material gear2OverlayMaterial;
        internal static Material steamMaterial;

        internal static void Init()
        {
            // Each call passes a GUID and a path; Load tries them in that order.
            loaderBody = Load<GameObject>("d81216609fe333e40b24376845322cbc", "RoR2/Base/Loader/LoaderBody.prefab");
            loaderDisplay = Load<GameObject>("3abf16ea20021bc42814098f6f794021", "RoR2/Base/Loader/LoaderDisplay.prefab");
            loaderMaster = Load<GameObject>("be06302b7f39d6a40909f73efda8c7d1", "RoR2/Base/Loader/LoaderMonsterMaster.prefab");
            standardCrosshair = Load<GameObject>("47727af8137ed1249bea2a23b245cc69", "RoR2/Base/UI/StandardCrosshair.prefab");
            survivorPod = Load<GameObject>("659066785bfffe94fbbd9183a5b12618", "RoR2/Base/SurvivorPod/SurvivorPod.prefab");
            // Vanilla impact/burst VFX.
            punchImpactEffect = Load<GameObject>("fd7357124a27a1e43ba8841748ae380b", "RoR2/Base/Loader/OmniImpactVFXLoader.prefab");
            rocketImpactEffect = Load<GameObject>("3b894feb7272b134e9191886f744811d", "RoR2/Base/Common/VFX/OmniImpactVFXLarge.prefab");
            // Gear 2 venting: steam smoke ring.
            steamBurstEffect = Load<GameObject>("ccb69a2e82041a34ab4fe92f20a855d0", "RoR2/Base/Common/VFX/MuzzleflashSmokeRing.prefab");
            ReadLoaderGrappleTuning();
            Material fullCrit = Load<Material>("219ea0bcb3efc9c4ba17610e28fbd959", "RoR2/Base/CritOnUse/matFullCrit.mat");
            // Without the source material the overlay copy is never made and gear2OverlayMaterial
            // stays null.
            if (fullCrit)
            {
                // Tinting a copy leaves the shared vanilla material untouched.
                gear2OverlayMaterial = new Material(fullCrit);
                gear2OverlayMaterial.name = "matLuffyGear2Overlay";
                // Both colour property names are tried because the shader may expose either one;
                // an absent one is skipped.
                SetColorIfPresent(gear2OverlayMaterial, "_TintColor", gear2Tint);
                SetColorIfPresent(gear2OverlayMaterial, "_Color", gear2Tint);
            }
            steamMaterial = Load<Material>("7510bb776397add4bb68c457fb993c18", "RoR2/DLC3/SolusWingForm1/matParticleSteam.mat");
            // If the first steam material fails, its error is still logged before this second
            // material is tried.
            if (!steamMaterial) steamMaterial = Load<Material>("5914aee2300a3a74c8612e35d4b86bc3", "RoR2/Base/Common/VFX/matSpookySteam.mat");
            Material hookRope = Load<Material>("907d58d278c58b843be0c7e09bb2bd8a", "RoR2/Base/Loader/matLoaderHookRope.mat");
            if (hookRope)
            {
                armMaterial = new Material(hookRope);
                armMaterial.name = "matLuffyArm";
                SetColorIfPresent(armMaterial, "_TintColor", skinColor);
                SetColorIfPresent(armMaterial, "_Color", skinColor);
            }
        }

        // Pulls the retract/zip-up tuning (acceleration, lookAcceleration,
        // lookAccelerationRampUp*, initialLookImpulse, initiallMoveImpulse,
        // moveAcceleration, escapeForceMultiplier, nearBreakDistance) plus the
        // hook's launch speed straight off the Loader's LoaderHook prefab, so the
        // rocket dash uses the same physics as the Loader's own grapple.
        private static void ReadLoaderGrappleTuning()
        {
            // If a read throws partway, fields copied so far keep the Loader values, the rest keep
            // their fallbacks, and the flag stays false.
            try
            {
                GameObject hook = Load<GameObject>("c0971df6294649e4d950080ebc24d614", "RoR2/Base/Loader/LoaderHook.prefab");
                var grapple = hook ? hook.GetComponent<RoR2.Projectile.ProjectileGrappleController>() : null;
                if (grapple)
                {
                    grappleAcceleration = grapple.acceleration;
                    grappleLookAcceleration = grapple.lookAcceleration;
                    // Keeps the ramp-up at no less than 0.01 s even if the prefab holds zero or a
                    // negative value.
                    grappleLookRampUpDuration = Mathf.Max(0.01f, grapple.lookAccelerationRampUpDuration);
                    if (grapple.lookAccelerationRampUpCurve != null) grappleLookRampUpCurve = grapple.lookAccelerationRampUpCurve;
                    grappleInitialLookImpulse = grapple.initialLookImpulse;
                    grappleInitialMoveImpulse = grapple.initiallMoveImpulse;
                    grappleMoveAcceleration = grapple.moveAcceleration;
                    grappleEscapeForceMultiplier = grapple.escapeForceMultiplier;
                    grappleNearBreakDistance = grapple.nearBreakDistance;
                    grappleTuningFromLoader = true;
                }
                var simple = hook ? hook.GetComponent<RoR2.Projectile.ProjectileSimple>() : null;
                // Only a speed above 1 m/s replaces the 120 fallback, so a zero speed on the
                // prefab is ignored.
                if (simple && simple.desiredForwardSpeed > 1f) grappleHookSpeed = simple.desiredForwardSpeed;
            }
            catch (Exception e)
            {
                Log.Warning("LuffyMod: could not read Loader grapple tuning, using fallbacks: " + e.Message);
            }
            // InvariantCulture makes decimals print with a period whatever the system locale is.
            Log.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Rocket grapple tuning ({0}): accel={1} lookAccel={2} rampUp={3}s lookImpulse={4} moveImpulse={5} moveAccel={6} escapeMult={7} nearBreak={8}m armSpeed={9}m/s",
                grappleTuningFromLoader ? "from Loader" : "fallback",
                grappleAcceleration, grappleLookAcceleration, grappleLookRampUpDuration, grappleInitialLookImpulse,
                grappleInitialMoveImpulse, grappleMoveAcceleration, grappleEscapeForceMultiplier, grappleNearBreakDistance, grappleHookSpeed));
        }

        private static void SetColorIfPresent(Material m, string prop, Color c)
        {
            try
            {
                // HasProperty avoids calling SetColor for a property the shader lacks.
                if (m && m.HasProperty(prop)) m.SetColor(prop, c);
            }
            catch (Exception e)
            {
                Log.Warning("LuffyMod: could not set " + prop + " on " + (m ? m.name : "?") + ": " + e.Message);
            }
        }

        /// <summary>
        /// Returns null only when both the GUID and the path fail, and it logs an error in that
        /// case.
        /// </summary>
        internal static T Load<T>(string guid, string path) where T : UnityEngine.Object
        {
            T asset = TryLoad<T>(guid);
            if (!asset) asset = TryLoad<T>(path);
            if (!asset) Log.Error("LuffyMod: could not load vanilla asset " + path + " (" + guid + ")");
            return asset;
        }

        private static T TryLoad<T>(string key) where T : UnityEngine.Object
        {
            try
            {
                // WaitForCompletion blocks until the load ends; a thrown exception becomes null so
                // that the other key is tried.
                AsyncOperationHandle<T> handle = Addressables.LoadAssetAsync<T>(key);
                return handle.WaitForCompletion();
            }
            catch (Exception e)
            {
                Log.Debug("Addressable key failed: " + key + " : " + e.Message);
                return null;
            }
        }
    }
}
