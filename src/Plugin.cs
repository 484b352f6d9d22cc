/*
 * Reworks magic shield status effects: on load it binds settings, checks shield fields, applies
 * Harmony patches and builds three per-frame consumers: overhead labels, a local shield bar cloned
 * from the Eitr bar, and shield visuals. Patches on the damage RPC and on both status-effect
 * manager add methods send existing-effect refreshes to ShieldRefresh, while a targeting-RPC
 * postfix records threats for the local player. The policy classes turn remaining and full
 * protection into fractions, whole-number captions, bar widths and fade alphas. ShieldActivity
 * keeps per-character activity state, measured in shield-duration seconds, and the local bar uses
 * it to fade out after five quiet seconds.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace ImprovedMagicShield
{
    /// <summary>
    /// Execution order 11000 makes Unity run this component's Update and LateUpdate after scripts
    /// with a lower order, so the HUD reads shield state after those scripts have changed it that
    /// frame. The soft dependency only orders loading and does not require the other plugin.
    /// </summary>
    [BepInPlugin(PluginGuid, "Improved Magic Shield", PluginVersion)]
    [BepInDependency("Belbevel.EffectsControl", BepInDependency.DependencyFlags.SoftDependency)]
    [DefaultExecutionOrder(11000)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "Belbevel.ImprovedMagicShield";
        public const string PluginVersion = "1.2.2";

        /// <summary>
        /// Kept so a failed setup or OnDestroy can remove exactly the patches this instance
        /// applied.
        /// </summary>
        Harmony harmony;
        /// <summary>
        /// Static because the static Harmony hooks and IsEnabled read them without a plugin
        /// instance.
        /// </summary>
        static ConfigEntry<bool> modEnabled, showProtection, showHud, showHealthOutline;
        static ConfigEntry<int> labelScale, protectionPerSegment, labelOffset;
        /// <summary>
        /// Becomes true only after every setup step succeeds, and false again on failure or
        /// destroy, so a partial setup never counts as enabled.
        /// </summary>
        static bool hooksReady;
        ShieldLabels labels;
        ShieldHud shieldHud;
        Visuals.ShieldVisualController shieldVisuals;

        /// <summary>
        /// The null check covers calls that arrive before Awake has bound the setting.
        /// </summary>
        internal static bool IsEnabled => hooksReady && modEnabled != null && modEnabled.Value;

        void Awake()
        {
            modEnabled = Config.Bind("1 - General", "Enabled", true,
                "Enable improved shield refreshes, displays and optional appearance controls. Disabling restores vanilla behavior for subsequent casts without removing active shields.");
            showProtection = Config.Bind("2 - Display", "Show remaining protection", false,
                "Show remaining shield protection above other eligible characters, never your own character. Use the shielded character's cast, damage and combat activity to fade after five quiet seconds, independently of your combat. The owning peer needs this version to supply current protection and activity.");
            showHealthOutline = Config.Bind("2 - Display", "Show shield health outline", false,
                "Draw a rounded, translucent purple contour outside other shielded characters' visible health bars. Its visible length follows remaining / full shield protection without a vertical end cap through health. Independent of protection numbers and the local shield bar; native health stays unchanged. The owning peer needs version 1.2.0 or newer to supply the actual shield capacity.");
            showHud = Config.Bind("2 - Display", "Show local shield bar", true,
                "Show your own remaining / full shield protection in a fixed lower HUD row. Show for five seconds after a cast, shield damage or a vanilla notification that an alerted enemy targets you. Attack, block and bow inputs alone do not reveal the bar. Fade out after five quiet seconds, including damaged shields. Independent of the overhead labels.");
            // The range constrains the stored value to 50–300.
            labelScale = Config.Bind("2 - Display", "Label scale (%)", 80,
                new ConfigDescription("Size of the remaining-protection label, in percent.",
                    new AcceptableValueRange<int>(50, 300)));
            protectionPerSegment = Config.Bind("2 - Display", "Protection per segment", 50,
                new ConfigDescription(
                    "Full shield protection represented by one native 32-unit HUD segment. Lower values make the local bar longer. Width follows the currently applied shield, including another caster's shield. The frame keeps shrinking at higher values; its readable caption may extend beyond a short frame. Damage changes only the fill. Whole numbers only.",
                    new AcceptableValueRange<int>(10, 500)));
            labelOffset = Config.Bind("2 - Display", "Label vertical offset", -20,
                new ConfigDescription(
                    "Move remaining-protection labels relative to their automatic position: above player and summoned skeleton names, below other visible name/health blocks. Positive values move up; negative values move down. Uses HUD units and follows the native header canvas scale. Does not move the local shield bar. Whole numbers only.",
                    new AcceptableValueRange<int>(-200, 200)));
            // Created outside the try, so its settings are bound even when the hooks fail to
            // install.
            var visuals = new Visuals.VisualSettings(Config);
            // Order matters: field verification runs before any patch, so a missing field throws
            // with nothing patched, and hooksReady is set last.
            try
            {
                ShieldRefresh.VerifyFields();
                shieldVisuals = new Visuals.ShieldVisualController(visuals, Logger.LogWarning);
                harmony = new Harmony(PluginGuid);
                harmony.PatchAll(typeof(Plugin).Assembly);
                labels = new ShieldLabels();
                shieldHud = new ShieldHud();
                Camera.onPreCull += PrepareLabels;
                hooksReady = true;
                Logger.LogInfo("Improved Magic Shield " + PluginVersion + " loaded. Shield refreshes compare new full protection with current remaining protection.");
            }
            catch (Exception exception)
            {
                // Rolls back whatever succeeded. Labels or HUD objects that were already built
                // stay, but IsEnabled is now false, so their ticks only hide.
                if (harmony != null) harmony.UnpatchSelf();
                hooksReady = false;
                if (shieldVisuals != null) shieldVisuals.Dispose();
                Logger.LogError("Improved Magic Shield disabled: incompatible status-effect hooks. " + exception);
            }
        }

        void Update()
        {
            if (shieldVisuals != null) shieldVisuals.ReleaseLightWrites();
            // Ticks even while disabled, passing the flags so the labels can clear themselves when
            // a display is switched off.
            if (labels != null) labels.Tick(IsEnabled, showProtection.Value, showHealthOutline.Value);
        }

        void OnGUI()
        {
            // OnGUI can run several times per frame, so drawing is gated each time by the enabled
            // flags.
            if (labels != null && IsEnabled && showProtection.Value) labels.Draw(labelScale.Value, labelOffset.Value);
        }

        void PrepareLabels(Camera camera)
        {
            // Subscribed to Camera.onPreCull, so it runs before each camera culls and label
            // positions can follow that camera.
            if (labels != null) labels.PrepareFrame(camera, IsEnabled && showProtection.Value, labelScale.Value,
                labelOffset.Value, IsEnabled && showHealthOutline.Value);
        }

        void LateUpdate()
        {
            // Run in LateUpdate so the bar reflects damage and casts already applied in this
            // frame's Update calls.
            if (shieldHud != null) shieldHud.Tick(IsEnabled && showHud.Value, protectionPerSegment.Value);
            if (shieldVisuals != null) shieldVisuals.Tick(IsEnabled);
        }

        void OnDestroy()
        {
            // Cleared first so any hook or callback that fires during teardown sees the mod as
            // disabled.
            hooksReady = false;
            // The camera event is static, so it must be unsubscribed or it would keep calling a
            // destroyed component.
            Camera.onPreCull -= PrepareLabels;
            if (labels != null) labels.Clear();
            if (shieldHud != null) shieldHud.Destroy();
            if (shieldVisuals != null) shieldVisuals.Dispose();
            if (harmony != null) harmony.UnpatchSelf();
        }
    }

    /// <summary>
    /// Numeric rules for other characters' labels, where published protection samples are accepted
    /// within a clock tolerance of FreshSeconds.
    /// </summary>
    internal static class DisplayPolicy
    {
        internal const double FreshSeconds = 2.0;

        internal static float ProtectionFraction(float remaining, float capacity)
        {
            // NaN fails both "> 0" tests and yields 0. Example: 30 of 60 gives 0.5, and 80 of 60
            // is capped at 1.
            return !(remaining > 0f) || !(capacity > 0f) || float.IsInfinity(remaining) || float.IsInfinity(capacity)
                ? 0f : Math.Min(1f, remaining / capacity);
        }

        internal static float SnapshotAlpha(double activityAt, double now)
        {
            // Rejects negative, NaN and more than 2 s future timestamps. A smaller future skew
            // clamps the age to 0, giving full alpha. Example: activity 5.2 s ago gives Alpha(5.2)
            // = 0.6.
            if (activityAt < 0.0 || activityAt > now + FreshSeconds || double.IsNaN(activityAt)) return 0f;
            return HudPolicy.Alpha((float)Math.Max(0.0, now - activityAt));
        }

        internal static bool IsFresh(float remaining, double sampledAt, double now, long publisher, long owner)
        {
            // A NaN age fails both bounds, so an unusable clock counts as stale.
            var age = now - sampledAt;
            return remaining > 0f && !float.IsInfinity(remaining) && publisher == owner &&
                   age >= -FreshSeconds && age <= FreshSeconds;
        }

        /// <summary>
        /// Floors and clamps to [0, int.MaxValue]. Example: 99.6 shows as 99, and -3 as 0.
        /// </summary>
        internal static int WholeProtection(float remaining) =>
            (int)Math.Min(int.MaxValue, Math.Max(0.0, Math.Floor(remaining)));
    }

    internal static class HudPolicy
    {
        /// <summary>
        /// Fails for null and for a shield whose duration already exceeds a positive ttl. Without
        /// the parentheses, &amp;&amp; binds before ||, so that ttl check forms one operand.
        /// Otherwise it succeeds only with positive remaining and positive, finite, non-NaN
        /// capacity.
        /// </summary>
        internal static bool TryRead(SE_Shield shield, out float remaining, out float capacity)
        {
            remaining = capacity = 0f;
            if (shield == null || shield.m_ttl > 0f && shield.GetDuration() > shield.m_ttl) return false;
            remaining = ShieldRefresh.Remaining(shield);
            capacity = ShieldRefresh.Capacity(shield);
            return remaining > 0f && capacity > 0f && !float.IsInfinity(capacity) && !float.IsNaN(capacity);
        }

        internal static float Fraction(float remaining, float capacity) =>
            !(capacity > 0f) ? 0f : Math.Max(0f, Math.Min(1f, remaining / capacity));

        internal static float Width(float capacity, int protectionPerSegment) =>
            Math.Max(0f, capacity) / Math.Max(1, protectionPerSegment) * 32f;

        internal static float Alpha(float quietTime)
        {
            // Full opacity through 5 s of quiet, then a linear fade to 0 over 0.5 s. Example: 5.25
            // s gives 0.5, and 5.5 s or more gives 0.
            return Math.Max(0f, Math.Min(1f, 1f - (Math.Max(0f, quietTime) - 5f) / 0.5f));
        }

        // Decimal formatting rounds 99.6 to "100", which misstates an incomplete
        // shield at exactly its full value. Degrade only the text; capacity,
        // refresh acceptance and bar geometry retain their exact float contracts.
        internal static string Text(float remaining, float capacity) =>
            DisplayPolicy.WholeProtection(remaining) + " / " + DisplayPolicy.WholeProtection(capacity);
    }

    /// <summary>
    /// Activity per character, measured on the shield's own duration clock. The
    /// ConditionalWeakTable lets entries go away with their characters.
    /// </summary>
    static class ShieldActivity
    {
        sealed class State
        {
            internal SE_Shield Shield;
            /// <summary>
            /// Age and Protection are the duration and remaining protection from the previous
            /// sample. ActivityAge is the duration at the last activity.
            /// </summary>
            internal float Age, Protection, ActivityAge;
            /// <summary>
            /// Threat counts alerted targeting notifications, and SeenThreat is the count that
            /// QuietTime has already consumed.
            /// </summary>
            internal uint Threat, SeenThreat;
        }

        static ConditionalWeakTable<Character, State> states = new ConditionalWeakTable<Character, State>();
        static State Get(Character character) =>
            states.GetValue(character, ignored => new State());

        internal static void ObserveThreat(Player player, bool alerted)
        {
            // Only alerted notifications aimed at the local player count.
            if (!alerted || player != Player.m_localPlayer) return;
            // Unchecked wraparound keeps working because the count is only compared by inequality.
            unchecked { Get(player).Threat++; }
        }

        internal static float QuietTime(Character character, SE_Shield shield, float remaining)
        {
            var state = Get(character);
            // Activity resets on a different shield instance, a shorter duration than before (a
            // refresh reset its timer), lower remaining protection (damage), an unseen threat, or
            // a non-player whose AI is alerted and has a target.
            var age = shield.GetDuration();
            // Players have no AI checked here; a null ai converts to false, so enemyTargetsUs is
            // false.
            var ai = character is Player ? null : character.GetBaseAI();
            var enemyTargetsUs = ai && ai.IsAlerted() && ai.HaveTarget();
            if (state.Shield != shield || age < state.Age || remaining < state.Protection ||
                state.Threat != state.SeenThreat || enemyTargetsUs) state.ActivityAge = age;
            // The state is stored after the comparison, so the next call compares against this
            // sample.
            state.Shield = shield;
            state.Age = age;
            state.Protection = remaining;
            state.SeenThreat = state.Threat;
            // Example: activity at duration 10 and a current duration of 15.25 give 5.25 quiet
            // seconds.
            return Math.Max(0f, age - state.ActivityAge);
        }

        internal static void Clear() { states = new ConditionalWeakTable<Character, State>(); }
    }

    /// <summary>
    /// Draws a purple contour around one health bar. The root has a progress child clipped by a
    /// RectMask2D, holding glow and rim layers. The layers use sprites from ShieldOutlineSprites,
    /// acquired for one bar height and released by key in Dispose.
    /// </summary>
    sealed class ShieldHealthOutline
    {
        RectTransform root, progress, rim, glow;
        RectMask2D clip;
        /// <summary>
        /// Marks that spriteKey is still held and must be released once.
        /// </summary>
        bool ownsSprites;
        int spriteKey;
        float spriteHeight;

        /// <summary>
        /// Called each frame with the target health rect. Objects are reused while the parent and
        /// height stay the same.
        /// </summary>
        internal void Render(RectTransform health, float fraction)
        {
            // Very long, partial and nearly depleted effects are deliberately
            // allowed. Only unavailable geometry or an impossible target fails closed.
            if (health == null || !health.gameObject.activeInHierarchy ||
                health.rect.width <= 0f || health.rect.height <= 0f || !(fraction > 0f) || float.IsInfinity(fraction))
            {
                Hide();
                return;
            }

            // Never retain an outline parented to a different health block.
            if (root != null && root.parent != health) Dispose();
            // Sprites are built for one health bar height; rebuild when it changes.
            if (ownsSprites && spriteHeight != health.rect.height) Dispose();
            if (root == null)
            {
                // Releases any sprite key still held before a new one is acquired.
                if (ownsSprites) Dispose();
                root = new GameObject("ImprovedMagicShield.HealthOutline", typeof(RectTransform)).transform as RectTransform;
                root.SetParent(health, false);
                root.anchorMin = Vector2.zero;
                root.anchorMax = Vector2.one;
                // The root extends 5 units beyond the health rect on every side.
                root.offsetMin = new Vector2(-5f, -5f);
                root.offsetMax = new Vector2(5f, 5f);
                progress = new GameObject("Progress", typeof(RectTransform)).transform as RectTransform;
                progress.SetParent(root, false);
                progress.anchorMin = Vector2.zero;
                progress.anchorMax = Vector2.one;
                progress.offsetMin = progress.offsetMax = Vector2.zero;
                // Shrinking progress's right anchor makes this mask cut off the layers beyond the
                // shield fraction.
                clip = progress.gameObject.AddComponent<RectMask2D>();
                spriteHeight = health.rect.height;
                spriteKey = ShieldOutlineSprites.Acquire(spriteHeight, out var rimSprite, out var glowSprite);
                ownsSprites = true;
                // Glow is created before rim, so the rim renders on top as a later sibling.
                glow = Layer("Glow", glowSprite, new Color(0.65f, 0.25f, 1f, 0.20f));
                rim = Layer("Rim", rimSprite, new Color(0.75f, 0.40f, 1f, 0.85f));
            }

            // Example: fraction 0.4 sets progress's right anchor to 0.4, hiding the outer 60%. A
            // 2-unit horizontal softness feathers the cut, and only while the outline is partial.
            var visibleFraction = Mathf.Min(1f, fraction);
            progress.anchorMax = new Vector2(visibleFraction, 1f);
            clip.softness = visibleFraction < 1f ? new Vector2Int(2, 0) : Vector2Int.zero;
            // The layers anchor at the left middle, so sizeDelta is their absolute size. Glow
            // fills the root's 5-unit margin; rim is 6 larger and shifted 2 right.
            glow.sizeDelta = new Vector2(health.rect.width + 10f, health.rect.height + 10f);
            rim.sizeDelta = new Vector2(health.rect.width + 6f, health.rect.height + 6f);
            rim.anchoredPosition = new Vector2(2f, 0f);
            var healthCanvas = health.gameObject.GetComponentInParent<Canvas>();
            var canvasScale = healthCanvas != null ? healthCanvas.referencePixelsPerUnit : 100f;
            // The multiplier scales inversely with layer height. Example: reference 100 units per
            // pixel and a glow 20 high give 100 × 64 / (100 × 20) = 3.2.
            glow.GetComponent<Image>().pixelsPerUnitMultiplier = canvasScale * 64f / (100f * glow.sizeDelta.y);
            rim.GetComponent<Image>().pixelsPerUnitMultiplier = canvasScale * 64f / (100f * rim.sizeDelta.y);
            root.gameObject.SetActive(true);
        }

        /// <summary>
        /// Builds a hollow sliced image that draws only its border ring and ignores raycasts, so it
        /// never blocks UI input.
        /// </summary>
        RectTransform Layer(string name, Sprite sprite, Color color)
        {
            var rect = new GameObject(name, typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(progress, false);
            rect.pivot = new Vector2(0, .5f);
            rect.anchorMax = rect.anchorMin = new Vector2(0, .5f);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = sprite;
            image.type = Image.Type.Sliced;
            image.fillCenter = false;
            image.color = color;
            image.raycastTarget = false;
            return rect;
        }

        internal void Hide()
        {
            if (root != null) root.gameObject.SetActive(false);
        }

        internal void Dispose()
        {
            if (root != null)
            {
                // Destroy takes effect at frame end, so deactivating first hides it immediately.
                root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(root.gameObject);
            }
            if (ownsSprites) ShieldOutlineSprites.Release(spriteKey);
            ownsSprites = false;
            root = null; progress = rim = glow = null;
            clip = null;
        }
    }

    /// <summary>
    /// Forwards the alerted flag of the targeting RPC to ShieldActivity while the mod is enabled.
    /// </summary>
    [HarmonyPatch(typeof(Player), "RPC_OnTargeted")]
    static class ShieldThreatHook
    {
        static void Postfix(Player __instance, bool alerted)
        {
            if (Plugin.IsEnabled) ShieldActivity.ObserveThreat(__instance, alerted);
        }
    }

    // Replaces the hit path's existing-effect ResetTime/SetLevel refresh with
    // ShieldRefresh.RefreshFromHit.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class HitShieldHook
    {
        // Match structurally: a StatusEffect local, ResetTime, the same local,
        // the hit's item and skill levels, then SetLevel. Exactly one such
        // block must exist.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // The match relies on the short-form local load whose operand is a LocalBuilder of
            // type StatusEffect.
            var code = instructions.ToList();
            var reset = typeof(StatusEffect).GetMethod(nameof(StatusEffect.ResetTime));
            var setLevel = typeof(StatusEffect).GetMethod(nameof(StatusEffect.SetLevel));
            var itemLevel = typeof(HitData).GetField(nameof(HitData.m_itemLevel));
            var skillLevel = typeof(HitData).GetField(nameof(HitData.m_skillLevel));
            var matches = new List<int>();
            // The bound keeps all eight matched instructions inside the list.
            for (var i = 0; i + 7 < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldloc_S || !(code[i].operand is LocalBuilder local) ||
                    local.LocalType != typeof(StatusEffect) || !code[i + 1].Calls(reset) ||
                    code[i + 2].opcode != code[i].opcode || !Equals(code[i + 2].operand, local) ||
                    code[i + 3].opcode != OpCodes.Ldarg_2 || !code[i + 4].LoadsField(itemLevel) ||
                    code[i + 5].opcode != OpCodes.Ldarg_2 || !code[i + 6].LoadsField(skillLevel) ||
                    !code[i + 7].Calls(setLevel)) continue;
                matches.Add(i);
            }
            // A throw here makes PatchAll fail, and Awake then catches it and removes every patch.
            if (matches.Count != 1)
                throw new InvalidOperationException(
                    $"Expected exactly one Character.RPC_Damage existing-effect refresh block; found {matches.Count}.");

            var index = matches[0];
            // Labels or exception blocks on the removed tail would lose their targets. Labels on
            // the first instruction survive because the CodeInstruction copy keeps them.
            if (code.Skip(index + 1).Take(7).Any(c => c.labels.Count > 0 || c.blocks.Count > 0) ||
                code[index].blocks.Count > 0)
                throw new InvalidOperationException("Unexpected control flow inside the shield refresh block.");
            var effectLoad = code[index];
            code.RemoveRange(index, 8); // effect, ResetTime, effect, hit, itemLevel, hit, skillLevel, SetLevel
            // The replacement leaves the stack as the original did: effect and hit go in, the
            // returned effect is stored back into the same local, and later code sees it.
            code.InsertRange(index, new[]
            {
                // RefreshFromHit(effect, hit) replaces the effect local with its result.
                new CodeInstruction(effectLoad),
                new CodeInstruction(OpCodes.Ldarg_2),                 // hit
                new CodeInstruction(OpCodes.Call, typeof(ShieldRefresh).GetMethod(
                    "RefreshFromHit", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)),
                new CodeInstruction(OpCodes.Stloc_S, effectLoad.operand)
            });
            return code;
        }
    }

    [HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
    static class ManagerHashShieldHook
    {
        /// <summary>
        /// Returning false from a Harmony bool prefix skips the original method and uses __result.
        /// </summary>
        static bool Prefix(SEMan __instance, int nameHash, bool resetTime, int itemLevel, float skillLevel,
            short variant, ref StatusEffect __result)
        {
            return ShieldRefresh.InterceptManagerRefresh(__instance, nameHash, resetTime, itemLevel, skillLevel,
                variant, ref __result);
        }
    }

    /// <summary>
    /// Binds the overload with exactly these five parameter types and forwards the effect's name
    /// hash to the shared interceptor.
    /// </summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect), typeof(bool),
        typeof(int), typeof(float), typeof(short))]
    static class ManagerObjectShieldHook
    {
        static bool Prefix(SEMan __instance, StatusEffect statusEffect, bool resetTime, int itemLevel,
            float skillLevel, short variant, ref StatusEffect __result)
        {
            return ShieldRefresh.InterceptManagerRefresh(__instance, statusEffect.NameHash(), resetTime,
                itemLevel, skillLevel, variant, ref __result);
        }
    }

    /// <summary>
    /// Shows the local shield as a clone of the native Eitr bar in a fixed row. The clone is tied
    /// to one Hud instance and rebuilt when it changes.
    /// </summary>
    sealed class ShieldHud
    {
        /// <summary>
        /// owner is the Hud the clone belongs to. failedHud stops cloning from being retried every
        /// frame on a Hud where it already threw.
        /// </summary>
        Hud owner, failedHud;
        RectTransform root, visual;
        GuiBar fast, slow;
        TMPro.TMP_Text text;
        CanvasGroup visibility;
        /// <summary>
        /// BorderWidth is added to the bar width for the frame. RowHeight is the offset above the
        /// bottom center of the HUD root.
        /// </summary>
        const float BorderWidth = 16f, RowHeight = 192f;

        internal void Tick(bool enabled, int protectionPerSegment = 50)
        {
            var hud = Hud.instance; var player = Player.m_localPlayer;
            if (!enabled || hud == null || player == null || player.IsDead() || player.IsTeleporting() ||
                !hud.IsVisible() || player.InCutscene())
            {
                Hide(); return;
            }
            var shield = ShieldRefresh.FindShield(player);
            if (!HudPolicy.TryRead(shield, out var remaining, out var capacity)) { Hide(); return; }

            // Runs only after a shield was read, so no objects are built while there is nothing to
            // show.
            if (owner != hud || root == null)
            {
                Destroy();
                // Missing native references return without marking failedHud, so the check repeats
                // on later frames.
                if (failedHud == hud || hud.m_rootObject == null || hud.m_staminaBar2Root == null ||
                    hud.m_eitrBarRoot == null || hud.m_eitrBarFast == null || hud.m_eitrBarSlow == null ||
                    hud.m_eitrText == null) return;
                try { Create(hud); }
                catch (Exception exception)
                {
                    Destroy(); failedHud = hud;
                    Debug.LogWarning("Improved Magic Shield: native resource HUD could not be cloned. Shield mechanics remain active. " + exception);
                    return;
                }
            }
            // Activity state is updated only on ticks that reach this line, and the row stays
            // inactive while fully faded.
            visibility.alpha = HudPolicy.Alpha(ShieldActivity.QuietTime(player, shield, remaining));
            root.gameObject.SetActive(visibility.alpha > 0f);
            // Lower desired protection per segment lengthens the complete bar.
            var width = HudPolicy.Width(capacity, protectionPerSegment);
            // Example: width 76.8 makes the frame 92.8 wide.
            root.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width + BorderWidth);
            // Content-fit the caption of a short frame, without changing its progress geometry.
            var textWidth = text.GetPreferredValues(HudPolicy.Text(capacity, capacity)).x + 8f;
            text.rectTransform.SetSizeWithCurrentAnchors(
                RectTransform.Axis.Horizontal, Mathf.Max(width, textWidth));
            text.text = HudPolicy.Text(remaining, capacity);
            var fill = HudPolicy.Fraction(remaining, capacity);
            // Both bars receive the same normalized fill, so they move together.
            fast.SetMaxValue(1f); slow.SetMaxValue(1f);
            fast.SetValue(fill); slow.SetValue(fill);
            fast.SetWidth(width);
            slow.SetWidth(width);
            fast.SetColor(new Color(0.68f, 0.35f, 0.90f, 1f));
        }

        /// <summary>
        /// Requires the Eitr bars and text to share a subtree under the Eitr root. Any failure
        /// throws to Tick, which destroys the partial clone.
        /// </summary>
        void Create(Hud hud)
        {
            // Clone the closest common ancestor of the Eitr bars and text.
            var ancestor = hud.m_eitrBarFast.transform; Transform deepest = null;
            // IsChildOf includes the node itself, so this stops at the lowest ancestor holding the
            // fast bar, the slow bar and the text.
            for (; ancestor != null; ancestor = ancestor.parent)
                if (hud.m_eitrBarSlow.transform.IsChildOf(ancestor) && hud.m_eitrText.transform.IsChildOf(ancestor)) { deepest = ancestor; break; }
            if (deepest == null || !deepest.IsChildOf(hud.m_eitrBarRoot.transform))
                throw new InvalidOperationException("Eitr resource visuals no longer share an expected subtree.");
            var go = new GameObject("ImprovedMagicShield.ResourceBar", typeof(RectTransform));
            // Kept inactive while it is built, so the cloned components do not start before they
            // are configured.
            go.SetActive(false);
            root = go.transform as RectTransform;
            root.SetParent(hud.m_rootObject.transform, false);
            // Anchored at the bottom center and raised by RowHeight.
            root.anchorMin = root.anchorMax = new Vector2(.5f, 0f);
            root.pivot = new Vector2(.5f, .5f);
            root.anchoredPosition = new Vector2(0, RowHeight);
            root.sizeDelta = new Vector2(hud.m_eitrBarRoot.rect.width, hud.m_eitrBarRoot.rect.height);
            visibility = go.AddComponent<CanvasGroup>();
            visibility.interactable = visibility.blocksRaycasts = false;
            visual = UnityEngine.Object.Instantiate(deepest.gameObject, root, false).transform as RectTransform;
            visual.anchoredPosition = Vector2.zero; visual.localScale = Vector3.one; visual.localRotation = Quaternion.identity;
            fast = MapClone(hud.m_eitrBarFast, deepest, visual);
            slow = MapClone(hud.m_eitrBarSlow, deepest, visual);
            text = MapClone(hud.m_eitrText, deepest, visual);
            // Centered, unwrapped text that overflows its rect lets the caption extend past a
            // short frame.
            text.enableAutoSizing = false;
            text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            text.overflowMode = TMPro.TextOverflowModes.Overflow;
            text.alignment = TMPro.TextAlignmentOptions.Center;
            text.rectTransform.anchorMin = new Vector2(.5f, text.rectTransform.anchorMin.y);
            text.rectTransform.anchorMax = new Vector2(.5f, text.rectTransform.anchorMax.y);
            text.rectTransform.pivot = new Vector2(.5f, text.rectTransform.pivot.y);
            text.rectTransform.anchoredPosition = new Vector2(0, text.rectTransform.anchoredPosition.y);
            // Copied native behaviours other than graphics and bars are disabled so they cannot
            // drive the clone.
            foreach (var component in visual.GetComponentsInChildren<Behaviour>(true))
                if (!(component is Graphic) && !(component is GuiBar)) component.enabled = false;
            foreach (var graphic in visual.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            visual.gameObject.SetActive(true);
            // Activate the exact source instances this controller consumes.
            fast.gameObject.SetActive(true); slow.gameObject.SetActive(true); text.gameObject.SetActive(true);
            // Snap to new values rather than animate them.
            fast.m_smoothDrain = fast.m_smoothFill = false;
            owner = hud;
        }

        // Map the source component's exact sibling path into the clone.
        static T MapClone<T>(T original, Transform source, Transform clone) where T : Component
        {
            // Records sibling indices from the original up to the source, then pops them to
            // descend the clone. Example: child 2 of child 0 of the source is pushed as 2, 0, then
            // popped as 0, then 2. This needs the clone to keep the source's child order.
            var path = new Stack<int>();
            for (var node = original.transform; node != source; node = node.parent)
            {
                // Reaching null means the original was not under the source.
                if (node == null) throw new InvalidOperationException("Native HUD reference escaped its visual subtree.");
                path.Push(node.GetSiblingIndex());
            }
            while (path.Count > 0) clone = clone.GetChild(path.Pop());
            var value = clone.GetComponent<T>();
            if (value == null) throw new InvalidOperationException("A cloned native resource component is missing.");
            return value;
        }

        void Hide() { if (root != null) root.gameObject.SetActive(false); }
        /// <summary>
        /// Clearing owner makes the next Tick rebuild the clone. failedHud is kept, so a Hud that
        /// failed is not cloned again.
        /// </summary>
        internal void Destroy()
        {
            if (root != null) { root.gameObject.SetActive(false); UnityEngine.Object.Destroy(root.gameObject); }
            root = visual = null; fast = slow = null; text = null; visibility = null; owner = null;
        }
    }
}
