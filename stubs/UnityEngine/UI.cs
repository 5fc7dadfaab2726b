// Stand-in for UnityEngine.UI (uGUI: Graphic, Image, RawImage, Text, Selectable, Button, Slider, LayoutElement, AspectRatioFitter, CanvasScaler, GraphicRaycaster): not Unity; nothing is drawn, raycasts test rects.
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        private static Material defaultGraphicMaterial;
        public static Material defaultMaterial => defaultGraphicMaterial ??= new Material { name = "Default UI Material" };

        private Material materialValue;
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public virtual Material material { get => materialValue != null ? materialValue : defaultMaterial; set => materialValue = value; }
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest active, enabled Canvas above (or on) the graphic, as Unity caches it.</summary>
        public Canvas canvas
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (t.GetComponent<Canvas>() is Canvas c && c.isActiveAndEnabled) return c;
                return null;
            }
        }

        /// <summary>False when an enabled CanvasGroup on the graphic or above does not block raycasts.</summary>
        internal bool GroupsAllowRaycast()
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.gameObject.components.OfType<CanvasGroup>())
                    if (!g.destroyed && g.enabled && !g.blocksRaycasts) return false;
            return true;
        }
    }

    public class Text : Graphic
    {
        public virtual string text { get; set; } = "";
    }

    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    /// <summary>Takes pointer down (so a press stops at it, as in Unity); nothing is selected or tinted here.</summary>
    public class Selectable : UIBehaviour, IPointerDownHandler
    {
        /// <summary>The target graphic as an Image: the graphic on the same object, as Unity fills targetGraphic in Awake.</summary>
        public Image image => GetComponent<Graphic>() as Image;

        /// <summary>Every enabled CanvasGroup above lets interaction through.</summary>
        public virtual bool IsInteractable()
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.gameObject.components.OfType<CanvasGroup>())
                    if (!g.destroyed && g.enabled && !g.interactable) return false;
            return true;
        }

        public virtual void OnPointerDown(PointerEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A left click invokes onClick when the button is active, enabled and interactable.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }
    }

    public class Slider : Selectable { }

    public class LayoutElement : UIBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
    }

    [ExecuteAlways]
    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        private AspectMode aspectModeValue;
        private float aspectRatioValue = 1f;

        public AspectMode aspectMode { get => aspectModeValue; set { aspectModeValue = value; UpdateRect(); } }
        public float aspectRatio { get => aspectRatioValue; set { aspectRatioValue = Mathf.Clamp(value, 0.001f, 1000f); UpdateRect(); } }

        protected override void OnEnable() => UpdateRect();
        protected virtual void Update() => UpdateRect();

        /// <summary>As Unity's FitInParent (the mode the scripts use): the anchors stretch over the parent and one axis shrinks by sizeDelta to the ratio.</summary>
        private void UpdateRect()
        {
            if (!IsActive() || aspectModeValue != AspectMode.FitInParent || !(transform is RectTransform rt) || !(rt.parent is RectTransform parent)) return;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.anchoredPosition = Vector2.zero;
            var size = parent.rect.size;
            var sizeDelta = Vector2.zero;
            if (size.y * aspectRatioValue < size.x) sizeDelta.x = size.y * aspectRatioValue - size.x;
            else sizeDelta.y = size.x / aspectRatioValue - size.y;
            rt.sizeDelta = sizeDelta;
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour { }

    /// <summary>Hits the graphics of its canvas (and of nested canvases that have no raycaster of their own) under the point.</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        private Canvas Canvas => GetComponent<Canvas>();

        public override int sortOrderPriority => Canvas != null ? Canvas.rootCanvas.sortingOrder : int.MinValue;
        public override int renderOrderPriority
        {
            get
            {
                var root = Canvas != null ? Canvas.rootCanvas.gameObject : null;
                var roots = Host.Roots;
                for (int i = 0; i < roots.Count; i++) if (roots[i] == root) return i;
                return int.MinValue;
            }
        }

        /// <summary>The raycaster a graphic answers to: the first active one on its canvas or on a canvas above.</summary>
        private static GraphicRaycaster Owner(Graphic g)
        {
            for (var t = g.canvas != null ? g.canvas.transform : null; t != null; t = t.parent)
            {
                var c = t.GetComponent<Canvas>();
                if (c == null || !c.isActiveAndEnabled) continue;
                if (t.GetComponent<GraphicRaycaster>() is GraphicRaycaster r && r.IsActive()) return r;
            }
            return null;
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = Canvas;
            if (canvas == null || !canvas.isActiveAndEnabled) return;
            var root = canvas.rootCanvas;
            // As Unity: an overlay canvas takes only events on the display it is shown on (the host's pointer is on the main one)
            if (root.targetDisplay != 0) return;
            var all = root.GetComponentsInChildren<Graphic>(false);
            for (int depth = all.Length - 1; depth >= 0; depth--)
            {
                var g = all[depth];
                if (!g.isActiveAndEnabled || !g.raycastTarget || Owner(g) != this) continue;
                if (!g.rectTransform.WorldRect.Contains(eventData.position) || !g.GroupsAllowRaycast()) continue;
                resultAppendList.Add(new RaycastResult { gameObject = g.gameObject, module = this, index = resultAppendList.Count, depth = depth, sortingOrder = root.sortingOrder });
            }
        }
    }
}
