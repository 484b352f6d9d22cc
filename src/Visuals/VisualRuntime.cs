/*
 * Captures the original look of a spawned shield effect, rewrites it from VisualOptions, and keeps
 * what it needs to put it back. VisualState gathers the particle systems, lights, renderers and
 * readable meshes under a root, and passes Apply and Dispose on to one state object per component.
 * Renderers and meshes get private clones, so shared assets stay untouched. Light intensities,
 * emission rates and colors are scaled from captured native values. When something else has
 * changed a value since the last write, that value becomes the new native. Dispose restores the
 * originals and destroys the clones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ImprovedMagicShield.Visuals
{
    /// <summary>
    /// Multipliers of 1, ovality 0 and tint off leave an effect as captured; that neutral set is
    /// what Original returns.
    /// </summary>
    public sealed class VisualOptions
    {
        public float Light = 1f;
        public float Glow = 1f;
        public float ShieldOvality;
        public float Opacity = 1f;
        public float Size = 1f;
        public float Density = 1f;
        public bool TintEnabled;
        public Color Tint = Color.white;

        public static VisualOptions Original() => new VisualOptions();
    }

    public enum EffectStage { Shield }

    public sealed class VisualState : IDisposable
    {
        public readonly EffectStage Stage;
        private readonly List<ParticleState> particles = new List<ParticleState>();
        private readonly List<LightState> lights = new List<LightState>();
        private readonly List<RendererState> renderers = new List<RendererState>();
        private readonly List<MeshState> meshes = new List<MeshState>();
        private bool disposed;

        /// <summary>
        /// Meshes are not counted here, because a mesh is only captured alongside its renderer,
        /// which is counted.
        /// </summary>
        public bool Empty => particles.Count + lights.Count + renderers.Count == 0;

        /// <summary>
        /// Components are collected including inactive children. If capture throws, whatever was
        /// already captured is restored before the exception is rethrown, so a root is not left
        /// partly modified.
        /// </summary>
        public VisualState(GameObject root, EffectStage stage)
        {
            Stage = stage;
            try
            {
                foreach (ParticleSystem particle in root.GetComponentsInChildren<ParticleSystem>(true))
                    particles.Add(new ParticleState(particle));
                foreach (Light light in root.GetComponentsInChildren<Light>(true))
                    lights.Add(new LightState(light));
                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    renderers.Add(new RendererState(renderer));
                    if (renderer is MeshRenderer)
                    {
                        MeshFilter filter = renderer.GetComponent<MeshFilter>();
                        if (filter && filter.sharedMesh && filter.sharedMesh.isReadable)
                            meshes.Add(new MeshState(filter, stage == EffectStage.Shield && string.Equals(filter.name, "Sphere", StringComparison.OrdinalIgnoreCase)));
                    }
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Apply(VisualOptions options)
        {
            if (disposed)
                return;
            foreach (LightState state in lights) state.Apply(options.Light);
            foreach (ParticleState state in particles) state.Apply(options);
            foreach (RendererState state in renderers) state.Apply(options);
            foreach (MeshState state in meshes) state.Apply(options);
        }

        public void ReleaseLightWrites()
        {
            foreach (LightState state in lights)
                state.Restore();
        }

        /// <summary>
        /// Each restore runs in its own try, so one failing component does not stop the rest. After
        /// disposal, Apply does nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;
            foreach (ParticleState state in particles) { try { state.Restore(); } catch { } }
            foreach (LightState state in lights) { try { state.Restore(); } catch { } }
            foreach (RendererState state in renderers) { try { state.Dispose(); } catch { } }
            foreach (MeshState state in meshes) { try { state.Dispose(); } catch { } }
            disposed = true;
        }
    }

    /// <summary>
    /// Scales a light's intensity from a remembered native value. For example, native 2 at factor
    /// 0.35 writes 0.7. If the game later sets 3, the next Apply takes 3 as native and writes 1.05.
    /// </summary>
    internal sealed class LightState
    {
        private readonly Light light;
        private float native;
        private float lastWritten;
        private bool wrote;
        public LightState(Light light)
        {
            this.light = light;
            native = light.intensity;
        }
        public void Apply(float factor)
        {
            if (!light)
                return;
            if (!wrote || light.intensity != lastWritten)
                native = light.intensity;
            lastWritten = native * factor;
            light.intensity = lastWritten;
            wrote = true;
        }

        public void Restore()
        {
            // Restores only while the light still shows the value written here, leaving any later
            // outside change in place.
            if (light && wrote && light.intensity == lastWritten)
                light.intensity = native;
            wrote = false;
        }
    }

    /// <summary>
    /// Scales a MinMaxCurve according to its mode: the constant, both constants, or the curve
    /// multiplier for curve modes. The struct parameter is a copy, so the caller's value is
    /// unchanged until the result is assigned.
    /// </summary>
    internal static class CurveScale
    {
        public static ParticleSystem.MinMaxCurve Multiply(ParticleSystem.MinMaxCurve original, float factor)
        {
            switch (original.mode)
            {
                case ParticleSystemCurveMode.Constant: original.constant *= factor; break;
                case ParticleSystemCurveMode.TwoConstants: original.constantMin *= factor; original.constantMax *= factor; break;
                default: original.curveMultiplier *= factor; break;
            }
            return original;
        }
    }

    internal sealed class ParticleState
    {
        /// <summary>
        /// Start color and size of one particle before any override. Records are matched across
        /// passes, so repeated Apply calls scale from the original and do not compound.
        /// </summary>
        private sealed class NativeParticle
        {
            public Color32 Color;
            public Vector3 Size;
            public float Remaining;
            public float Lifetime;
            public int Ticket;
        }

        private readonly ParticleSystem system;
        /// <summary>
        /// Emission settings as captured. Every density change scales from these, and Restore
        /// writes them back.
        /// </summary>
        private readonly ParticleSystem.MinMaxCurve timeRate;
        private readonly ParticleSystem.MinMaxCurve distanceRate;
        private readonly ParticleSystem.Burst[] bursts;
        /// <summary>
        /// Records grouped by particle random seed, with a list per seed because seeds can repeat.
        /// </summary>
        private readonly Dictionary<uint, List<NativeParticle>> live = new Dictionary<uint, List<NativeParticle>>();
        private readonly List<uint> emptySeeds = new List<uint>();
        private ParticleSystem.Particle[] buffer = new ParticleSystem.Particle[64];
        private int ticket;
        /// <summary>
        /// Negative so the first Apply always writes emission.
        /// </summary>
        private float density = -1f;

        public ParticleState(ParticleSystem system)
        {
            this.system = system;
            ParticleSystem.EmissionModule emission = system.emission;
            timeRate = emission.rateOverTime;
            distanceRate = emission.rateOverDistance;
            bursts = new ParticleSystem.Burst[emission.burstCount];
            emission.GetBursts(bursts);
        }

        public void Apply(VisualOptions options)
        {
            if (!system)
                return;
            // Emission is rewritten only when density changes, and always from the captured
            // values; a captured rate of 20 per second at density 0.5 becomes 10.
            if (density != options.Density)
            {
                ParticleSystem.EmissionModule emission = system.emission;
                emission.rateOverTime = CurveScale.Multiply(timeRate, options.Density);
                emission.rateOverDistance = CurveScale.Multiply(distanceRate, options.Density);
                ParticleSystem.Burst[] scaled = new ParticleSystem.Burst[bursts.Length];
                for (int i = 0; i < bursts.Length; i++)
                {
                    scaled[i] = bursts[i];
                    scaled[i].count = CurveScale.Multiply(bursts[i].count, options.Density);
                }
                emission.SetBursts(scaled);
                density = options.Density;
            }
            ApplyLive(options);
        }

        private void ApplyLive(VisualOptions options)
        {
            // Inactive systems are skipped, and their records are kept until the system is next
            // processed while active.
            if (!system || !system.gameObject.activeInHierarchy)
                return;
            int count = system.particleCount;
            // The buffer grows to the next power of two, so 100 particles gives 128, and it never
            // shrinks.
            if (count > buffer.Length)
                buffer = new ParticleSystem.Particle[Mathf.NextPowerOfTwo(count)];
            count = system.GetParticles(buffer);
            // The ticket marks which records were claimed in this pass, so each record matches at
            // most one particle per pass.
            ticket++;
            for (int i = 0; i < count; i++)
            {
                ParticleSystem.Particle particle = buffer[i];
                if (!live.TryGetValue(particle.randomSeed, out List<NativeParticle> candidates))
                {
                    candidates = new List<NativeParticle>();
                    live.Add(particle.randomSeed, candidates);
                }
                NativeParticle record = null;
                float closest = float.MaxValue;
                // A record matches when it is unclaimed, has the same start lifetime, and had at
                // least as much life left last pass, within a small tolerance; the smallest gap
                // wins. With records at 1.2 and 0.9 and a particle now at 0.8, the 0.9 record is
                // chosen.
                foreach (NativeParticle candidate in candidates)
                {
                    float delta = candidate.Remaining - particle.remainingLifetime;
                    if (candidate.Ticket != ticket && candidate.Lifetime == particle.startLifetime &&
                        delta >= -0.0001f && delta < closest)
                    { record = candidate; closest = delta; }
                }
                // An unmatched particle counts as newly born, so its current start color and size
                // become its native values.
                if (record == null)
                {
                    record = new NativeParticle { Color = particle.startColor, Size = particle.startSize3D, Lifetime = particle.startLifetime };
                    candidates.Add(record);
                }
                record.Ticket = ticket;
                record.Remaining = particle.remainingLifetime;
                // Tint replaces only RGB and keeps the native alpha; Glow then scales RGB and
                // Opacity scales alpha.
                Color color = record.Color;
                if (options.TintEnabled)
                {
                    color.r = options.Tint.r;
                    color.g = options.Tint.g;
                    color.b = options.Tint.b;
                }
                color.r *= options.Glow;
                color.g *= options.Glow;
                color.b *= options.Glow;
                color.a *= options.Opacity;
                particle.startColor = color;
                particle.startSize3D = record.Size * options.Size;
                buffer[i] = particle;
            }
            system.SetParticles(buffer, count);
            emptySeeds.Clear();
            // Records not claimed this pass belong to particles that have died, so they are
            // dropped, along with seeds that have no records left.
            foreach (KeyValuePair<uint, List<NativeParticle>> entry in live)
            {
                entry.Value.RemoveAll(particle => particle.Ticket != ticket);
                if (entry.Value.Count == 0) emptySeeds.Add(entry.Key);
            }
            foreach (uint seed in emptySeeds) live.Remove(seed);
        }

        /// <summary>
        /// Restores the captured emission, then rewrites live particles with neutral options, which
        /// writes back their recorded native color and size, and finally forgets all records.
        /// </summary>
        public void Restore()
        {
            if (!system)
                return;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = timeRate;
            emission.rateOverDistance = distanceRate;
            emission.SetBursts(bursts);
            ApplyLive(VisualOptions.Original());
            live.Clear();
        }
    }

    /// <summary>
    /// Swaps a renderer's materials for private copies, so color changes do not reach other users
    /// of the shared materials.
    /// </summary>
    internal sealed class RendererState : IDisposable
    {
        private readonly Renderer renderer;
        private readonly Material[] originals;
        private readonly Material[] clones;
        private readonly List<MaterialState> materials = new List<MaterialState>();
        private readonly float width;
        private readonly bool forceOff;
        private readonly bool particle;

        public RendererState(Renderer renderer)
        {
            this.renderer = renderer;
            // The captured flag is combined with the options in every Apply and written back on
            // Dispose.
            forceOff = renderer.forceRenderingOff;
            particle = renderer is ParticleSystemRenderer;
            TrailRenderer trail = renderer as TrailRenderer;
            LineRenderer line = renderer as LineRenderer;
            // Trail and line renderers keep their captured width multiplier, so Size can scale it;
            // other renderers use 1 and are never resized here.
            width = trail ? trail.widthMultiplier : line ? line.widthMultiplier : 1f;
            originals = renderer.sharedMaterials;
            clones = new Material[originals.Length];
            try
            {
                for (int i = 0; i < originals.Length; i++)
                    if (originals[i])
                    {
                        // Null material slots stay null in the clone array and get no
                        // MaterialState.
                        clones[i] = new Material(originals[i]);
                        materials.Add(new MaterialState(clones[i], particle));
                    }
                renderer.sharedMaterials = clones;
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public void Apply(VisualOptions options)
        {
            if (!renderer)
                return;
            // Rendering is forced off when opacity or size is zero, or when density is zero on a
            // particle renderer. A renderer that was off when captured stays off.
            renderer.forceRenderingOff = forceOff || options.Opacity <= 0f || options.Size <= 0f || (particle && options.Density <= 0f);
            foreach (MaterialState state in materials) state.Apply(options);
            if (renderer is TrailRenderer trail) trail.widthMultiplier = width * options.Size;
            if (renderer is LineRenderer line) line.widthMultiplier = width * options.Size;
        }

        public void Dispose()
        {
            if (renderer)
            {
                renderer.forceRenderingOff = forceOff;
                Material[] current = renderer.sharedMaterials;
                // Only slots that still hold this state's clone are put back, so a material
                // assigned by something else in the meantime is kept.
                for (int i = 0; i < Math.Min(current.Length, originals.Length); i++)
                    if (current[i] == clones[i])
                        current[i] = originals[i];
                renderer.sharedMaterials = current;
                if (renderer is TrailRenderer trail) trail.widthMultiplier = width;
                if (renderer is LineRenderer line) line.widthMultiplier = width;
            }
            foreach (Material clone in clones)
                if (clone)
                    ReleaseVisual.Destroy(clone);
        }
    }

    /// <summary>
    /// Recolors whichever of a fixed set of color properties the material has, and marks properties
    /// whose names contain "Emis" as emission colors.
    /// </summary>
    internal sealed class MaterialState
    {
        private sealed class ColorProperty
        {
            public string Name;
            public Color Native;
            public Color Last;
            public bool Written;
            public bool Emission;
        }

        private readonly Material material;
        private readonly bool particle;
        private readonly List<ColorProperty> colors = new List<ColorProperty>();
        public MaterialState(Material material, bool particle)
        {
            this.material = material;
            this.particle = particle;
            foreach (string name in new[] { "_Color", "_BaseColor", "_TintColor", "_EmissionColor", "_EmissiveColor", "_EmisColor" })
                if (material.HasProperty(name))
                    colors.Add(new ColorProperty { Name = name, Native = material.GetColor(name), Emission = name.IndexOf("Emis", StringComparison.Ordinal) >= 0 });
        }
        public void Apply(VisualOptions options)
        {
            if (!material)
                return;
            foreach (ColorProperty property in colors)
            {
                Color current = material.GetColor(property.Name);
                // As with lights, a value that differs from the last write was changed elsewhere
                // and becomes the new native.
                if (property.Written && current != property.Last)
                    property.Native = current;
                Color color = property.Native;
                if (options.TintEnabled)
                {
                    color.r = options.Tint.r;
                    color.g = options.Tint.g;
                    color.b = options.Tint.b;
                }
                // On particle materials only emission colors get Glow and no color gets Opacity,
                // because ParticleState already scales the particle colors; other materials get
                // both on every color property.
                if (property.Emission || !particle)
                {
                    color.r *= options.Glow;
                    color.g *= options.Glow;
                    color.b *= options.Glow;
                }
                if (!particle)
                    color.a *= options.Opacity;
                material.SetColor(property.Name, color);
                property.Last = color;
                property.Written = true;
            }
        }
    }

    /// <summary>
    /// Replaces a readable mesh with a clone whose vertices are scaled by Size about the original
    /// bounds center. For the bubble, the clone is also narrowed horizontally by ovality.
    /// </summary>
    internal sealed class MeshState : IDisposable
    {
        private readonly MeshFilter filter;
        private readonly Mesh original;
        private readonly Mesh clone;
        private readonly Vector3[] vertices;
        private readonly Vector3[] adjusted;
        private readonly Vector3[] normals;
        private readonly Vector3[] adjustedNormals;
        private readonly Vector4[] tangents;
        private readonly Vector4[] adjustedTangents;
        private readonly Vector3 center;
        private readonly bool shieldBubble;
        private float size = -1f;
        private float ovality = -1f;

        public MeshState(MeshFilter filter, bool shieldBubble)
        {
            this.filter = filter;
            this.shieldBubble = shieldBubble;
            original = filter.sharedMesh;
            clone = UnityEngine.Object.Instantiate(original);
            vertices = original.vertices;
            normals = original.normals;
            adjustedNormals = new Vector3[normals.Length];
            tangents = original.tangents;
            adjustedTangents = new Vector4[tangents.Length];
            adjusted = new Vector3[vertices.Length];
            center = original.bounds.center;
            filter.sharedMesh = clone;
        }

        public void Apply(VisualOptions options)
        {
            if (!filter || filter.sharedMesh != clone)
                return;
            float clamped = shieldBubble ? Mathf.Clamp01(options.ShieldOvality) : 0f;
            // The rebuild is skipped when neither input has changed since the last write; the
            // starting values of -1 force the first build.
            if (options.Size == size && clamped == ovality)
                return;
            // Ovality narrows X and Z only. Ovality 0.5 gives scale 0.75, so at size 1 an offset
            // of (2, 1, 0) from the center becomes (1.5, 1, 0).
            float scale = 1f - clamped * 0.5f;
            Vector3 factor = new Vector3(scale, 1f, scale) * options.Size;
            for (int i = 0; i < vertices.Length; i++) adjusted[i] = center + Vector3.Scale(vertices[i] - center, factor);
            clone.vertices = adjusted;
            for (int i = 0; i < normals.Length; i++)
                adjustedNormals[i] = clamped == 0f ? normals[i] : new Vector3(normals[i].x / scale, normals[i].y, normals[i].z / scale).normalized;
            for (int i = 0; i < tangents.Length; i++)
            {
                if (clamped == 0f) { adjustedTangents[i] = tangents[i]; continue; }
                Vector3 tangent = new Vector3(tangents[i].x * scale, tangents[i].y, tangents[i].z * scale);
                // Tangents take the forward scale and are then made perpendicular to the new
                // normal again; the handedness sign in w is kept.
                if (i < adjustedNormals.Length) tangent -= adjustedNormals[i] * Vector3.Dot(adjustedNormals[i], tangent);
                tangent.Normalize();
                adjustedTangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, tangents[i].w);
            }
            clone.normals = adjustedNormals;
            clone.tangents = adjustedTangents;
            clone.RecalculateBounds();
            size = options.Size;
            ovality = clamped;
        }

        public void Dispose()
        {
            if (filter && filter.sharedMesh == clone)
                filter.sharedMesh = original;
            if (clone)
                ReleaseVisual.Destroy(clone);
        }
    }

    /// <summary>
    /// Object.Destroy is only valid while playing, so outside play mode the object is destroyed
    /// immediately instead.
    /// </summary>
    internal static class ReleaseVisual
    {
        public static void Destroy(UnityEngine.Object resource)
        {
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(resource);
            else
                UnityEngine.Object.DestroyImmediate(resource);
        }
    }
}
