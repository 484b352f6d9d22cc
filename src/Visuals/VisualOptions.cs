/*
 * Defines the per-appearance settings, turns them into multiplier options and captures and
 * restores the Unity values those options change. VisualSettings.Get converts whole-number
 * settings into factors (100 becomes 1.0) and a hue into a full-saturation tint. VisualState
 * collects particle systems, lights, renderers and readable meshes under a root and passes Apply
 * and Dispose to per-component state objects that hold the original values. Light and particle
 * states keep originals captured per instance and write them back on restore, so repeated applies
 * never compound.
 */
using System;
using BepInEx.Configuration;

namespace ImprovedMagicShield.Visuals
{
    /// <summary>
    /// The defaults are identity factors with tinting off, so Original() reproduces the captured
    /// colors and sizes unchanged.
    /// </summary>
    public sealed class VisualOptions
    {
        public static VisualOptions Original() => new VisualOptions();
        /// <summary>
        /// Get never changes Density, and sets Size to 0.9 only for vengeance.
        /// </summary>
        public float Light = 1f, Glow = 1f, Opacity = 1f, Size = 1f, Density = 1f, ShieldOvality = 0f;
        public UnityEngine.Color Tint = UnityEngine.Color.white;
        public bool TintEnabled;
    }

    internal sealed class VisualSettings
    {
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<int> Color, Glow, Light, Opacity, Ovality;
        private readonly bool vengeance;

        /// <summary>
        /// The public constructor binds the Magic Shield section.
        /// </summary>
        public VisualSettings(ConfigFile config) : this(config, ShieldAppearance.Protection) { }

        internal VisualSettings(ConfigFile config, ShieldAppearance appearance)
        {
            vengeance = appearance == ShieldAppearance.NorthernVengeance;
            string section = vengeance ? "4 - Northern Vengeance" : "3 - Magic Shield";
            string label = vengeance ? "Northern Vengeance Effect" : "Magic Shield Effect";
            string priorityNotice = vengeance ? "Takes priority over compatible EffectsControl versions. SubtleShield or an unsupported EffectsControl version can suspend this setting." : "Takes priority over compatible EffectsControl versions. Turning this off returns the effect to EffectsControl if its Magic shield setting is enabled. SubtleShield or an unsupported EffectsControl version can suspend this setting.";
            Enabled = config.Bind(section, label, true, new ConfigDescription("Customize shield appearance on this client. On by default. " + priorityNotice + " Turning this off restores the captured appearance; shield protection and the HUD are unaffected.", null, new ConfigurationManagerAttributes { Order = 100 }));
            // Browsable evaluates Visible each time it is read, so this row appears only while the
            // peer owns this appearance.
            config.Bind(section, "Appearance owner", "Controlled by EffectsControl.", new ConfigDescription("Shows when EffectsControl handles this shield's appearance.", null, new ConfigurationManagerAttributes
            {
                Order = 200, ReadOnly = true, HideDefaultButton = true, HideSettingName = true,
                CustomDrawer = _ => UnityEngine.GUILayout.Label("Controlled by EffectsControl."),
                Visible = () => ShieldVisualController.Instance != null && ShieldVisualController.Instance.ControlledByEffectsControl(appearance)
            }));
            // Vengeance defaults to hue 200 and Protection to 0. Both 0 and 360 give red.
            Color = Integer(config, section, "Color", vengeance ? 200 : 0, 360, "Hue: 0/360 red, 60 yellow, 120 green, 180 cyan, 240 blue, 300 magenta. Applied whenever this appearance is enabled.");
            Glow = Integer(config, section, "Glow", 72, 100, "Bubble and particle glow. 100 is original brightness.");
            Light = Integer(config, section, "Light brightness", 35, 100, "Shield light intensity. 100 is original brightness; light range is unchanged.");
            Opacity = Integer(config, section, "Opacity", 30, 100, "Bubble and particle opacity. 100 is original opacity; 0 hides the visual shield without changing its gameplay effect.");
            Ovality = Integer(config, section, "Ovality", 50, 100, "Bubble shape: 0 round, 50 oval, 100 narrow oval. Height and colliders are unchanged.");
        }

        /// <summary>
        /// AcceptableValueRange clamps each entry to 0 through maximum.
        /// </summary>
        private static ConfigEntry<int> Integer(ConfigFile config, string section, string key, int value, int maximum, string description) =>
            config.Bind(section, key, value, new ConfigDescription(description + " Whole numbers only.", new AcceptableValueRange<int>(0, maximum)));
        /// <summary>
        /// Returns a fresh object on each call. Example: Color 200 becomes hue 0.556, Glow 72
        /// becomes 0.72 and Light 35 becomes 0.35.
        /// </summary>
        public VisualOptions Get() => new VisualOptions { TintEnabled = true, Tint = UnityEngine.Color.HSVToRGB(Color.Value / 360f, 1f, 1f), Glow = Glow.Value / 100f, Light = Light.Value / 100f, Opacity = Opacity.Value / 100f, Size = vengeance ? 0.9f : 1f, ShieldOvality = Ovality.Value / 100f };
    }

