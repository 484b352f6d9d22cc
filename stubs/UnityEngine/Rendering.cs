// Stand-in for the Unity engine's rendering types (not a renderer): cameras with a plain perspective
// projection, lights, renderers with their materials, meshes, textures, sprites and particle systems
// holding their particles and emission settings. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera camera);
        public static CameraCallback onPreCull;
        public float fieldOfView = 60f;

        internal static IEnumerable<Camera> Enabled() => Resources.FindObjectsOfTypeAll<Camera>()
            .Where(c => c.enabled && c.gameObject.scene.IsValid() && c.gameObject.activeInHierarchy);

        public static Camera main => Enabled().FirstOrDefault(c => c.gameObject.tag == "MainCamera");

        // Screen pixels from the bottom left; z is the depth in front of the camera (<= 0 behind it).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            var focal = Screen.height * 0.5f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
            return new Vector3(Screen.width * 0.5f + local.x / local.z * focal, Screen.height * 0.5f + local.y / local.z * focal, local.z);
        }
    }

    public sealed class Light : Behaviour
    {
        public float intensity = 1f;
    }

    public class Renderer : Component
    {
        private Material[] materials = new Material[0];
        public bool forceRenderingOff;
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = (Material[])value.Clone(); }
        internal override void OnCopied() => materials = (Material[])materials.Clone();
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class TrailRenderer : Renderer { public float widthMultiplier = 1f; }
    public sealed class LineRenderer : Renderer { public float widthMultiplier = 1f; }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        private Vector4[] tangentArray = new Vector4[0];
        public Bounds bounds;
        /// <summary>
        /// Always true in this stub, whereas Unity reports whether the mesh data is kept readable
        /// on the CPU.
        /// </summary>
        public bool isReadable => true;

        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set { vertexArray = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])tangentArray.Clone(); set => tangentArray = (Vector4[])value.Clone(); }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (var v in vertexArray)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        internal override void OnCopied()
        {
            vertexArray = vertices; normalArray = normals; tangentArray = tangents;
        }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// This stub always returns a new shader with the given name, whereas Unity returns null
        /// when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Shader shader { get; }

        public Material(Shader shader) { this.shader = shader; name = shader.name; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            colors = new Dictionary<string, Color>(source.colors);
        }

        // A material has the colour properties that were given to it.
        public bool HasProperty(string name) => colors.ContainsKey(name);
        public Color GetColor(string name) => colors.TryGetValue(name, out var color) ? color : default;
        public void SetColor(string name, Color value) => colors[name] = value;
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum SpriteMeshType { FullRect, Tight }

    public sealed class Texture2D : Object
    {
        private Color[] pixels;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int width { get; }
        public int height { get; }

        /// <summary>
        /// The format and mipChain arguments are ignored in this stub, and pixels are kept only as
        /// colours.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        /// <summary>
        /// Does nothing in this stub, whereas Unity uploads the pixels to the GPU and, when asked,
        /// frees the readable copy.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// This stub keeps only the texture and ignores the rect, pivot, pixels per unit, extrude,
        /// mesh type and border, all of which Unity uses to build the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude,
            SpriteMeshType meshType, Vector4 border) => new Sprite { texture = texture };
    }

    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public sealed class ParticleSystem : Component
    {
        private Particle[] particles = new Particle[0];
        private MinMaxCurve rateOverTime, rateOverDistance;
        private Burst[] bursts = new Burst[0];

        public int particleCount => particles.Length;
        public EmissionModule emission => new EmissionModule(this);

        public int GetParticles(Particle[] buffer)
        {
            var count = Math.Min(buffer.Length, particles.Length);
            Array.Copy(particles, buffer, count);
            return count;
        }

        public void SetParticles(Particle[] buffer, int size) => particles = buffer.Take(size).ToArray();

        internal override void OnCopied() { particles = (Particle[])particles.Clone(); bursts = (Burst[])bursts.Clone(); }

        // A view of the system's emission settings: writes go straight to the system.
        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public MinMaxCurve rateOverTime { get => system.rateOverTime; set => system.rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => system.rateOverDistance; set => system.rateOverDistance = value; }
            public int burstCount => system.bursts.Length;
            public int GetBursts(Burst[] target) { Array.Copy(system.bursts, target, Math.Min(target.Length, system.bursts.Length)); return system.bursts.Length; }
            public void SetBursts(Burst[] source) => system.bursts = (Burst[])source.Clone();
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct Burst
        {
            public float time;
            public MinMaxCurve count;
            public Burst(float time, float count) { this.time = time; this.count = count; }
        }

        public struct Particle
        {
            public uint randomSeed;
            public float remainingLifetime, startLifetime;
            public Color32 startColor;
            public Vector3 startSize3D;
        }
    }
}
