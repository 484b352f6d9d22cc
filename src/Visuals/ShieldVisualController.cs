/*
 * Drives the shield visual overrides, one Tick at a time. Harmony hooks feed it shield status
 * effects and newly spawned effect objects. Tick wraps those objects in VisualState instances and
 * pushes the current settings onto them. Database and scene startup hooks set a rebuild flag, so
 * the next Tick rebuilds the catalog and rescans the loaded scene. Network spawns seen before the
 * rebuild are parked until the catalog can match them. Visuals are restored whenever the feature
 * is off, a conflicting plugin is active, or an error has suspended the controller.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ImprovedMagicShield.Visuals
{
    internal sealed class ShieldVisualController : IDisposable
    {
        /// <summary>
        /// Static handle the Harmony patches use to reach the live controller. The constructor sets
        /// it, and Dispose clears it only if it still points at this instance.
        /// </summary>
        internal static ShieldVisualController Instance;

        internal readonly ShieldVisualCatalog Catalog = new ShieldVisualCatalog();
        /// <summary>
        /// Candidate effect roots waiting for the next Tick to wrap them.
        /// </summary>
        private readonly HashSet<GameObject> pending = new HashSet<GameObject>();
        /// <summary>
        /// Network-spawned roots seen while a rebuild is pending; they can only be matched by name
        /// once the catalog has been rebuilt.
        /// </summary>
        private readonly HashSet<GameObject> pendingNetwork = new HashSet<GameObject>();
        private readonly HashSet<SE_Shield> pendingShields = new HashSet<SE_Shield>();
        /// <summary>
        /// Wrapped roots, each with the state needed to restore it.
        /// </summary>
        private readonly Dictionary<GameObject, VisualState> active = new Dictionary<GameObject, VisualState>();
        /// <summary>
        /// Reused each Tick to collect destroyed roots, because the dictionary cannot be changed
        /// while it is being enumerated.
        /// </summary>
        private readonly List<GameObject> expired = new List<GameObject>();
        private readonly VisualSettings settings;
        private readonly Action<string> warn;
        /// <summary>
        /// Starts true so the first Tick builds the catalog.
        /// </summary>
        private bool rebuild = true;
        private bool applied;
        /// <summary>
        /// Set after an exception and cleared only by a Tick where visuals are disabled.
        /// </summary>
        private bool faulted;
        private bool warned;
        private int failures;

        public ShieldVisualController(VisualSettings settings, Action<string> warn)
        {
            this.settings = settings;
            this.warn = warn;
            Instance = this;
        }

        internal void RequestCatalog() => rebuild = true;

        /// <summary>
        /// Lights whose value still equals the last write get their native intensity back. Their
        /// write flag is also cleared, so the next Apply recaptures whatever the light holds by
        /// then.
        /// </summary>
        internal void ReleaseLightWrites()
        {
            foreach (VisualState state in active.Values)
                state.ReleaseLightWrites();
        }

        /// <summary>
        /// Runs from the SE_Shield.Setup prefix, so lists are known before the first effect spawns.
        /// During a pending rebuild the shield is also held, so Tick registers it again after
        /// clearing the catalog.
        /// </summary>
        internal void Register(SE_Shield shield)
        {
            Catalog.Register(shield);
            if (rebuild) pendingShields.Add(shield);
        }

        internal void Observe(GameObject root)
        {
            if (ShieldVisualCatalog.Eligible(root))
                pending.Add(root);
        }

        /// <summary>
        /// While a rebuild is pending the catalog is about to be cleared, so the name check waits
        /// for Tick; otherwise the name is checked at once.
        /// </summary>
        internal void ObserveNetwork(GameObject root)
        {
            if (root && rebuild)
                pendingNetwork.Add(root);
            else if (root && Catalog.Contains(root))
                Observe(root);
        }

        /// <summary>
        /// Reports a conflict when a loaded plugin matches the shield-hiding plugin by GUID
        /// substring or name. It also reports one when the effects-control plugin has both its
        /// global switch and its shield switch on. If that plugin's instance or either setting
        /// cannot be found, it counts as conflicting.
        /// </summary>
        internal static bool ConflictingControlsEnabled()
        {
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
            {
                if (plugin.Metadata.GUID.IndexOf("subtleshield", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    string.Equals(plugin.Metadata.Name, "SubtleShield", StringComparison.OrdinalIgnoreCase))
                    return true;
                if (string.Equals(plugin.Metadata.GUID, "Belbevel.EffectsControl", StringComparison.OrdinalIgnoreCase))
                {
                    if (!plugin.Instance ||
                        !plugin.Instance.Config.TryGetEntry("1. General", "Enable mod", out ConfigEntry<bool> global) ||
                        !plugin.Instance.Config.TryGetEntry("1. General", "Magic shield", out ConfigEntry<bool> shield))
                        return true;
                    if (global.Value && shield.Value)
                        return true;
                }
            }
            return false;
        }

        public void Tick(bool modEnabled)
        {
            try
            {
                // Captured before the flag is reset, so the scene rescan below still runs for this
                // rebuild.
                bool resync = rebuild;
                if (rebuild)
                {
                    Catalog.Clear();
                    if (ObjectDB.instance)
                    {
                        foreach (StatusEffect status in ObjectDB.instance.m_StatusEffects)
                            if (status is SE_Shield shield)
                                Catalog.Register(shield);
                    }
                    // Shields held since the rebuild request may not be in the object database, so
                    // they are registered again after the clear.
                    foreach (SE_Shield shield in pendingShields)
                        Catalog.Register(shield);
                    pendingShields.Clear();
                    rebuild = false;
                }
                foreach (GameObject root in pendingNetwork)
                    if (Catalog.Contains(root)) Observe(root);
                pendingNetwork.Clear();
                // A Null graphics device means nothing is rendered, so no overrides are made.
                bool enabled = modEnabled && settings.Enabled.Value && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
                bool conflict = enabled && ConflictingControlsEnabled();
                if (conflict && !warned)
                    warn("Magic Shield Effect suspended: disable Magic shield in EffectsControl or disable SubtleShield to use these visual settings.");
                // Because this is assigned rather than only set, the warning is logged again if a
                // conflict clears and later returns.
                warned = conflict;
                // Turning visuals off clears a fault, so re-enabling gives the controller another
                // try.
                if (!enabled)
                    faulted = false;
                if (!enabled || conflict || faulted)
                {
                    if (applied) Restore();
                    pending.Clear();
                    applied = false;
                    return;
                }
                if (!applied || resync)
                {
                    // Finds shield effects that were already in the scene, or that spawned before
                    // the catalog knew their names, by matching their names. FindObjectsOfTypeAll
                    // also returns prefab assets, and the scene checks leave those out.
                    foreach (GameObject root in Resources.FindObjectsOfTypeAll<GameObject>())
                    {
                        if (root && root.scene.IsValid() && root.scene.isLoaded && root.activeInHierarchy && Catalog.Contains(root))
                            Observe(root);
                    }
                }
                applied = true;
                foreach (GameObject root in pending)
                {
                    // Roots destroyed after being queued, or already wrapped, are skipped.
                    if (!root || active.ContainsKey(root)) continue;
                    VisualState state = new VisualState(root, EffectStage.Shield);
                    // A root with no particle system, light or renderer is released at once rather
                    // than tracked.
                    if (state.Empty) state.Dispose(); else active.Add(root, state);
                }
                pending.Clear();
                VisualOptions options = settings.Get();
                expired.Clear();
                foreach (KeyValuePair<GameObject, VisualState> entry in active)
                {
                    // A destroyed root still has its state disposed, which restores any surviving
                    // components and frees cloned materials and meshes.
                    if (!entry.Key) { entry.Value.Dispose(); expired.Add(entry.Key); continue; }
                    entry.Value.Apply(options);
                }
                foreach (GameObject root in expired) active.Remove(root);
            }
            catch (Exception exception)
            {
                Restore();
                // A faulted controller stays suspended until visual controls change.
                applied = false;
                faulted = true;
                // Only the first five errors are logged; later ones still suspend the controller,
                // but silently.
                if (failures++ < 5)
                    warn("Shield visual controls suspended after an error; gameplay continues. " + exception);
            }
        }

        private void Restore()
        {
            foreach (VisualState state in active.Values)
                state.Dispose();
            active.Clear();
            pending.Clear();
        }

        public void Dispose()
        {
            Restore();
            pendingNetwork.Clear();
            pendingShields.Clear();
            Catalog.Clear();
            if (Instance == this) Instance = null;
        }
    }

    /// <summary>
    /// Object database wake-up, object database copy and network scene wake-up each request a
    /// catalog rebuild for the next Tick.
    /// </summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    internal static class VisualDatabaseAwakeHook
    {
        private static void Postfix() => ShieldVisualController.Instance?.RequestCatalog();
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class VisualDatabaseCopyHook
    {
        private static void Postfix() => ShieldVisualController.Instance?.RequestCatalog();
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    internal static class VisualSceneHook
    {
        private static void Postfix() => ShieldVisualController.Instance?.RequestCatalog();
    }

    [HarmonyPatch(typeof(SE_Shield), "Setup")]
    internal static class VisualShieldSetupHook
    {
        private static void Prefix(SE_Shield __instance)
            => ShieldVisualController.Instance?.Register(__instance);
    }

    [HarmonyPatch(typeof(EffectList), "Create")]
    internal static class VisualEffectCreateHook
    {
        /// <summary>
        /// Only objects created by a catalogued shield effect list are queued, and Observe then
        /// drops any that contain a Character or a Piece.
        /// </summary>
        private static void Postfix(EffectList __instance, GameObject[] __result)
        {
            ShieldVisualController controller = ShieldVisualController.Instance;
            if (controller == null || __result == null || !controller.Catalog.Contains(__instance)) return;
            foreach (GameObject root in __result) controller.Observe(root);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
    internal static class VisualNetworkCreateHook
    {
        /// <summary>
        /// Network spawns carry no effect list, so they are matched by prefab name instead.
        /// </summary>
        private static void Postfix(GameObject __result)
            => ShieldVisualController.Instance?.ObserveNetwork(__result);
    }
}