    /// <summary>
    /// Field and property names follow the configuration manager's attribute convention and must
    /// keep these names.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public int Order;
        public bool? ReadOnly;
        public bool HideDefaultButton, HideSettingName;
        public Action<ConfigEntryBase> CustomDrawer;
        internal Func<bool> Visible;
        public bool Browsable => Visible == null || Visible();
    }

    public sealed class VisualState : IDisposable
    {
        public readonly EffectStage Stage;
        private readonly System.Collections.Generic.List<ParticleState> particles = new System.Collections.Generic.List<ParticleState>();
        private readonly System.Collections.Generic.List<LightState> lights = new System.Collections.Generic.List<LightState>();
        private readonly System.Collections.Generic.List<RendererState> renderers = new System.Collections.Generic.List<RendererState>();
        private readonly System.Collections.Generic.List<MeshState> meshes = new System.Collections.Generic.List<MeshState>();
        private bool disposed;
        /// <summary>
        /// Meshes are left out because a mesh state is only added alongside its renderer.
        /// </summary>
        public bool Empty => particles.Count + lights.Count + renderers.Count == 0;

        public VisualState(UnityEngine.GameObject root, EffectStage stage)
        {
            Stage = stage;
            // If capture fails partway, whatever was captured is restored before the exception is
            // rethrown.
            try
            {
                foreach (UnityEngine.ParticleSystem system in root.GetComponentsInChildren<UnityEngine.ParticleSystem>(true)) particles.Add(new ParticleState(system));
                foreach (UnityEngine.Light light in root.GetComponentsInChildren<UnityEngine.Light>(true)) lights.Add(new LightState(light));
                foreach (UnityEngine.Renderer renderer in root.GetComponentsInChildren<UnityEngine.Renderer>(true))
                {
                    renderers.Add(new RendererState(renderer));
                    // Mesh states are added only for a MeshRenderer with a readable shared mesh.
                    // The flag is true only for a filter named Sphere at the Shield stage.
                    if (renderer is UnityEngine.MeshRenderer) { UnityEngine.MeshFilter filter = renderer.GetComponent<UnityEngine.MeshFilter>(); if (filter && filter.sharedMesh && filter.sharedMesh.isReadable) meshes.Add(new MeshState(filter, stage == EffectStage.Shield && System.String.Equals(filter.name, "Sphere", System.StringComparison.OrdinalIgnoreCase))); }
                }
            }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Does nothing after Dispose.
        /// </summary>
        public void Apply(VisualOptions options) { if (disposed) return; foreach (LightState state in lights) state.Apply(options.Light); foreach (ParticleState state in particles) state.Apply(options); foreach (RendererState state in renderers) state.Apply(options); foreach (MeshState state in meshes) state.Apply(options); }
        /// <summary>
        /// Restores the lights but keeps them tracked; the next Apply captures the current
        /// intensity as the new baseline.
        /// </summary>
        public void ReleaseLightWrites() { foreach (LightState state in lights) state.Restore(); }
        /// <summary>
        /// Each restore is guarded so that one failure does not stop the rest.
        /// </summary>
        public void Dispose() { if (disposed) return; foreach (ParticleState state in particles) try { state.Restore(); } catch { } foreach (LightState state in lights) try { state.Restore(); } catch { } foreach (RendererState state in renderers) try { state.Dispose(); } catch { } foreach (MeshState state in meshes) try { state.Dispose(); } catch { } disposed = true; }
    }

    internal sealed class LightState
    {
        private readonly UnityEngine.Light light;
        private float native, lastWritten;
        private bool wrote;
        public LightState(UnityEngine.Light light) { this.light = light; native = light.intensity; }
        public void Apply(float factor)
        {
            if (!light) return;
            // If something else changed the intensity since the last write, that value becomes the
            // new baseline. Example: native 2 at factor 0.35 writes 0.7; if the game then sets 4,
            // the next Apply writes 1.4.
            if (!wrote || light.intensity != lastWritten) native = light.intensity;
            lastWritten = native * factor; light.intensity = lastWritten; wrote = true;
        }
        public void Restore()
        {
            // Writes the original back only if the light still holds the value last written here.
            if (light && wrote && light.intensity == lastWritten) light.intensity = native;
            wrote = false;
        }
    }

    internal static class CurveScale
    {
        /// <summary>
        /// MinMaxCurve arrives by value, so the caller's captured original stays unscaled.
        /// </summary>
        public static UnityEngine.ParticleSystem.MinMaxCurve Multiply(UnityEngine.ParticleSystem.MinMaxCurve original, float factor)
        {
            switch (original.mode)
            {
                case UnityEngine.ParticleSystemCurveMode.Constant: original.constant *= factor; break;
                case UnityEngine.ParticleSystemCurveMode.TwoConstants: original.constantMin *= factor; original.constantMax *= factor; break;
                // Curve modes are scaled through curveMultiplier rather than by editing keys.
                default: original.curveMultiplier *= factor; break;
            }
            return original;
        }
    }

    /// <summary>
    /// Emission rates and bursts are captured once at construction and every density change scales
    /// from them.
    /// </summary>
    internal sealed class ParticleState
    {
        private readonly UnityEngine.ParticleSystem system;
        private readonly UnityEngine.ParticleSystem.MinMaxCurve timeRate, distanceRate;
        private readonly UnityEngine.ParticleSystem.Burst[] bursts;
        private readonly System.Collections.Generic.Dictionary<uint, System.Collections.Generic.List<NativeParticle>> live = new System.Collections.Generic.Dictionary<uint, System.Collections.Generic.List<NativeParticle>>();
        private readonly System.Collections.Generic.List<uint> emptySeeds = new System.Collections.Generic.List<uint>();
        private UnityEngine.ParticleSystem.Particle[] buffer = new UnityEngine.ParticleSystem.Particle[64]; private int ticket; private float density = -1f;
        public ParticleState(UnityEngine.ParticleSystem system)
        {
            this.system = system; UnityEngine.ParticleSystem.EmissionModule emission = system.emission;
            timeRate = emission.rateOverTime; distanceRate = emission.rateOverDistance; bursts = new UnityEngine.ParticleSystem.Burst[emission.burstCount]; emission.GetBursts(bursts);
        }
        public void Apply(VisualOptions options)
        {
            if (!system) return;
            // density starts at -1, so the first Apply always writes emission. Later writes happen
            // only when the factor changes.
            if (density != options.Density) { var emission = system.emission; emission.rateOverTime = CurveScale.Multiply(timeRate, options.Density); emission.rateOverDistance = CurveScale.Multiply(distanceRate, options.Density); var scaled = new UnityEngine.ParticleSystem.Burst[bursts.Length]; for (int i = 0; i < bursts.Length; i++) { scaled[i] = bursts[i]; scaled[i].count = CurveScale.Multiply(bursts[i].count, options.Density); } emission.SetBursts(scaled); density = options.Density; }
            ApplyLive(options);
        }
        private void ApplyLive(VisualOptions options)
        {
            if (!system || !system.gameObject.activeInHierarchy) return;
            // Grows the buffer to the next power of two, so 100 particles give a 128-entry buffer.
            // Each pass gets a new ticket.
            int count = system.particleCount; if (count > buffer.Length) buffer = new UnityEngine.ParticleSystem.Particle[UnityEngine.Mathf.NextPowerOfTwo(count)]; count = system.GetParticles(buffer); ticket++;
            for (int i = 0; i < count; i++)
            {
                var particle = buffer[i];
                // Particles are tracked by randomSeed. Among records with the same seed and start
                // lifetime not yet matched this pass, the one whose remaining lifetime dropped
                // least is chosen.
                if (!live.TryGetValue(particle.randomSeed, out var candidates)) { candidates = new System.Collections.Generic.List<NativeParticle>(); live.Add(particle.randomSeed, candidates); }
                NativeParticle match = null; float best = float.MaxValue;
                foreach (NativeParticle candidate in candidates)
                {
                    // Example: a record at 1.0 remaining and a particle at 0.9 give an age of 0.1.
                    // A small negative tolerance absorbs float error.
                    float age = candidate.Remaining - particle.remainingLifetime;
                    if (candidate.Ticket != ticket && candidate.Lifetime == particle.startLifetime && age >= -0.0001f && age < best) { match = candidate; best = age; }
                }
                // An unmatched particle is new, and its current start color and size are stored as
                // its originals.
                if (match == null) { match = new NativeParticle { Color = particle.startColor, Size = particle.startSize3D, Lifetime = particle.startLifetime }; candidates.Add(match); }
                match.Ticket = ticket; match.Remaining = particle.remainingLifetime;
                // The tint replaces RGB but keeps the original alpha. Glow then scales RGB and
                // opacity scales alpha, so alpha 0.8 at opacity 0.3 gives 0.24.
                UnityEngine.Color color = match.Color; if (options.TintEnabled) { color.r = options.Tint.r; color.g = options.Tint.g; color.b = options.Tint.b; }
                color.r *= options.Glow; color.g *= options.Glow; color.b *= options.Glow; color.a *= options.Opacity;
                particle.startColor = color; particle.startSize3D = match.Size * options.Size; buffer[i] = particle;
            }
            system.SetParticles(buffer, count);
            // Records not matched this pass belong to dead particles and are dropped, along with
            // seeds left empty.
            emptySeeds.Clear(); foreach (var pair in live) { pair.Value.RemoveAll(p => p.Ticket != ticket); if (pair.Value.Count == 0) emptySeeds.Add(pair.Key); }
            foreach (uint seed in emptySeeds) live.Remove(seed);
        }
        public void Restore()
        {
            if (!system) return;
            // Identity options push the original color and size back onto live particles before
            // the records are cleared.
            var emission = system.emission; emission.rateOverTime = timeRate; emission.rateOverDistance = distanceRate; emission.SetBursts(bursts); ApplyLive(VisualOptions.Original()); live.Clear();
        }
        private sealed class NativeParticle
        {
            public UnityEngine.Color32 Color;
            public UnityEngine.Vector3 Size;
            public float Remaining, Lifetime;
            public int Ticket;
        }
    }
}
