/*
 * Spawns a short-lived hit flash at a point. The first call builds an inactive template whose
 * three child particle systems share one material. Each later call clones that template at the hit
 * point, faces it along the given normal and scales it uniformly. Clones track themselves in a
 * static counter through OnEnable and OnDisable, and no new clone is made while 45 are alive. Each
 * clone destroys itself after 0.6 s, and about 30% of calls also spawn a larger shared impact
 * effect whether or not a clone was made.
 */
using LuffyMod.Modules;
using RoR2;
using UnityEngine;

namespace LuffyMod.Survivor.Components
{
    // Fast melee-impact burst: short-lived flash + speed-stretched particles
    // aligned to the hit direction, plus an occasional punchy circle-burst reuse.
    // Template clones reuse the shared speed-line material.
    public class LuffyImpactBurst : MonoBehaviour
    {
        /// <summary>
        /// Inactive root kept across scene loads; it stays null when no material was found, which
        /// stops the clones but not the extra effect.
        /// </summary>
        private static GameObject template;
        private static bool built;
        /// <summary>
        /// Shared by all clones and checked only at spawn time, so it bounds how many clones can be
        /// alive at once.
        /// </summary>
        private static int liveCount;
        private const int MaxLive = 45;
        private float life;

        public static void Spawn(Vector3 position, Vector3 normal, float scale)
        {
            if (!built) Build();
            // The cap check sees the count before this clone exists; AddComponent on the already
            // active clone runs OnEnable, which then increments it.
            if (template && liveCount < MaxLive)
            {
                var go = Object.Instantiate(template, position, Util.QuaternionSafeLookRotation(normal));
                // Particles use hierarchy scaling, so this scale multiplies particle size and
                // emission radius together.
                go.transform.localScale = Vector3.one * scale;
                go.SetActive(true);
                go.AddComponent<LuffyImpactBurst>();
            }
            // Runs even when the template is missing or the cap was hit; Random.value < 0.3 passes
            // on roughly 30% of calls.
            if (LuffyAssets.rocketImpactEffect && UnityEngine.Random.value < 0.3f)
            {
                EffectManager.SpawnEffect(LuffyAssets.rocketImpactEffect, new EffectData
                {
                    origin = position,
                    scale = scale * 2.5f
                }, false);
            }
        }

        private void OnEnable() { liveCount++; }
        private void OnDisable() { liveCount--; }

        private void Update()
        {
            life += Time.deltaTime;
            // 0.6 s outlasts the longest particle lifetime (0.18 s); Destroy leads to OnDisable,
            // which gives the slot back to liveCount.
            if (life > 0.6f) Destroy(gameObject);
        }

        private static void Build()
        {
            // Set before the material check, so a missing material is logged once and Build is
            // never retried.
            built = true;
            var mat = LuffyAdrenaline.SpeedLineMaterial();
            if (!mat)
            {
                Log.Warning("LuffyMod: impact bursts disabled (no speed-line material).");
                return;
            }
            template = new GameObject("LuffyImpactBurst");
            // Keeping the root inactive stops its play-on-awake systems; they start only in
            // activated clones.
            template.SetActive(false);
            Object.DontDestroyOnLoad(template);

            // Flash: a couple of bright quads, gone in ~0.1s.
            Burst(template, "Flash", mat, 2, new Vector2(0.05f, 0.09f), Vector2.zero, new Vector2(2.2f, 3.6f),
                false, new Color(1f, 1f, 1f, 0.4f), 0.1f);
            // Streaks: fast elongated lines.
            Burst(template, "Streaks", mat, 14, new Vector2(0.10f, 0.18f), new Vector2(30f, 55f), new Vector2(0.3f, 0.6f),
                true, new Color(1f, 1f, 1f, 0.75f), 0.3f);
            // Short dashes.
            Burst(template, "Lines", mat, 22, new Vector2(0.08f, 0.15f), new Vector2(50f, 90f), new Vector2(0.08f, 0.16f),
                true, new Color(1f, 1f, 1f, 0.6f), 0.2f);
        }

        private static void Burst(GameObject parent, string name, Material mat, int count,
            Vector2 lifetime, Vector2 speed, Vector2 size, bool stretch, Color color, float shapeRadius)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            var ps = child.AddComponent<ParticleSystem>();
            // A playing system rejects changes to main.duration, so it is stopped and cleared
            // before main is configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 0.2f;
            main.loop = false;
            main.playOnAwake = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime.x, lifetime.y);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed.x, speed.y);
            main.startSize = new ParticleSystem.MinMaxCurve(size.x, size.y);
            main.startColor = color;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // The single burst at time 0 emits exactly count particles; the buffer holds four
            // more.
            main.maxParticles = count + 4;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = shapeRadius;
            var colorOverLifetime = ps.colorOverLifetime;
            colorOverLifetime.enabled = true;
            var gradient = new Gradient();
            // Alpha keys multiply the start color's alpha: Streaks begin at 0.75, drop to 0.6 at
            // mid-life and fade to 0.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.8f, 0.5f), new GradientAlphaKey(0f, 1f) });
            colorOverLifetime.color = gradient;
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Stretched lines shrink to 60% over their life, while billboard flashes swell from
            // 60% to 140%.
            sol.size = new ParticleSystem.MinMaxCurve(1f, stretch
                ? AnimationCurve.Linear(0f, 1f, 1f, 0.6f)
                : AnimationCurve.Linear(0f, 0.6f, 1f, 1.4f));
            var pr = child.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            // Stretch mode draws each particle along its velocity, and its length grows with speed
            // through velocityScale and with size through lengthScale.
            if (stretch)
            {
                pr.renderMode = ParticleSystemRenderMode.Stretch;
                pr.velocityScale = 0.05f;
                pr.lengthScale = 2.5f;
            }
            else pr.renderMode = ParticleSystemRenderMode.Billboard;
        }
    }
}
