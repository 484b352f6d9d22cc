/*
 * Shows each nearby character's remaining magic-shield protection next to its enemy health bar.
 * Tick runs at most every 0.1 s and works in two ways: the owning client reads the shield and
 * publishes protection, capacity, sample time, publisher and activity time to the character's ZDO,
 * while other clients read those values back and keep only fresh ones. Tick also rebuilds a pool
 * of Label entries keyed by character. PrepareFrame filters that pool for the main camera and
 * places a cloned TextMeshPro label inside the native HUD through ShieldLabelAnchor when it can.
 * Otherwise it queues screen positions that Draw paints with IMGUI in the same frame's repaint.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ImprovedMagicShield;

/// <summary>
/// Locates a character's native enemy HUD root through the EnemyHud huds dictionary and the
/// entries' gui field, caches that root's Name and Health transforms and canvas, and owns at most
/// one cloned text label parented to that root.
/// </summary>
internal sealed class ShieldLabelAnchor
{
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly FieldInfo hudsField = typeof(EnemyHud).GetField("m_huds", Fields);
    private static readonly FieldInfo guiField = typeof(EnemyHud).GetNestedType("HudData", BindingFlags.NonPublic)?.GetField("m_gui", Fields);
    /// <summary>
    /// The HUD root the cached transforms and clone belong to; compared by reference in TryEdge to
    /// detect a new root.
    /// </summary>
    private GameObject cachedRoot;
    private RectTransform name;
    private RectTransform health;
    private Canvas canvas;
    private TMP_Text label;
    /// <summary>
    /// Shared four-element buffer that every GetWorldCorners call in Include and IncludeLocal
    /// writes into.
    /// </summary>
    private readonly Vector3[] corners = new Vector3[4];

    internal bool HasNativeLabel => label != null;

    internal void SetAlpha(float alpha) { if (label != null) label.color = new Color(0.85f, 0.65f, 1f, alpha); }
    internal void Hide() { if (label != null) label.gameObject.SetActive(false); }

    /// <summary>
    /// The object is deactivated first because Object.Destroy only takes effect later in the frame,
    /// so the label disappears at once.
    /// </summary>
    internal void Dispose()
    {
        if (label != null) { label.gameObject.SetActive(false); UnityEngine.Object.Destroy(label.gameObject); }
        label = null;
    }

    /// <summary>
    /// TryEdge validates the HUD and refreshes the cache first, so cachedRoot and name are current
    /// before cloning. Any failure hides the clone and returns false, which lets PrepareFrame fall
    /// back to IMGUI.
    /// </summary>
    internal bool TryRender(Character character, bool aboveName, float remaining, int scale, int offset)
    {
        if (!TryEdge(character, aboveName, out Vector2 edge, out float uiScale)) { Hide(); return false; }
        if (name == null || name.GetComponent<TMP_Text>() is not {} source) { Hide(); return false; }
        if (label == null)
        {
            // Clone one complete native label: renderer, material/atlas, shader, RectTransform and TMP component.
            GameObject go = UnityEngine.Object.Instantiate(source.gameObject, cachedRoot.transform, false);
            go.name = "ImprovedMagicShield.Protection";
            label = go.GetComponent<TMP_Text>();
            // Every non-Graphic Behaviour on the clone and its children is disabled, so only
            // graphics stay active; the label itself is then forced enabled.
            foreach (Behaviour child in go.GetComponentsInChildren<Behaviour>(true)) if (child is not Graphic) child.enabled = false;
            label.enabled = true; label.raycastTarget = false; label.enableAutoSizing = false;
            label.textWrappingMode = TextWrappingModes.NoWrap; label.overflowMode = TextOverflowModes.Overflow;
            label.alignment = TextAlignmentOptions.Center; label.color = new Color(0.85f, 0.65f, 1f);
        }

        // The bounds use root local space and cover the same rects that TryEdge just measured in
        // screen space. TryEdge's infinite-bottom check therefore guarantees at least one rect is
        // included here.
        float left = float.PositiveInfinity, right = float.NegativeInfinity, bottom = float.PositiveInfinity, top = float.NegativeInfinity;
        IncludeLocal(name, ref left, ref right, ref bottom, ref top);
        if (!aboveName) IncludeLocal(health, ref left, ref right, ref bottom, ref top);
        // Scale is a percentage clamped to 50–300, for example 150 gives fontSize 30 and height
        // 60, and 20 is raised to 50, giving 10.
        float fontSize = 20f * Mathf.Clamp(scale, 50, 300) / 100f, height = fontSize * 2f;
        label.fontSize = fontSize;
        label.text = DisplayPolicy.WholeProtection(remaining).ToString();
        RectTransform rect = label.rectTransform;
        Vector2 center = new Vector2(0.5f, 0.5f); rect.pivot = center; rect.anchorMax = rect.anchorMin = center;
        rect.localScale = Vector3.one; rect.localRotation = Quaternion.identity;
        // The box is at least 300 local units wide and grows with the measured width.
        rect.sizeDelta = new Vector2(Mathf.Max(300f, right - left), height);
        // The centre sits 4 units plus half the height beyond the edge, so with top 10 and height
        // 60 above the name, y = 10 + 4 + 30 = 44, then offset is added.
        rect.localPosition = new Vector3((left + right) * .5f, (aboveName ? top + 4f + height * .5f : bottom - 4f - height * .5f) + offset, 0f);
        label.gameObject.SetActive(true);
        return true;
    }

    private void IncludeLocal(RectTransform rect, ref float left, ref float right, ref float bottom, ref float top)
    {
        // Missing or inactive rects leave the bounds unchanged.
        if (rect == null || !rect.gameObject.activeInHierarchy) return;
        rect.GetWorldCorners(corners);
        foreach (Vector3 corner in corners)
        {
            // Corners are converted to cachedRoot local space, the same space as the clone's
            // localPosition, because the clone is a child of cachedRoot.
            Vector3 local = cachedRoot.transform.InverseTransformPoint(corner);
            left = Mathf.Min(left, local.x); right = Mathf.Max(right, local.x);
            bottom = Mathf.Min(bottom, local.y); top = Mathf.Max(top, local.y);
        }
    }

    internal bool TryLowerEdge(Character character, out Vector2 edge, out float uiScale) => TryEdge(character, false, out edge, out uiScale);
    internal bool TryUpperNameEdge(Character character, out Vector2 edge, out float uiScale) => TryEdge(character, true, out edge, out uiScale);
    /// <summary>
    /// Returns the health bar only while the HUD is valid and the bar is active; otherwise it
    /// returns null, which is what the outline receives.
    /// </summary>
    internal RectTransform VisibleHealth(Character character) => TryEdge(character, false, out _, out _) && health != null && health.gameObject.activeInHierarchy ? health : null;

    private bool TryEdge(Character character, bool aboveName, out Vector2 edge, out float uiScale)
    {
        edge = Vector2.zero;
        uiScale = 1f;
        // Bosses always fail, as does a missing field from the reflection lookups.
        if (EnemyHud.instance == null || character.IsBoss() || hudsField == null || guiField == null) return false;
        if (hudsField.GetValue(EnemyHud.instance) is not System.Collections.IDictionary huds || !huds.Contains(character)) return false;
        if (guiField.GetValue(huds[character]) is not GameObject root || !root.activeInHierarchy) return false;
        // A new root disposes the old clone, which lives under the previous root, and finds Name
        // and Health again by child name.
        if (root != cachedRoot)
        {
            Dispose();
            cachedRoot = root;
            name = root.transform.Find("Name") as RectTransform;
            health = root.transform.Find("Health") as RectTransform;
            canvas = root.GetComponentInParent<Canvas>();
        }

        // Overlay canvases project with a null camera; other render modes use the canvas's world
        // camera.
        Camera camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        float left = float.PositiveInfinity, right = float.NegativeInfinity, bottom = float.PositiveInfinity, top = float.NegativeInfinity;
        Include(name, camera, ref left, ref right, ref bottom, ref top);
        if (!aboveName) Include(health, camera, ref left, ref right, ref bottom, ref top);
        // An infinite bottom means neither rect contributed; NaN rejects a bad projection.
        if (float.IsInfinity(bottom) || float.IsNaN(bottom)) return false;
        // Screen pixels with a bottom-left origin, horizontally centred on the measured rects.
        edge = new Vector2((left + right) * .5f, aboveName ? top : bottom);
        if (canvas != null) uiScale = Mathf.Max(0.5f, canvas.scaleFactor);
        return true;
    }

    private void Include(RectTransform rect, Camera camera, ref float left, ref float right, ref float bottom, ref float top)
    {
        if (rect == null || !rect.gameObject.activeInHierarchy) return;
        rect.GetWorldCorners(corners);
        foreach (Vector3 corner in corners)
        {
            Vector2 point = RectTransformUtility.WorldToScreenPoint(camera, corner);
            left = Mathf.Min(left, point.x); right = Mathf.Max(right, point.x);
            bottom = Mathf.Min(bottom, point.y); top = Mathf.Max(top, point.y);
        }
    }
}

internal sealed class ShieldLabels
{
    /// <summary>
    /// The ZDO keys are hashed with GetStableHashCode, so every client derives the same integers
    /// from the same strings.
    /// </summary>
    private static readonly int protectionKey = "Belbevel.ImprovedMagicShield.Protection".GetStableHashCode();
    private static readonly int sampleKey = "Belbevel.ImprovedMagicShield.SampleTime".GetStableHashCode();
    private static readonly int publisherKey = "Belbevel.ImprovedMagicShield.Publisher".GetStableHashCode();
    private static readonly int activityKey = "Belbevel.ImprovedMagicShield.ActivityTime".GetStableHashCode();
    private static readonly int capacityKey = "Belbevel.ImprovedMagicShield.Capacity".GetStableHashCode();
    private static readonly int capacitySampleKey = "Belbevel.ImprovedMagicShield.CapacitySampleTime".GetStableHashCode();
    /// <summary>
    /// Views this client owns and has written positive protection for, so their value can be zeroed
    /// when the shield ends or on Clear.
    /// </summary>
    private readonly HashSet<ZNetView> published = new HashSet<ZNetView>();
    private readonly List<Label> labels = new List<Label>();
    /// <summary>
    /// IMGUI fallback entries that are valid only for preparedFrame and preparedCamera.
    /// </summary>
    private readonly List<ScreenLabel> frameLabels = new List<ScreenLabel>();
    private int preparedFrame = -1;
    private Camera preparedCamera;
    private float nextTick;
    private GUIStyle style;

    private sealed class Label
    {
        internal Character Character;
        internal readonly ShieldLabelAnchor Anchor = new ShieldLabelAnchor();
        internal readonly ShieldHealthOutline Outline = new ShieldHealthOutline();
        internal void Dispose() { Anchor.Dispose(); Outline.Dispose(); }
        internal void Hide() { Anchor.Hide(); Outline.Hide(); }
    }

    private struct ScreenLabel
    {
        internal Label Label;
        internal Vector3 Position;
        internal float Gap;
        internal float UiScale;
        internal bool AboveName;
    }

    internal void Tick(bool enabled, bool show, bool showOutline = false)
    {
        // Disabling or losing the network clears everything, including zeroing published
        // protection.
        if (!enabled || ZNet.instance == null) { Clear(); return; }
        // Hiding runs on every call, before the throttle, so turning display off takes effect
        // immediately.
        if (!show && !showOutline) { ReleaseLabels(); ClearFrame(); }
        if (!showOutline) foreach (Label label in labels) label.Outline.Hide();
        if (!show) foreach (Label label in labels) label.Anchor.Hide();
        // The throttle uses unscaled time, so time scale or pause does not change the 0.1 s rate.
        if (Time.unscaledTime < nextTick) return;
        nextTick = Time.unscaledTime + 0.1f;
        // Reuse the existing pool which is keyed by character.
        Dictionary<Character, Label> existing = new Dictionary<Character, Label>();
        foreach (Label label in labels) existing[label.Character] = label;
        labels.Clear();
        double now = ZNet.instance.GetTimeSeconds();
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character == null) continue;
            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) continue;
            ZDO zdo = view.GetZDO();
            float remaining;
            SE_Shield ownerShield = null;
            if (view.IsOwner())
            {
                ownerShield = ShieldRefresh.FindShield(character);
                remaining = ownerShield == null ? 0f : ShieldRefresh.Remaining(ownerShield);
                if (remaining > 0f)
                {
                    float capacity = ShieldRefresh.Capacity(ownerShield);
                    // The absolute time of the last activity in milliseconds, for example now
                    // 1000.0 s and quiet time 2.5 s give 997500.
                    long activity = (long)((now - ShieldActivity.QuietTime(character, ownerShield, remaining)) * 1000);
                    // The owner republishes on the first publish, on a changed value or capacity,
                    // on a sample older than 0.5 s, on an ownership change, or on activity drift
                    // of at least 50 ms. Remote freshness checks therefore see a recent sample
                    // while the shield lasts.
                    if (!published.Contains(view) || zdo.GetFloat(protectionKey, 0f) != remaining
                        || zdo.GetFloat(capacityKey, 0f) != capacity
                        || now - zdo.GetLong(sampleKey, 0L) / 1000.0 >= 0.5
                        || zdo.GetLong(publisherKey, 0L) != zdo.GetOwner()
                        || Math.Abs(zdo.GetLong(activityKey, -1L) - activity) >= 50)
                    {
                        zdo.Set(protectionKey, remaining); zdo.Set(capacityKey, capacity); zdo.Set(sampleKey, (long)(now * 1000));
                        // The capacity sample time equals the sample time, which
                        // ProtectionFraction on other clients checks to pair capacity with the
                        // same sample.
                        zdo.Set(capacitySampleKey, (long)(now * 1000));
                        zdo.Set(publisherKey, zdo.GetOwner());
                        zdo.Set(activityKey, activity);
                        published.Add(view);
                    }
                }
                else if (published.Remove(view)) zdo.Set(protectionKey, 0f);
            }
            else
            {
                remaining = zdo.GetFloat(protectionKey, 0f);
                // Stale remote values skip the character entirely, so no label is kept for it.
                if (!DisplayPolicy.IsFresh(remaining, zdo.GetLong(sampleKey, 0L) / 1000.0,
                    now, zdo.GetLong(publisherKey, 0L), zdo.GetOwner())) continue;
            }
            // The local player never gets a label.
            if ((show || showOutline) && remaining > 0f && character != Player.m_localPlayer)
            {
                if (!existing.TryGetValue(character, out Label label)) label = new Label { Character = character };
                labels.Add(label);
                existing.Remove(character);
            }
        }
        foreach (Label stale in existing.Values) stale.Dispose();
        // Views that were destroyed or lost ownership are dropped without being zeroed, since this
        // client no longer writes their ZDO.
        published.RemoveWhere(view => view == null || !view.IsValid() || !view.IsOwner());
    }

    internal void Clear()
    {
        ReleaseLabels(); ClearFrame();
        foreach (ZNetView view in published) if (view != null && view.IsValid() && view.IsOwner()) view.GetZDO().Set(protectionKey, 0f);
        // Resetting nextTick makes the next enabled Tick run immediately.
        published.Clear(); nextTick = 0f; ShieldActivity.Clear();
    }

    private void ClearFrame() { frameLabels.Clear(); preparedFrame = -1; preparedCamera = null; }
    private void ReleaseLabels() { foreach (Label label in labels) label.Dispose(); labels.Clear(); }
    private static bool CanShow()
    {
        Player player = Player.m_localPlayer;
        return ZNet.instance != null && player != null && !player.IsDead() && !player.IsTeleporting() && !player.InCutscene()
            && (Hud.instance == null || Hud.instance.IsVisible());
    }

    /// <summary>
    /// Uses the same owner-or-ZDO split as Tick, but evaluated live each frame. The owner branch
    /// also rejects infinite protection.
    /// </summary>
    private static bool TryProtection(Character character, out float remaining)
    {
        remaining = 0f;
        if (character == null || character == Player.m_localPlayer || character.IsDead()) return false;
        if (character is Player peer && peer.IsTeleporting()) return false;
        ZNetView view = character.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return false;
        if (view.IsOwner())
        {
            SE_Shield shield = ShieldRefresh.FindShield(character);
            remaining = shield == null ? 0f : ShieldRefresh.Remaining(shield);
            return remaining > 0f && !float.IsInfinity(remaining);
        }
        ZDO zdo = view.GetZDO();
        remaining = zdo.GetFloat(protectionKey, 0f);
        return DisplayPolicy.IsFresh(remaining, zdo.GetLong(sampleKey, 0L) / 1000.0,
            ZNet.instance.GetTimeSeconds(), zdo.GetLong(publisherKey, 0L), zdo.GetOwner());
    }

    private static bool TryDisplay(Character character, out float remaining, out float alpha)
    {
        alpha = 0f;
        if (!TryProtection(character, out remaining)) return false;
        ZNetView view = character.GetComponent<ZNetView>();
        // Owners derive alpha from live quiet time; other clients use the published activity
        // timestamp.
        if (view.IsOwner())
            alpha = HudPolicy.Alpha(ShieldActivity.QuietTime(character, ShieldRefresh.FindShield(character), remaining));
        else
            alpha = DisplayPolicy.SnapshotAlpha(view.GetZDO().GetLong(activityKey, -1L) / 1000.0,
                ZNet.instance.GetTimeSeconds());
        return true;
    }

    private static float ProtectionFraction(Character character, float remaining)
    {
        ZNetView view = character.GetComponent<ZNetView>();
        float capacity;
        if (view.IsOwner())
        {
            SE_Shield shield = ShieldRefresh.FindShield(character);
            capacity = shield == null ? 0f : ShieldRefresh.Capacity(shield);
        }
        else
        {
            ZDO zdo = view.GetZDO();
            // A capacity from a different sample, or one never written (-1 against a sample
            // default of 0), yields fraction 0.
            if (zdo.GetLong(capacitySampleKey, -1L) != zdo.GetLong(sampleKey, 0L)) return 0f;
            capacity = zdo.GetFloat(capacityKey, 0f);
        }
        return DisplayPolicy.ProtectionFraction(remaining, capacity);
    }

    internal void PrepareFrame(Camera camera, bool show, int scale = 100, int verticalOffset = 0, bool showOutline = false)
    {
        // Only the main camera prepares a frame, and each call discards the previous frame's
        // fallback list.
        if (camera == null || camera != Utils.GetMainCamera()) return;
        ClearFrame();
        if ((!show && !showOutline) || !CanShow())
        {
            foreach (Label candidate in labels) candidate.Hide();
            return;
        }
        preparedFrame = Time.frameCount;
        preparedCamera = camera;
        foreach (Label label in labels)
        {
            if (!TryProtection(label.Character, out float protectionRemaining)) { label.Hide(); continue; }
            Vector3 topPoint = label.Character.GetTopPoint() + Vector3.up * 0.3f;
            // Characters beyond 60 m (squared 3600) are hidden.
            if ((topPoint - camera.transform.position).sqrMagnitude > 60f * 60f)
            {
                label.Hide();
                continue;
            }
            Vector3 position = Utils.WorldToScreenPointScaled(camera, topPoint);
            // Points behind the camera (z ≤ 0) or outside the screen are hidden.
            if (position.z <= 0 || position.x < 0 || position.x > Screen.width || position.y < 0 || position.y > Screen.height)
            {
                label.Hide();
                continue;
            }
            // The outline is drawn independently of the number, so it can show while the number is
            // off or fully faded.
            if (showOutline) label.Outline.Render(label.Anchor.VisibleHealth(label.Character),
                ProtectionFraction(label.Character, protectionRemaining));
            else label.Outline.Hide();
            if (!show || !TryDisplay(label.Character, out float remaining, out float alpha) || alpha <= 0f) { label.Anchor.Hide(); continue; }

            float gap = 8f;
            // Players and objects whose name begins with Skeleton_Friendly get the number above
            // their name; others get it below name and health.
            bool upperName = label.Character is Player || label.Character.gameObject.name.StartsWith("Skeleton_Friendly", StringComparison.Ordinal);
            if (label.Anchor.TryRender(label.Character, upperName, remaining, scale, verticalOffset))
            {
                label.Anchor.SetAlpha(alpha);
                continue;
            }
            // A character that already has a clone gets no IMGUI fallback, so the two paths never
            // both show it.
            if (label.Anchor.HasNativeLabel) continue;
            float uiScale = 1f;
            Vector2 edge;
            // When the HUD edge is available, the fallback anchors to it with a gap of 4 px times
            // the UI scale; otherwise it uses the projected top point with an 8 px gap.
            if (upperName ? label.Anchor.TryUpperNameEdge(label.Character, out edge, out uiScale)
                : label.Anchor.TryLowerEdge(label.Character, out edge, out uiScale))
            {
                position.x = edge.x; position.y = edge.y; gap = 4f * uiScale;
            }
            frameLabels.Add(new ScreenLabel { Label = label, Position = position, Gap = gap, UiScale = uiScale, AboveName = upperName });
        }
    }

    // IMGUI must be called during OnGUI.
    internal void Draw(int scale, int verticalOffset = 0)
    {
        // Draw only acts on Repaint and only when PrepareFrame ran this frame for the same main
        // camera, so positions match the current view.
        if (Event.current == null || Event.current.type != EventType.Repaint || !CanShow() || preparedFrame != Time.frameCount ||
            preparedCamera == null || preparedCamera != Utils.GetMainCamera()) return;
        // The style is created lazily because GUI.skin is only usable inside OnGUI.
        style ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
        style.fontSize = Mathf.RoundToInt(20f * Mathf.Clamp(scale, 50, 300) / 100f);
        Color previous = GUI.color;
        try
        {
            foreach (ScreenLabel screenLabel in frameLabels)
            {
                // Protection and alpha are re-read at draw time, so the text is current even
                // though positions came from PrepareFrame.
                if (!TryDisplay(screenLabel.Label.Character, out float remaining, out float alpha) || alpha <= 0f) continue;
                Vector3 position = screenLabel.Position;
                string text = DisplayPolicy.WholeProtection(remaining).ToString();
                float width = style.CalcSize(new GUIContent(text)).x + 12f;
                float height = style.fontSize * 2f;
                // IMGUI's y grows downward, hence the flip, for example height 1080, y 700, gap 4,
                // box 40, above name: 380 − 4 − 40 = 336.
                float topY = Screen.height - position.y + (screenLabel.AboveName ? -screenLabel.Gap - height : screenLabel.Gap);
                // A positive offset moves the text up, scaled by the HUD canvas factor.
                topY -= verticalOffset * screenLabel.UiScale;
                Rect r = new Rect(position.x - width / 2f, topY, width, height);
                style.normal.textColor = Color.black;
                GUI.color = new Color(previous.r, previous.g, previous.b, previous.a * alpha);
                // A black copy offset by one pixel is drawn first as a shadow under the coloured
                // text.
                GUI.Label(new Rect(r.x + 1f, r.y + 1f, width, height), text, style);
                style.normal.textColor = new Color(0.85f, 0.65f, 1f);
                GUI.Label(r, text, style);
            }
        }
        finally { GUI.color = previous; }
    }
}
