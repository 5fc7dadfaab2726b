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
        public int depth => canvas == null ? -1 : canvas.rootCanvas.GetComponentsInChildren<Graphic>(false).ToList().IndexOf(this);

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

        public virtual void SetAllDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetLayoutDirty() { }

        /// <summary>False when an enabled CanvasGroup on the graphic or above does not block raycasts.</summary>
        internal bool GroupsAllowRaycast()
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.gameObject.components.OfType<CanvasGroup>())
                    if (!g.destroyed && g.enabled && !g.blocksRaycasts) return false;
            return true;
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; } = TextAnchor.UpperLeft;
        public bool supportRichText { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler
    {
        private Graphic targetGraphicValue;
        public bool interactable { get; set; } = true;
        /// <summary>The assigned graphic, else the graphic on the same object (Unity fills it in Awake).</summary>
        public Graphic targetGraphic { get => targetGraphicValue != null ? targetGraphicValue : GetComponent<Graphic>(); set => targetGraphicValue = value; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        protected bool isPointerInside { get; private set; }
        protected bool isPointerDown { get; private set; }

        /// <summary>interactable, and every enabled CanvasGroup above lets interaction through.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.gameObject.components.OfType<CanvasGroup>())
                    if (!g.destroyed && g.enabled && !g.interactable) return false;
            return true;
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) isPointerDown = false;
        }

        public virtual void OnPointerEnter(PointerEventData eventData) => isPointerInside = true;
        public virtual void OnPointerExit(PointerEventData eventData) => isPointerInside = false;
        public virtual void Select() { if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject); }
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

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        private float valueField;
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public float value { get => valueField; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float v = Mathf.Clamp(input, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
            if (valueField == v) return;
            valueField = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1f;
        public virtual float minHeight { get; set; } = -1f;
        public virtual float preferredWidth { get; set; } = -1f;
        public virtual float preferredHeight { get; set; } = -1f;
        public virtual float flexibleWidth { get; set; } = -1f;
        public virtual float flexibleHeight { get; set; } = -1f;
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

        /// <summary>As Unity: Fit/Envelope stretch the anchors over the parent and shrink (or grow) one axis by sizeDelta to the ratio.</summary>
        private void UpdateRect()
        {
            if (!IsActive() || !(transform is RectTransform rt)) return;
            switch (aspectModeValue)
            {
                case AspectMode.WidthControlsHeight:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.width / aspectRatioValue);
                    break;
                case AspectMode.HeightControlsWidth:
                    rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.height * aspectRatioValue);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    if (!(rt.parent is RectTransform parent)) break;
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.anchoredPosition = Vector2.zero;
                    var size = parent.rect.size;
                    var sizeDelta = Vector2.zero;
                    if ((size.y * aspectRatioValue < size.x) ^ (aspectModeValue == AspectMode.FitInParent))
                        sizeDelta.y = size.x / aspectRatioValue - size.y;
                    else
                        sizeDelta.x = size.y * aspectRatioValue - size.x;
                    rt.sizeDelta = sizeDelta;
                    break;
            }
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
    }

    /// <summary>Hits the graphics of its canvas (and of nested canvases that have no raycaster of their own) under the point.</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public bool ignoreReversedGraphics { get; set; } = true;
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
            // As Unity: an overlay canvas takes only events on the display it is shown on
            if (root.targetDisplay != eventData.displayIndex) return;
            var all = root.GetComponentsInChildren<Graphic>(false);
            var hits = new List<(Graphic g, int depth)>();
            for (int depth = 0; depth < all.Length; depth++)
            {
                var g = all[depth];
                if (!g.isActiveAndEnabled || !g.raycastTarget || Owner(g) != this) continue;
                if (!g.rectTransform.WorldRect.Contains(eventData.position) || !g.GroupsAllowRaycast()) continue;
                hits.Add((g, depth));
            }
            foreach (var (g, depth) in hits.OrderByDescending(h => h.depth))
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject, module = this, distance = 0, index = resultAppendList.Count, depth = depth,
                    sortingOrder = root.sortingOrder, screenPosition = eventData.position, displayIndex = root.targetDisplay
                });
        }
    }
}
