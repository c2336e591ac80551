using HG.BlendableTypes;
using R2API;
using RoR2;
using UnityEngine;

namespace LuffyMod.Survivor.Components
{
    /// <summary>
    /// Gatling adrenaline while firing: pulls the camera in, adds a strong first-person shake and drops speed lines over the view.
    /// Everything is undone when the attack ends.
    /// </summary>
    public class LuffyAdrenaline : MonoBehaviour
    {
        // a tighter zoom while firing
        public const float Fov = 50f;
        // scales the camera's ideal offset toward the character
        public const float CameraPull = 0.85f;

        private CameraTargetParams.CameraParamsOverrideHandle handle;
        private bool hasHandle;
        private ParticleSystem lines;
        private GameObject shaker;

        // strong and rapid - a heavy jitter, not a settling rumble
        public const float ShakeAmplitude = 0.45f;
        public const float ShakeFrequency = 20f;
        public const float ShakeRadius = 25f;
        private static Material speedLineMaterial;
        private static bool speedLineMaterialLoaded;

        public static void Begin(CharacterBody body, CameraTargetParams ctp)
        {
            if (!body)
            {
                return;
            }
            LuffyAdrenaline existing = body.GetComponent<LuffyAdrenaline>();
            if (!existing)
            {
                existing = body.gameObject.AddComponent<LuffyAdrenaline>();
            }
            existing.StartEffect(body, ctp);
        }

        public static void End(CharacterBody body, CameraTargetParams ctp)
        {
            if (!body)
            {
                return;
            }
            LuffyAdrenaline existing = body.GetComponent<LuffyAdrenaline>();
            if (existing)
            {
                existing.StopEffect(ctp);
            }
        }

        private void StartEffect(CharacterBody body, CameraTargetParams ctp)
        {
            StopEffect(ctp);

            // camera zoom in, built from the character's current camera params
            try
            {
                if (ctp && ctp.cameraParams)
                {
                    CharacterCameraParamsData data = ctp.cameraParams.data;
                    data.fov = new BlendableFloat { value = Fov, alpha = 1f };
                    data.idealLocalCameraPos = new BlendableVector3
                    {
                        value = data.idealLocalCameraPos.value * CameraPull,
                        alpha = 1f
                    };
                    handle = ctp.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest
                    {
                        cameraParamsData = data,
                        priority = 1f
                    }, 0.25f);
                    hasHandle = true;
                }
            }
            catch (System.Exception e)
            {
                Log.Warning("LuffyMod: Gatling camera zoom failed: " + e.Message);
            }

            // speed lines attached to the camera rig that follows this body
            try
            {
                int rigs = 0;
                CameraRigController ourRig = null;
                foreach (CameraRigController rig in CameraRigController.readOnlyInstancesList)
                {
                    rigs++;
                    if (rig && rig.sceneCam)
                    {
                        if (rig.targetBody == body || rig.target == body.gameObject)
                        {
                            ourRig = rig;
                            break;
                        }
                    }
                }
                if (ourRig)
                {
                    lines = BuildSpeedLines(ourRig);
                }
                Log.Info("LuffyMod: Gatling adrenaline - camera rigs " + rigs + ", ours " + (ourRig ? "found" : "NOT found") + ", speed lines " + (lines ? "on (" + (lines.GetComponent<ParticleSystemRenderer>().sharedMaterial ? lines.GetComponent<ParticleSystemRenderer>().sharedMaterial.name : "no material") + ")" : "off") + ", zoom " + (hasHandle ? "on" : "off"));
            }
            catch (System.Exception e)
            {
                Log.Warning("LuffyMod: Gatling speed lines failed: " + e.Message);
            }

            // camera shake while it fires - the game's own shake component, parented to the body
            try
            {
                shaker = new GameObject("LuffyGatlingShake");
                shaker.transform.SetParent(body.transform, false);
                ShakeEmitter emitter = shaker.AddComponent<ShakeEmitter>();
                emitter.wave = new Wave { amplitude = ShakeAmplitude, frequency = ShakeFrequency, cycleOffset = 0f };
                emitter.duration = 30f;
                emitter.radius = ShakeRadius;
                emitter.amplitudeTimeDecay = false;
                emitter.scaleShakeRadiusWithLocalScale = false;
                emitter.shakeOnStart = true;
                Log.Info("LuffyMod: Gatling camera shake started.");
            }
            catch (System.Exception e)
            {
                Log.Warning("LuffyMod: Gatling camera shake failed: " + e.Message);
            }
        }

