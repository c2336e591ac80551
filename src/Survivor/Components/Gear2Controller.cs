/*
 * Shows Gear 2 visuals and sound on a character body while that body holds the gear-2 buff and is
 * alive. Update polls this each frame and calls Activate or Deactivate only when the result
 * differs from the active flag. That flag keeps the tint overlay, the steam object and the looping
 * sound created once per activation and torn down together. OnDisable and OnDestroy tear down
 * without the expire sound. CreateActivationSteam is a public builder for a separate steam cone
 * that this class does not call itself.
 */
using LuffyMod.Modules;
using RoR2;
using UnityEngine;

namespace LuffyMod.Survivor.Components
{
    public class Gear2Controller : MonoBehaviour
    {
        /// <summary>
        /// Fetched in Awake. Without a CharacterBody, ShouldBeActive stays false, so nothing ever
        /// activates.
        /// </summary>
        private CharacterBody body;
        /// <summary>
        /// Found lazily by ResolveModel and then kept. If it is never found, the overlay is skipped
        /// and the steam parents to this object instead.
        /// </summary>
        private CharacterModel characterModel;
        /// <summary>
        /// Lives until Deactivate destroys it, because its duration is float.MaxValue.
        /// </summary>
        private TemporaryOverlayInstance overlay;
        private GameObject steam;
        /// <summary>
        /// 0 means no tracked loop playback, and Deactivate skips the stop call in that case.
        /// </summary>
        private uint loopSoundId;
        private bool active;

        public bool IsActive => active;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }
        /// <summary>
        /// Every condition must hold. A destroyed or missing body, buff definition or health
        /// component converts to false, which switches the effects off.
        /// </summary>
        private bool ShouldBeActive()
        {
            return body && LuffyBuffs.gear2Buff && body.HasBuff(LuffyBuffs.gear2Buff)
                && body.healthComponent && body.healthComponent.alive;
        }

        private void Update()
        {
            bool shouldBeActive = ShouldBeActive();
            // Acts on changes only. Calling Activate every frame would stack new overlays, steam
            // objects and loop sounds.
            if (shouldBeActive && !active)
            {
                Activate();
            }
            else if (!shouldBeActive && active)
            {
                Deactivate(true);
            }
        }

        private void ResolveModel()
        {
            // A destroyed model converts to false, so it is looked up again rather than reused.
            if (characterModel)
            {
                return;
            }
            ModelLocator modelLocator = body ? body.modelLocator : null;
            if (modelLocator && modelLocator.modelTransform)
            {
                characterModel = modelLocator.modelTransform.GetComponent<CharacterModel>();
            }
        }

        private void Activate()
        {
            // Set before anything is built. If the overlay material or steam material is missing,
            // Update still sees the state as active and does not retry every frame.
            active = true;
            ResolveModel();

            if (characterModel && LuffyAssets.gear2OverlayMaterial)
            {
                // The overlay duration is float.MaxValue, so it ends only through Deactivate.
                overlay = TemporaryOverlayManager.AddOverlay(characterModel.gameObject);
                overlay.duration = float.MaxValue;
                overlay.animateShaderAlpha = false;
                overlay.destroyComponentOnEnd = true;
                overlay.originalMaterial = LuffyAssets.gear2OverlayMaterial;
                overlay.AddToCharacterModel(characterModel);
            }

            // Falls back to this object's transform, so steam still appears when no CharacterModel
            // was found.
            Transform parent = characterModel ? characterModel.transform : transform;
            // May be null when the steam material is missing. Deactivate's check then skips the
            // destroy.
            steam = CreateSteam(parent);

            // The returned playing id lets Deactivate stop exactly this playback.
            loopSoundId = Util.PlaySound("Play_loader_R_active_loop", gameObject);
        }

