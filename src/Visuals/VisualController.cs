/*
 * Finds the effect prefabs that belong to shield status effects and restyles their spawned
 * instances on each tick. It also settles which appearances it may drive while other shield
 * plugins are loaded. The Harmony hooks at the end feed it: database and scene wakes ask for a
 * catalog rebuild, status-effect setup registers effects, and effect-list and network creation
 * queue spawned roots. Tick rebuilds the catalog when flagged and computes an enabled mask (bit 1
 * Protection, bit 2 NorthernVengeance) minus conflicts. It then wraps queued roots in VisualState
 * and applies the current options to every tracked root. An exception marks the controller
 * faulted, and it restores every captured visual until the requested mask drops to zero.
 */
using System; using System.Collections.Generic; using System.Runtime.CompilerServices; using BepInEx; using BepInEx.Bootstrap; using BepInEx.Configuration; using HarmonyLib; using UnityEngine; using UnityEngine.Rendering;

namespace ImprovedMagicShield.Visuals
{
    /// <summary>
    /// Maps prefab names to the appearance they show and weakly marks which EffectLists belong to
    /// shield effects. Revision rises on every change to the name map and on every Clear.
    /// </summary>
    internal sealed class ShieldVisualCatalog
    {
        internal int Revision { get; private set; }
        public void Clear() { lists = new ConditionalWeakTable<EffectList, object>(); names.Clear(); Revision++; }
        public bool Contains(EffectList list) => list != null && lists.TryGetValue(list, out _);
        public bool TryGetAppearance(GameObject root, out ShieldAppearance appearance)
        {
            appearance = ShieldAppearance.Protection;
            if (!root) return false;
            // A null entry (a name seen under both appearances) fails HasValue and returns false,
            // leaving appearance at Protection. The trailing comparison only performs the
            // assignment and is always true.
            return names.TryGetValue(PrefabName(root.name), out ShieldAppearance? catalogued) && catalogued.HasValue && (appearance = catalogued.Value) == appearance;
        }
        /// <summary>
        /// Removes the 7-character "(Clone)" suffix so an instance named "Orb(Clone)" matches key
        /// "Orb". Only one suffix is stripped.
        /// </summary>
        private static string PrefabName(string name) => name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - 7) : name;
        public void Register(StatusEffect effect)
        {
            if (!effect) return;
            // Every effect list of a shield status effect maps to Protection. Only the start
            // effects of the frost-orb staff reaction, matched by prefab name and runtime type
            // name, map to NorthernVengeance.
            if (effect is SE_Shield shield) { Add(shield.m_startEffects, ShieldAppearance.Protection); Add(shield.m_hitEffects, ShieldAppearance.Protection); Add(shield.m_breakEffects, ShieldAppearance.Protection); Add(shield.m_stopEffects, ShieldAppearance.Protection); }
            else if (PrefabName(effect.name) == "Staff_FrostOrbs" && effect.GetType().Name == "SE_React") Add(effect.m_startEffects, ShieldAppearance.NorthernVengeance);
        }
        private void Add(EffectList list, ShieldAppearance appearance)
        {
            if (list == null || list.m_effectPrefabs == null) return;
            // The Contains check is needed because ConditionalWeakTable.Add throws on a key
            // already present.
            if (!Contains(list)) lists.Add(list, new object());
            foreach (var entry in list.m_effectPrefabs)
            {
                var prefab = entry == null ? null : entry.m_prefab;
                if (!Eligible(prefab)) continue;
                // The first sighting stores the appearance. A later, different appearance turns
                // the entry null, and a null entry stays null until Clear.
                if (!names.TryGetValue(prefab.name, out var existing)) { names.Add(prefab.name, appearance); Revision++; }
                else if (existing.HasValue && existing != appearance) { names[prefab.name] = null; Revision++; }
            }
        }
        /// <summary>
        /// Skips any hierarchy holding a Character or Piece, inactive children included, so
        /// creatures or build pieces sharing a prefab name are never queued.
        /// </summary>
        internal static bool Eligible(GameObject root) => root && !root.GetComponentInChildren<Character>(true) && !root.GetComponentInChildren<Piece>(true);
        private ConditionalWeakTable<EffectList, object> lists = new ConditionalWeakTable<EffectList, object>();
        private readonly Dictionary<string, ShieldAppearance?> names = new Dictionary<string, ShieldAppearance?>(StringComparer.Ordinal);
    }

    internal sealed class ShieldVisualController : IDisposable
    {
        /// <summary>
        /// The last controller constructed. Hooks and settings reach it here, and Dispose clears it
        /// only while it still points at that controller.
        /// </summary>
        internal static ShieldVisualController Instance;
        internal readonly ShieldVisualCatalog Catalog = new ShieldVisualCatalog();
        private readonly VisualSettings protection, vengeance;
        private readonly Action<string> warn;
        private readonly HashSet<GameObject> pending = new HashSet<GameObject>();
        /// <summary>
        /// Holds network-created roots that arrived while the catalog was stale; the next Tick
        /// checks them against the rebuilt catalog.
        /// </summary>
        private readonly HashSet<GameObject> pendingNetwork = new HashSet<GameObject>();
        private readonly Dictionary<GameObject, ActiveEffect> active = new Dictionary<GameObject, ActiveEffect>();
        /// <summary>
        /// Reused scratch list, because active cannot be modified while it is being enumerated.
        /// </summary>
        private readonly List<GameObject> expired = new List<GameObject>();
        /// <summary>
        /// protectionApplied and vengeanceApplied record which kinds were driven last tick, so a
        /// kind turning on triggers a full scene sweep.
        /// </summary>
        private bool rebuild = true, protectionApplied, vengeanceApplied, faulted, warnedProtection, warnedVengeance, catalogChanged, disposed;
        private Action<int> releaseEffectsControl;
        private Func<int> readEffectsControl;
        private bool warnedPeerRead;
        /// <summary>
        /// peerReleased holds mask bits already passed to the peer's release callback, so each bit
        /// is released once while it stays enabled.
        /// </summary>
        private int peerReleased, failures;
        public ShieldVisualController(VisualSettings protection, VisualSettings vengeance, Action<string> warn)
        {
            this.protection = protection; this.vengeance = vengeance; this.warn = warn; Instance = this;
        }
        internal void RequestCatalog() => rebuild = true;
        internal void ReleaseLightWrites()
        {
            foreach (ActiveEffect state in active.Values) state.State.ReleaseLightWrites();
        }
        internal void Register(StatusEffect effect) { RefreshCatalog(); Catalog.Register(effect); }
        internal void Observe(GameObject root) { if (ShieldVisualCatalog.Eligible(root)) pending.Add(root); }
        internal void ObserveNetwork(GameObject root)
        {
            if (!root) return;
            if (rebuild) { pendingNetwork.Add(root); return; }
            if (Catalog.TryGetAppearance(root, out _)) Observe(root);
        }
        private static bool IsSubtleShield(string guid, string name) => guid.IndexOf("subtleshield", StringComparison.OrdinalIgnoreCase) >= 0 || string.Equals(name, "SubtleShield", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Yields 0 when disposed, when the mod is off or on a headless graphics device; otherwise
        /// both settings on gives 3 and only vengeance gives 2.
        /// </summary>
        private int RequestedMask(bool modEnabled) => disposed || !modEnabled || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null ? 0 : ((protection.Enabled.Value ? 1 : 0) | (vengeance.Enabled.Value ? 2 : 0));
        internal bool CooperativePriority => releaseEffectsControl != null;
        /// <summary>
        /// Example: requested 3 with conflict mask 1 gives 2. A faulted controller reports 0.
        /// </summary>
        internal int PriorityMask { get { int requested = RequestedMask(Plugin.IsEnabled); return requested == 0 || faulted ? 0 : requested & ~ConflictMask(); } }
        /// <summary>
        /// Also reports kinds still marked applied from the last tick, so the peer stays off until
        /// those visuals are restored.
        /// </summary>
        private int ReadPriorityMask() => PriorityMask | (protectionApplied ? 1 : 0) | (vengeanceApplied ? 2 : 0);
        /// <summary>
        /// Accepts only protocol version 1 with both callbacks present. Connecting resets
        /// peerReleased, so the next Tick releases every enabled bit to the peer again.
        /// </summary>
        internal Func<int> ConnectPriority(int protocolVersion, Action<int> release, Func<int> read)
        {
            if (disposed || protocolVersion != 1 || release == null || read == null) return null;
            releaseEffectsControl = release; readEffectsControl = read; peerReleased = 0; warnedPeerRead = false;
            return ReadPriorityMask;
        }
        /// <summary>
        /// Backs the read-only owner row in settings. It is true only when this controller does not
        /// drive the appearance, no subtle-shield plugin is loaded and the peer claims ownership.
        /// </summary>
        internal bool ControlledByEffectsControl(ShieldAppearance appearance)
        {
            if (disposed || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return false;
            int mask = appearance == ShieldAppearance.Protection ? 1 : 2;
            if ((ReadPriorityMask() & mask) != 0) return false;
            foreach (var info in Chainloader.PluginInfos.Values) if (IsSubtleShield(info.Metadata.GUID, info.Metadata.Name)) return false;
            if (readEffectsControl != null)
            {
                // A throwing callback is reported once per connection and is treated as not owned.
                try { return (readEffectsControl() & mask) != 0; }
                catch (Exception e) { if (!warnedPeerRead) warn("Cannot read EffectsControl's shield appearance ownership: " + e.Message); warnedPeerRead = true; return false; }
            }
            // Without a handshake, ownership is inferred for Protection only: the peer's version
            // must be known and no newer than supported, and both its master and shield switches
            // must be on.
            return mask == 1 && Chainloader.PluginInfos.TryGetValue("Belbevel.EffectsControl", out var info2) && info2.Metadata.Version != null && info2.Metadata.Version <= EffectsControlPriority.SupportedVersion &&
                info2.Instance && info2.Instance.Config.TryGetEntry("1. General", "Enable mod", out ConfigEntry<bool> master) && info2.Instance.Config.TryGetEntry("1. General", "Magic shield", out ConfigEntry<bool> guard) && master.Value && guard.Value;
        }
        internal bool Claims(GameObject root)
        {
            // A tracked root stays claimed even after priority changes, until Tick expires it.
            if (!root) return false; if (active.ContainsKey(root)) return true;
            RefreshCatalog(); return Catalog.TryGetAppearance(root, out ShieldAppearance appearance) && (PriorityMask & (appearance == ShieldAppearance.Protection ? 1 : 2)) != 0;
        }
        /// <summary>
        /// An ObjectDB instance that does not exist leaves an empty catalog, and rebuild stays
        /// cleared until a hook requests another. catalogChanged makes the next Tick re-sweep and
        /// re-check tracked roots.
        /// </summary>
        internal void RefreshCatalog()
        {
            if (!rebuild) return;
            Catalog.Clear();
            if (ObjectDB.instance) foreach (StatusEffect effect in ObjectDB.instance.m_StatusEffects) Catalog.Register(effect);
            rebuild = false; catalogChanged = true;
        }
        private int ConflictMask()
        {
            int mask = 0;
            foreach (var info in Chainloader.PluginInfos.Values)
            {
                // A loaded subtle-shield plugin suspends both kinds.
                if (IsSubtleShield(info.Metadata.GUID, info.Metadata.Name)) return 3;
                // Without a handshake or ready priority, the peer conflicts with Protection if its
                // config cannot be read or has both switches on. An unknown or newer version also
                // blocks vengeance.
                if (string.Equals(info.Metadata.GUID, "Belbevel.EffectsControl", StringComparison.OrdinalIgnoreCase) && !CooperativePriority && !EffectsControlPriority.Ready &&
                    (!info.Instance || !info.Instance.Config.TryGetEntry("1. General", "Enable mod", out ConfigEntry<bool> master) || !info.Instance.Config.TryGetEntry("1. General", "Magic shield", out ConfigEntry<bool> guard) || (master.Value && guard.Value)))
                {
                    mask |= 1; Version version = info.Metadata.Version; if (version == null || version > EffectsControlPriority.SupportedVersion) mask |= 2;
                }
            }
            return mask;
        }
        public void Tick(bool modEnabled) { try { RefreshCatalog(); 
            // The flag is copied and cleared first, so a rebuild triggered later marks the next
            // tick rather than being lost.
            bool catalogChanged = this.catalogChanged; this.catalogChanged = false; foreach (GameObject root in pendingNetwork) if (Catalog.TryGetAppearance(root, out _)) Observe(root); pendingNetwork.Clear();
                int requested = RequestedMask(modEnabled), conflicts = requested == 0 ? 0 : requested & ConflictMask();
                bool suspendedProtection = (conflicts & 1) != 0, suspendedVengeance = (conflicts & 2) != 0;
                // Each warning fires when a suspension begins, and the flags reset when it ends,
                // so a later suspension warns again.
                if (suspendedProtection && !warnedProtection) warn("Magic Shield Effect suspended: disable Magic shield in EffectsControl or disable SubtleShield to use it.");
                if (suspendedVengeance && !warnedVengeance) warn("Northern Vengeance Effect suspended: disable conflicting shield controls in EffectsControl or SubtleShield to use it.");
                warnedProtection = suspendedProtection; warnedVengeance = suspendedVengeance;
                // Turning everything off clears a fault, which gives a fresh attempt on re-enable.
                if (requested == 0) faulted = false;
                int mask = faulted ? 0 : requested & ~conflicts;
                bool enableProtection = (mask & 1) != 0, enableVengeance = (mask & 2) != 0;
                if (!enableProtection && !enableVengeance) { Restore(); return; }
                // Example: mask 3 with peerReleased 1 releases only bit 2.
                int releaseMask = mask & ~peerReleased;
                if (releaseMask != 0 && releaseEffectsControl != null) { releaseEffectsControl(releaseMask); peerReleased |= releaseMask; }
                VisualOptions protectionOptions = enableProtection ? protection.Get() : null, vengeanceOptions = enableVengeance ? vengeance.Get() : null;
                VisualOptions Options(ShieldAppearance appearance) => appearance == ShieldAppearance.Protection ? protectionOptions : vengeanceOptions;
                // A full scan runs when a kind newly turns on or the catalog changed. The scene
                // checks skip assets and prefabs outside loaded scenes and inactive objects.
                if ((enableProtection && !protectionApplied || enableVengeance && !vengeanceApplied) || catalogChanged)
                    foreach (GameObject root in Resources.FindObjectsOfTypeAll<GameObject>()) if (root && root.scene.IsValid() && root.scene.isLoaded && root.activeInHierarchy && Catalog.TryGetAppearance(root, out ShieldAppearance appearance) && Options(appearance) != null) Observe(root);
                protectionApplied |= enableProtection; vengeanceApplied |= enableVengeance;
                // A root with no particles, lights or renderers is disposed at once and not
                // tracked. Queued roots of a disabled kind are dropped when pending is cleared.
                foreach (GameObject root in pending) if (root && !active.ContainsKey(root) && Catalog.TryGetAppearance(root, out ShieldAppearance appearance) && Options(appearance) != null) { VisualState state = new VisualState(root, EffectStage.Shield); if (state.Empty) state.Dispose(); else active.Add(root, new ActiveEffect(appearance, state)); }
                pending.Clear(); expired.Clear();
                foreach (var pair in active)
                {
                    VisualOptions options = Options(pair.Value.Appearance);
                    // Destroyed roots, disabled kinds and, after a catalog change, roots whose
                    // name no longer maps to the same appearance are disposed, which writes the
                    // captured values back.
                    if (!pair.Key || options == null || (catalogChanged && (!Catalog.TryGetAppearance(pair.Key, out ShieldAppearance appearance) || appearance != pair.Value.Appearance))) { pair.Value.State.Dispose(); expired.Add(pair.Key); continue; }
                    pair.Value.State.Apply(options);
                }
                foreach (GameObject root in expired) active.Remove(root);
                // Clearing bits for kinds no longer enabled makes a later re-enable release them
                // to the peer again.
                protectionApplied = enableProtection; vengeanceApplied = enableVengeance; peerReleased &= mask;
            } catch (Exception e) { faulted = true; Restore(); int seen = failures; failures = seen + 1; if (seen < 5) warn("Shield visual controls suspended after an error; gameplay continues. " + e); } }
        private sealed class ActiveEffect
        {
            internal readonly ShieldAppearance Appearance;
            internal readonly VisualState State;
            internal ActiveEffect(ShieldAppearance appearance, VisualState state) { Appearance = appearance; State = state; }
        }
        /// <summary>
        /// Leaves pendingNetwork and the catalog intact, so tracking can resume on a later tick.
        /// </summary>
        private void Restore() { foreach (ActiveEffect state in active.Values) state.State.Dispose(); active.Clear(); pending.Clear(); protectionApplied = vengeanceApplied = false; peerReleased = 0; }
        public void Dispose() { disposed = true; Restore(); pendingNetwork.Clear(); Catalog.Clear(); releaseEffectsControl = null; readEffectsControl = null; if (Instance == this) Instance = null; }
    }

    /// <summary>
    /// Database and scene wakes only flag a rebuild; the work happens lazily in RefreshCatalog.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")] internal static class VisualDatabaseAwakeHook { private static void Postfix() => ShieldVisualController.Instance?.RequestCatalog(); }
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")] internal static class VisualDatabaseCopyHook { private static void Postfix() => ShieldVisualController.Instance?.RequestCatalog(); }
    [HarmonyPatch(typeof(ZNetScene), "Awake")] internal static class VisualSceneHook { private static void Postfix() => ShieldVisualController.Instance?.RequestCatalog(); }
    /// <summary>
    /// Runs as a prefix, so the effect's lists are catalogued before its setup creates any effects.
    /// </summary>
    [HarmonyPatch(typeof(StatusEffect), "Setup")] internal static class VisualShieldSetupHook { private static void Prefix(StatusEffect __instance) => ShieldVisualController.Instance?.Register(__instance); }
    /// <summary>
    /// Only roots created by catalogued lists are queued, and Observe still filters them through
    /// Eligible.
    /// </summary>
    [HarmonyPatch(typeof(EffectList), "Create")] internal static class VisualEffectCreateHook { private static void Postfix(EffectList __instance, GameObject[] __result) { ShieldVisualController c = ShieldVisualController.Instance; if (c != null && __result != null && c.Catalog.Contains(__instance)) foreach (GameObject root in __result) c.Observe(root); } }
    [HarmonyPatch(typeof(ZNetScene), "CreateObject")] internal static class VisualNetworkCreateHook { private static void Postfix(GameObject __result) => ShieldVisualController.Instance?.ObserveNetwork(__result); }
}