        /// <summary>
        /// The speed-lines ring: a circle of spawn points in front of the camera, each streak flying back toward it fast enough that
        /// you catch only a glimpse of it.
        /// </summary>
        private static ParticleSystem BuildSpeedLines(CameraRigController rig)
        {
            GameObject go = new GameObject("LuffyGatlingSpeedLines");
            go.transform.SetParent(rig.sceneCam.transform, false);
            go.transform.localPosition = new Vector3(0f, 0f, 14f); // ahead of the camera
            go.layer = rig.sceneCam.gameObject.layer; // on the camera's own layer
            go.transform.localRotation = Quaternion.identity;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.duration = 1f;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.32f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f); // movement comes from the velocity below, not an initial burst
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f); // thin, sharp slivers
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 1f, 1f, 0.5f), new Color(1f, 1f, 1f, 0.9f));
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.maxParticles = 400;
            main.playOnAwake = false;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 140f;

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 4f;
            shape.radiusThickness = 0.3f;

            // streaks fly straight back toward the camera
            ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.Local;
            // all three axes in the same (two-constant) mode, as the engine requires
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.z = new ParticleSystem.MinMaxCurve(-48f, -36f);

            // fade in at spawn, out by the end of each streak's life - nothing cuts off or pops
            ParticleSystem.ColorOverLifetimeModule colour = ps.colorOverLifetime;
            colour.enabled = true;
            Gradient grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f) });
            colour.color = grad;

            // stretch along the fly direction for a motion-blur streak rather than a round pop
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.06f;
            renderer.lengthScale = 3f;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // our own speed-line material first, then the camera's sprinting particle material
            Material lineMaterial = SpeedLineMaterial();
            ParticleSystem sprinting = rig.sprintingParticleSystem;
            ParticleSystemRenderer sprintingRenderer = sprinting ? sprinting.GetComponent<ParticleSystemRenderer>() : null;
            if (!lineMaterial && sprintingRenderer)
            {
                lineMaterial = sprintingRenderer.sharedMaterial;
            }
            if (!lineMaterial)
            {
                // last resort: the game's tracer line material
                try
                {
                    GameObject tracer = LegacyResourcesAPI.Load<GameObject>("Prefabs/Effects/Tracers/TracerCommandoDefault");
                    LineRenderer line = tracer ? tracer.GetComponentInChildren<LineRenderer>() : null;
                    if (line)
                    {
                        lineMaterial = line.sharedMaterial;
                    }
                }
                catch
                {
                }
            }
            if (!lineMaterial)
            {
                Log.Warning("LuffyMod: no material found for the Gatling speed lines.");
            }
            if (lineMaterial)
            {
                renderer.sharedMaterial = lineMaterial;
            }

            ps.Play(true);
            return ps;
        }

        /// <summary>
        /// The speed-line material from our own model bundle, loaded once.
        /// </summary>
        internal static Material SpeedLineMaterial()
        {
            if (!speedLineMaterialLoaded)
            {
                speedLineMaterialLoaded = true;
                try
                {
                    if (LuffyModel.bundle)
                    {
                        speedLineMaterial = LuffyModel.bundle.LoadAsset<Material>("matLuffySpeedLine");
                    }
                }
                catch (System.Exception e)
                {
                    Log.Warning("LuffyMod: speed-line material failed to load: " + e.Message);
                }
                if (!speedLineMaterial)
                {
                    Log.Warning("LuffyMod: matLuffySpeedLine not in luffybundle - falling back to a game material.");
                }
                else if (speedLineMaterial.shader && !speedLineMaterial.shader.isSupported)
                {
                    Log.Warning("LuffyMod: speed-line shader not supported on this GPU.");
                }
            }
            return speedLineMaterial;
        }

        private void StopEffect(CameraTargetParams ctp)
        {
            if (hasHandle && ctp)
            {
                ctp.RemoveParamsOverride(handle, 0.4f);
            }
            hasHandle = false;
            if (shaker)
            {
                Destroy(shaker);
                shaker = null;
            }
            if (lines)
            {
                lines.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                Destroy(lines.gameObject, 1f);
                lines = null;
            }
        }

        private void OnDestroy()
        {
            if (lines)
            {
                Destroy(lines.gameObject);
            }
        }
    }
}
