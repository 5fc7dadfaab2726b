// Stand-in for UnityEngine's Transform, RectTransform and RectTransformUtility: not Unity; positions and rects are computed from parent rect, anchors, pivot, sizeDelta and anchoredPosition as Unity does (no rotation).
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPositionValue;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentValue;
            set => SetParent(value, true);
        }

        public int childCount => children.Count;
        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException from the list, whereas Unity
        /// throws a UnityException saying the child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => children[index];

        public virtual Vector3 localPosition
        {
            get => localPositionValue;
            set => localPositionValue = value;
        }

        public Vector3 lossyScale
        {
            get
            {
                var s = localScale;
                if (parentValue == null) return s;
                var p = parentValue.lossyScale;
                return new Vector3(s.x * p.x, s.y * p.y, s.z * p.z);
            }
        }

        /// <summary>World position of the pivot.</summary>
        public Vector3 position
        {
            get
            {
                var local = localPosition;
                if (parentValue == null) return local;
                var ps = parentValue.lossyScale;
                var pp = parentValue.position;
                return new Vector3(pp.x + local.x * ps.x, pp.y + local.y * ps.y, pp.z + local.z * ps.z);
            }
            set
            {
                if (parentValue == null) { localPosition = value; return; }
                var ps = parentValue.lossyScale;
                var pp = parentValue.position;
                localPosition = new Vector3(Div(value.x - pp.x, ps.x), Div(value.y - pp.y, ps.y), Div(value.z - pp.z, ps.z));
            }
        }

        private static float Div(float a, float b) => b == 0 ? 0 : a / b;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // Unity refuses to make a transform the child of its own descendant, but this stub has
            // no such check.
            if (newParent == parentValue) return;
            bool wasActive = gameObject.activeInHierarchy;
            var world = position;
            if (parentValue != null) parentValue.children.Remove(this);
            else Host.RemoveRoot(gameObject);
            parentValue = newParent;
            if (newParent != null) newParent.children.Add(this);
            else Host.AddRoot(gameObject);
            // Only the world position is kept. Unity also keeps world rotation and scale by
            // changing localScale, whereas here localScale stays the same, so lossyScale follows
            // the new parent.
            if (worldPositionStays) position = world;
            foreach (var t in SelfAndDescendants().ToList())
                foreach (var b in t.gameObject.components.OfType<MonoBehaviour>().ToList())
                    if (b.awoken) Host.SendMessage(b, "OnTransformParentChanged");
            if (wasActive != gameObject.activeInHierarchy) gameObject.PropagateActive(gameObject.activeInHierarchy);
        }

        internal void AttachTo(Transform newParent)
        {
            parentValue = newParent;
            newParent.children.Add(this);
        }

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in children.ToList())
                foreach (var d in c.SelfAndDescendants())
                    yield return d;
        }

        internal virtual void CopyGeometry(Transform source)
        {
            localPositionValue = source.localPositionValue;
            localScale = source.localScale;
        }

        internal void TakeOver(Transform old)
        {
            parentValue = old.parentValue;
            if (parentValue != null) parentValue.children[parentValue.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var c in children) c.parentValue = this;
            old.children.Clear();
            localPositionValue = old.localPositionValue;
            localScale = old.localScale;
            old.destroyed = true;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>A root canvas fills the screen, as an overlay canvas does.</summary>
        private bool IsScreenRoot => !(parentValue is RectTransform) && gameObject.GetComponent<Canvas>() != null;

        /// <summary>The parent's rect in the parent's local space (relative to its pivot).</summary>
        private Rect ParentRect => parentValue is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        public Rect rect
        {
            get
            {
                Vector2 size;
                if (IsScreenRoot) size = new Vector2(Screen.width, Screen.height) / ScaleFactor;
                else
                {
                    var pr = ParentRect;
                    size = new Vector2(pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private float ScaleFactor
        {
            get
            {
                var canvas = gameObject.GetComponent<Canvas>();
                return canvas != null && canvas.scaleFactor > 0 ? canvas.scaleFactor : 1f;
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (IsScreenRoot) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
                var pr = ParentRect;
                float ax = pr.xMin + pr.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x);
                float ay = pr.yMin + pr.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y);
                return new Vector3(ax + anchoredPosition.x, ay + anchoredPosition.y, localPositionValue.z);
            }
            set
            {
                if (IsScreenRoot) return;
                var pr = ParentRect;
                float ax = pr.xMin + pr.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x);
                float ay = pr.yMin + pr.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y);
                anchoredPosition = new Vector2(value.x - ax, value.y - ay);
                localPositionValue = new Vector3(0, 0, value.z);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var pr = ParentRect;
            var sd = sizeDelta;
            if (axis == Axis.Horizontal) sd.x = size - pr.width * (anchorMax.x - anchorMin.x);
            else sd.y = size - pr.height * (anchorMax.y - anchorMin.y);
            sizeDelta = sd;
        }

        /// <summary>The rect's corners in world (screen) space.</summary>
        internal Rect WorldRect
        {
            get
            {
                var r = rect;
                var p = position;
                var s = lossyScale;
                return new Rect(p.x + r.x * s.x, p.y + r.y * s.y, r.width * s.x, r.height * s.y);
            }
        }

        internal override void CopyGeometry(Transform source)
        {
            base.CopyGeometry(source);
            if (source is RectTransform r)
            {
                anchorMin = r.anchorMin; anchorMax = r.anchorMax; anchoredPosition = r.anchoredPosition;
                sizeDelta = r.sizeDelta; pivot = r.pivot;
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Overlay canvases only: screen space is world space.</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var p = rect.position;
            var s = rect.lossyScale;
            localPoint = new Vector2(s.x == 0 ? 0 : (screenPoint.x - p.x) / s.x, s.y == 0 ? 0 : (screenPoint.y - p.y) / s.y);
            return true;
        }
    }
}
