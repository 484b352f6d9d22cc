// Stand-in for the Unity engine's transforms (not the engine itself): the hierarchy, local and world
// positions, and RectTransform's plain layout geometry (anchors, pivot, size, offsets, corners).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform parentTransform;
        private readonly List<Transform> children = new List<Transform>();
        private Vector3 position3;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        public virtual Vector3 localPosition { get => position3; set => position3 = value; }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A transform with no parent gives 0 in this stub; Unity returns its index among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);
        /// <summary>
        /// Only an exact name among direct children matches here; Unity's Find also takes a
        /// slash-separated path and walks down it.
        /// </summary>
        public Transform Find(string name) => children.Find(child => child.name == name);

        public bool IsChildOf(Transform ancestor)
        {
            for (var node = this; node != null; node = node.parentTransform)
                if (node == ancestor) return true;
            return false;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
            if (newParent != null && gameObject.activeInHierarchy) GameObject.Wake(gameObject);
        }

        /// <summary>
        /// Read-only in this stub, whereas Unity's rotation can also be set.
        /// </summary>
        public Quaternion rotation => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            var local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            var unrotated = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }

        // A new transform with this one's local values and no parent or children, for Instantiate.
        internal virtual Transform CopyLocal() =>
            new Transform { position3 = position3, localScale = localScale, localRotation = localRotation };
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f), anchoredPosition;
        private float z;

        private Rect ParentRect => parent is RectTransform rect ? rect.rect : default;

        public Rect rect
        {
            get
            {
                var area = ParentRect;
                float width = area.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = area.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        // The pivot's anchor reference point in the parent's rectangle.
        private Vector2 AnchorPoint
        {
            get
            {
                var area = ParentRect;
                return new Vector2(area.x + area.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x),
                    area.y + area.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
            }
        }

        public override Vector3 localPosition
        {
            get { var point = AnchorPoint + anchoredPosition; return new Vector3(point.x, point.y, z); }
            set { anchoredPosition = (Vector2)value - AnchorPoint; z = value.z; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var area = ParentRect;
            if (axis == Axis.Horizontal) sizeDelta.x = size - area.width * (anchorMax.x - anchorMin.x);
            else sizeDelta.y = size - area.height * (anchorMax.y - anchorMin.y);
        }

        // Bottom left, top left, top right, bottom right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            var area = rect;
            corners[0] = TransformPoint(new Vector3(area.x, area.y, 0f));
            corners[1] = TransformPoint(new Vector3(area.x, area.y + area.height, 0f));
            corners[2] = TransformPoint(new Vector3(area.x + area.width, area.y + area.height, 0f));
            corners[3] = TransformPoint(new Vector3(area.x + area.width, area.y, 0f));
        }

        internal override Transform CopyLocal() => new RectTransform
        {
            anchorMin = anchorMin, anchorMax = anchorMax, pivot = pivot, sizeDelta = sizeDelta,
            anchoredPosition = anchoredPosition, z = z, localScale = localScale, localRotation = localRotation
        };
    }

    public static class RectTransformUtility
    {
        // Overlay canvases lay out in screen pixels, so without a camera a world point is a screen point.
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint) =>
            camera == null ? (Vector2)worldPoint : (Vector2)camera.WorldToScreenPoint(worldPoint);
    }
}