        private void Deactivate(bool playExpireSound)
        {
            active = false;
            // Each resource is checked on its own, so a partial activation still cleans up what
            // exists.
            if (overlay != null)
            {
                overlay.Destroy();
                overlay = null;
            }
            if (steam)
            {
                Destroy(steam);
                steam = null;
            }
            if (loopSoundId != 0U)
            {
                AkSoundEngine.StopPlayingID(loopSoundId);
                loopSoundId = 0U;
            }
            // The stop event is posted even when no id was stored, as a second way to end the
            // loop.
            Util.PlaySound("Stop_loader_R_active_loop", gameObject);
            // Only Update passes true, on losing the buff or dying. Disable and destroy pass
            // false.
            if (playExpireSound)
            {
                Util.PlaySound("Play_loader_R_expire", gameObject);
            }
        }

        private void OnDisable()
        {
            // Skips teardown on components that never activated. After re-enabling, Update
            // reactivates if the buff is still held.
            if (active)
            {
                Deactivate(false);
            }
        }

        private void OnDestroy()
        {
            if (active)
            {
                Deactivate(false);
            }
        }

        /// <summary>
        /// A burst of steam for the moment Gear 2 switches on, shot upward from a cone under the given parent.
        /// </summary>
        public static ParticleSystem CreateActivationSteam(Transform parent)
        {
            // Returns null without the steam material, so callers must handle null.
            if (!LuffyAssets.steamMaterial)
            {
                return null;
            }
            GameObject go = new GameObject("LuffyGear2ActivationSteam");
            // Kept inactive and cleared while configured. Unity rejects a main.duration change on
            // a system that is playing, and nothing emits with default settings in the meantime.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(0f, 0.8f, 0f);
            // −90° on X turns the cone's +Z emission axis to point up.
            go.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 1.0f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.92f, 0.94f, 0.7f), new Color(1f, 0.7f, 0.78f, 0.45f));
            main.gravityModifier = -0.2f;
            // World space leaves emitted steam behind as the parent moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 20 per second with lifetimes of up to 1 s, about 20 particles are alive at once,
            // far under the 1000 cap.
            main.maxParticles = 1000;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 20f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 35f;
            shape.radius = 0.6f;

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Alpha fades in over the first 10% of life and out by the end. For example, a 0.5 s
            // particle is fully opaque at 0.05 s.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Size multiplier runs linearly from 0.5 to 2.2. A start size of 1.0 grows from 0.5 to
            // 2.2 over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.5f, 1f, 2.2f));

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = LuffyAssets.steamMaterial;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;

            go.SetActive(true);
            // Play(true) also plays child systems, though none are added here.
            ps.Play(true);
            return ps;
        }

        /// <summary>
        /// Persistent steam rising off the character while Gear 2 is up: 80/s from a 0.7 m sphere around the body, drifting upward.
        /// </summary>
        private static GameObject CreateSteam(Transform parent)
        {
            if (!LuffyAssets.steamMaterial)
            {
                return null;
            }
            GameObject go = new GameObject("LuffyGear2Steam");
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            // Centred 1 m above the parent's origin, so the sphere surrounds the torso rather than
            // the feet.
            go.transform.localPosition = new Vector3(0f, 1.0f, 0f);

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.0f, 2.8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.2f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.9f, 0.92f, 0.55f), new Color(1f, 0.65f, 0.72f, 0.3f));
            // A negative gravity modifier makes particles accelerate upward, more gently than the
            // activation cone's −0.2.
            main.gravityModifier = -0.12f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // At 80 per second with lifetimes of up to 1.3 s, about 104 particles are alive at
            // once, below the 320 cap.
            main.maxParticles = 320;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 80f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.7f;

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);

            ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
            size.enabled = true;
            // Grows 0.6× to 1.8× over its life, a narrower range than the activation cone's 0.5×
            // to 2.2×.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.8f));

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = LuffyAssets.steamMaterial;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;

            go.SetActive(true);
            ps.Play(true);
            // Returns the GameObject rather than the ParticleSystem, so Deactivate can destroy the
            // whole object in one call.
            return go;
        }
    }
}
