// Stand-in for the Unity engine's UI, TextMesh Pro and immediate-mode GUI (not a renderer): canvases,
// graphics, images, masks and texts keep their settings; GUI.Label records what it would draw.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public Camera worldCamera;
        public float scaleFactor = 1f;
        public float referencePixelsPerUnit = 100f;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool interactable = true, blocksRaycasts = true;
    }

    public enum EventType { Repaint = 7 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type;
    }

    public sealed class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        // Estimated from the text's length: about half the font size per character, 0 meaning 13.
        public Vector2 CalcSize(GUIContent content)
        {
            var size = fontSize > 0 ? fontSize : 13;
            return new Vector2(content.text.Length * size * 0.55f, size * 1.3f);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public struct DrawnLabel
        {
            public Rect position;
            public string text;
            public Color textColor, color;
        }

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        // What the last frame's OnGUI drew, in order.
        public static readonly List<DrawnLabel> drawn = new List<DrawnLabel>();

        /// <summary>
        /// Records every call whatever Event.current.type is, whereas Unity's GUI.Label only draws
        /// during Repaint.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) =>
            drawn.Add(new DrawnLabel { position = position, text = text, textColor = style.normal.textColor, color = color });
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        public bool fillCenter = true;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public sealed class RectMask2D : MonoBehaviour
    {
        public Vector2Int softness;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextAlignmentOptions { Left, Center, Right }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public float fontSize = 36f;
        public bool enableAutoSizing;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public TextAlignmentOptions alignment;

        // Estimated from the text's length: about half the font size per character.
        public Vector2 GetPreferredValues(string value) => new Vector2(value.Length * fontSize * 0.55f, fontSize * 1.2f);
    }
}
