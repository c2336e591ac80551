// Stand-in for UnityEngine's rendering: keeps what it is asked and draws nothing; Texture2D keeps pixels, PNG via StbImageSharp.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Shader : Object
    {
        // Properties each known shader has; a material answers HasProperty from its shader.
        internal readonly HashSet<string> properties = new HashSet<string>();
        /// <summary>
        /// Fixed to true in this stub, whereas Unity reports whether the shader runs on the current
        /// platform.
        /// </summary>
        public bool isSupported => true;
        public Shader(string name, params string[] properties) { this.name = name; foreach (var p in properties) this.properties.Add(p); }
    }

    public class Material : Object
    {
        public Shader shader;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
            foreach (var k in source.keywords) keywords.Add(k);
        }

        public bool HasProperty(string p) => values.ContainsKey(p) || (shader && shader.properties.Contains(p));
        public void SetColor(string p, Color c) => values[p] = c;
        public Color GetColor(string p) => values.TryGetValue(p, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string p, float f) => values[p] = f;
        public float GetFloat(string p) => values.TryGetValue(p, out var v) && v is float f ? f : 0f;
        public void SetTexture(string p, Texture t) => values[p] = t;
        public Texture GetTexture(string p) => values.TryGetValue(p, out var v) ? v as Texture : null;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void EnableKeyword(string k) => keywords.Add(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
    }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;
    }

    public class Texture2D : Texture
    {
        internal Color[] pixels;
        public TextureFormat format;

        /// <summary>
        /// mipChain is ignored and no mip levels exist, unlike Unity, which allocates a mip chain
        /// when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            pixels = new Color[width * height];
        }

        private static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false); white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); }
                return white;
            }
        }

        /// <summary>
        /// Writes outside the texture are dropped here; Unity's SetPixel instead clamps or repeats
        /// the coordinate according to the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public void SetPixels(Color[] colors) { Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        /// <summary>
        /// Both overloads do nothing: SetPixel and SetPixels already write into pixels. Unity
        /// uploads to the GPU here, and its second overload frees the CPU copy when
        /// makeNoLongerReadable is true.
        /// </summary>
        public void Apply() { }
        public void Apply(bool generateMipMaps, bool makeNoLongerReadable) { }

        // The engine's LoadImage: replaces size and pixels; rows run bottom-up.
        internal bool Load(byte[] data)
        {
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                width = img.Width; height = img.Height;
                pixels = new Color[width * height];
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        int i = ((height - 1 - y) * width + x) * 4;
                        pixels[y * width + x] = new Color(img.Data[i] / 255f, img.Data[i + 1] / 255f, img.Data[i + 2] / 255f, img.Data[i + 3] / 255f);
                    }
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// markNonReadable is ignored, so the pixels stay readable, while Unity drops the CPU copy
        /// when it is true.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable) => tex.Load(data);
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        public Vector2 pivot;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot, name = texture ? texture.name : "" };
    }

    public class Mesh : Object
    {
        public Matrix4x4[] bindposes = new Matrix4x4[0];
        /// <summary>
        /// Plain fields, so reading vertices gives this same array and writes into it change the
        /// mesh, unlike Unity's getter, which returns a fresh copy each call.
        /// </summary>
        public Vector3[] vertices = new Vector3[0];
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Mesh sharedMesh;
        public bool updateWhenOffscreen;

        // Bakes the current pose of a mesh that has one vertex a bone, at the bone's bind position: each vertex skinned
        // by its bone's current placement times its bind pose, in the renderer's space.
        public void BakeMesh(Mesh mesh)
        {
            var binds = sharedMesh ? sharedMesh.bindposes : new Matrix4x4[0];
            var toLocal = transform.worldToLocalMatrix;
            mesh.vertices = bones.Select((b, i) => b && i < binds.Length
                ? toLocal.MultiplyPoint3x4((b.localToWorldMatrix * binds[i]).MultiplyPoint3x4(binds[i].inverse.MultiplyPoint3x4(Vector3.zero)))
                : Vector3.zero).ToArray();
            mesh.bindposes = binds;
        }
    }

    public class LineRenderer : Renderer
    {
        public int positionCount;
        public bool useWorldSpace;
        public int numCapVertices, numCornerVertices;
        public AnimationCurve widthCurve;
        public Color startColor, endColor;
        private readonly Dictionary<int, Vector3> positions = new Dictionary<int, Vector3>();
        public void SetPosition(int i, Vector3 p) => positions[i] = p;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }

    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        // Module settings, kept as asked.
        internal readonly Dictionary<string, object> settings = new Dictionary<string, object>();

        internal override void OnAdded()
        {
            if (!gameObject.GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        /// <summary>
        /// withChildren is ignored and no particles are simulated; Unity also plays child systems
        /// when it is true.
        /// </summary>
        public void Play(bool withChildren)
        {
            if (isPlaying) return;
            isPlaying = true;
            // As the engine: velocity curves of mixed modes are refused, and the particles keep still.
            var v = velocityOverLifetime;
            if (v.enabled && (v.x.mode != v.y.mode || v.y.mode != v.z.mode))
                Debug.logger("[Engine][Error] Particle Velocity curves must all be in the same mode");
            if (gameObject.isLive) Debug.Show("Particles", name + " play");
        }
        /// <summary>
        /// Both arguments are ignored and nothing is cleared, unlike Unity, which stops children
        /// when asked and clears live particles for StopEmittingAndClear.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior behavior)
        {
            if (!isPlaying) return;
            isPlaying = false;
            if (gameObject.isLive) Debug.Show("Particles", name + " stop");
        }
        /// <summary>
        /// Only logs; no particles are created, unlike Unity, which spawns count particles at once.
        /// </summary>
        public void Emit(int count) => Debug.Show("Particles", name + " emit " + count);

        /// <summary>
        /// A setting never set gives default(T), so loop is false and duration and maxParticles are
        /// 0, whereas a new Unity particle system starts looping, with a duration of 5 and 1000 max
        /// particles. A stored value of another type throws on the cast.
        /// </summary>
        internal T Get<T>(string key) => settings.TryGetValue(key, out var v) ? (T)v : default;

        public struct MinMaxCurve
        {
            public float min, max;
            public AnimationCurve curve;
            internal string mode;
            public MinMaxCurve(float value) { min = max = value; curve = null; mode = "constant"; }
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; curve = null; mode = "two constants"; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { min = max = multiplier; this.curve = curve; mode = "curve"; }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
        }

        public struct MinMaxGradient
        {
            public Color min, max;
            public Gradient gradient;
            public MinMaxGradient(Color c) { min = max = c; gradient = null; }
            public MinMaxGradient(Color min, Color max) { this.min = min; this.max = max; gradient = null; }
            public MinMaxGradient(Gradient g) { min = max = Color.white; gradient = g; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }

        public struct Burst
        {
            public float time; public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public bool loop { get => ps.Get<bool>("loop"); set => ps.settings["loop"] = value; }
            public bool playOnAwake { get => ps.Get<bool>("playOnAwake"); set => ps.settings["playOnAwake"] = value; }
            public float duration { get => ps.Get<float>("duration"); set => ps.settings["duration"] = value; }
            public MinMaxCurve startLifetime { get => ps.Get<MinMaxCurve>("startLifetime"); set => ps.settings["startLifetime"] = value; }
            public MinMaxCurve startSpeed { get => ps.Get<MinMaxCurve>("startSpeed"); set => ps.settings["startSpeed"] = value; }
            public MinMaxCurve startSize { get => ps.Get<MinMaxCurve>("startSize"); set => ps.settings["startSize"] = value; }
            public MinMaxGradient startColor { get => ps.Get<MinMaxGradient>("startColor"); set => ps.settings["startColor"] = value; }
            public MinMaxCurve gravityModifier { get => ps.Get<MinMaxCurve>("gravityModifier"); set => ps.settings["gravityModifier"] = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.Get<ParticleSystemSimulationSpace>("simulationSpace"); set => ps.settings["simulationSpace"] = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.Get<ParticleSystemScalingMode>("scalingMode"); set => ps.settings["scalingMode"] = value; }
            public int maxParticles { get => ps.Get<int>("maxParticles"); set => ps.settings["maxParticles"] = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get<bool>("emission.enabled"); set => ps.settings["emission.enabled"] = value; }
            public MinMaxCurve rateOverTime { get => ps.Get<MinMaxCurve>("rateOverTime"); set => ps.settings["rateOverTime"] = value; }
            public void SetBursts(Burst[] bursts) => ps.settings["bursts"] = bursts;
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get<bool>("shape.enabled"); set => ps.settings["shape.enabled"] = value; }
            public ParticleSystemShapeType shapeType { get => ps.Get<ParticleSystemShapeType>("shapeType"); set => ps.settings["shapeType"] = value; }
            public float angle { get => ps.Get<float>("angle"); set => ps.settings["angle"] = value; }
            public float radius { get => ps.Get<float>("radius"); set => ps.settings["radius"] = value; }
            public float radiusThickness { get => ps.Get<float>("radiusThickness"); set => ps.settings["radiusThickness"] = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get<bool>("color.enabled"); set => ps.settings["color.enabled"] = value; }
            public MinMaxGradient color { get => ps.Get<MinMaxGradient>("color"); set => ps.settings["color"] = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get<bool>("size.enabled"); set => ps.settings["size.enabled"] = value; }
            public MinMaxCurve size { get => ps.Get<MinMaxCurve>("size"); set => ps.settings["size"] = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get<bool>("velocity.enabled"); set => ps.settings["velocity.enabled"] = value; }
            public ParticleSystemSimulationSpace space { get => ps.Get<ParticleSystemSimulationSpace>("velocity.space"); set => ps.settings["velocity.space"] = value; }
            public MinMaxCurve x { get => ps.Get<MinMaxCurve>("vx"); set => ps.settings["vx"] = value; }
            public MinMaxCurve y { get => ps.Get<MinMaxCurve>("vy"); set => ps.settings["vy"] = value; }
            public MinMaxCurve z { get => ps.Get<MinMaxCurve>("vz"); set => ps.settings["vz"] = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float velocityScale, lengthScale;
    }

    // Keeps the parameters and states asked of it and plays no clip: while enabled it holds the transforms under it
    // at the pose they had when it went live, as a clip would write them each frame before LateUpdate.
    public class Animator : Behaviour
    {
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        internal readonly Dictionary<int, string> layerStates = new Dictionary<int, string>();
        private (Transform t, Vector3 p, Quaternion r)[] pose = new (Transform, Vector3, Quaternion)[0];
        internal override void OnLive() => pose = GetComponentsInChildren<Transform>(true).Where(t => t != transform).Select(t => (t, t.localPosition, t.localRotation)).ToArray();
        internal void Evaluate() { foreach (var (t, p, r) in pose) if (t) { t.localPosition = p; t.localRotation = r; } }
        /// <summary>
        /// Any name is stored, and an unknown name reads back 0; Unity warns about a parameter that
        /// its controller does not define.
        /// </summary>
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
