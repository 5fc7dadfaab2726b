// Stand-in for UnityEngine.EventSystems (EventSystem, raycasters, pointer event data, handler interfaces, ExecuteEvents, EventTrigger) plus the host's pointer input: not Unity; events reach handlers as Unity's StandaloneInputModule delivers them.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        internal static readonly List<EventSystem> all = new List<EventSystem>();
        public static EventSystem current => all.Count > 0 ? all[0] : null;

        protected override void OnEnable() { if (!all.Contains(this)) all.Add(this); }
        protected override void OnDisable() => all.Remove(this);

        /// <summary>Asks every active, enabled raycaster in the scene, then sorts the hits front-most first, as Unity's RaycastComparer does.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var root in Host.Roots)
                foreach (var module in root.GetComponentsInChildren<BaseRaycaster>(false))
                    if (module.IsActive()) module.Raycast(eventData, raycastResults);
            var sorted = raycastResults.OrderBy(r => r, Comparer<RaycastResult>.Create(Compare)).ToList();
            raycastResults.Clear();
            raycastResults.AddRange(sorted);
        }

        /// <summary>
        /// Unlike Unity's RaycastComparer, this does not compare the modules' event camera depth,
        /// the sortingLayer or the hit distance. Hits from different raycasters whose priorities
        /// tie fall back to sortingOrder, then depth (only within the same root raycaster), then
        /// index.
        /// </summary>
        private static int Compare(RaycastResult lhs, RaycastResult rhs)
        {
            if (lhs.module != rhs.module && lhs.module != null && rhs.module != null)
            {
                if (lhs.module.sortOrderPriority != rhs.module.sortOrderPriority) return rhs.module.sortOrderPriority.CompareTo(lhs.module.sortOrderPriority);
                if (lhs.module.renderOrderPriority != rhs.module.renderOrderPriority) return rhs.module.renderOrderPriority.CompareTo(lhs.module.renderOrderPriority);
            }
            if (lhs.sortingOrder != rhs.sortingOrder) return rhs.sortingOrder.CompareTo(lhs.sortingOrder);
            if (lhs.depth != rhs.depth && lhs.module?.rootRaycaster == rhs.module?.rootRaycaster) return rhs.depth.CompareTo(lhs.depth);
            return lhs.index.CompareTo(rhs.index);
        }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
        /// <summary>
        /// This is virtual with a null default here, but abstract in Unity, where every raycaster
        /// must supply a camera. Here enterEventCamera and pressEventCamera are null for any
        /// raycaster that does not override it.
        /// </summary>
        public virtual Camera eventCamera => null;
        public virtual int sortOrderPriority => int.MinValue;
        public virtual int renderOrderPriority => int.MinValue;
        public BaseRaycaster rootRaycaster
        {
            get
            {
                BaseRaycaster root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    if (t.GetComponent<BaseRaycaster>() is BaseRaycaster r) root = r;
                return root;
            }
        }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
        public float index;
        public int depth;
        public int sortingOrder;
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped; Unity's BaseEventData keeps it to expose
        /// selectedObject and currentInputModule, and this stub has neither.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        private GameObject pointerPressValue;
        public GameObject pointerEnter;
        public GameObject lastPress { get; private set; }
        /// <summary>The object that received the pointer down; lastPress keeps the previous one for click counting, as in Unity.</summary>
        public GameObject pointerPress
        {
            get => pointerPressValue;
            set { if (pointerPressValue == value) return; lastPress = pointerPressValue; pointerPressValue = value; }
        }
        public GameObject pointerDrag;
        public GameObject pointerClick;
        public RaycastResult pointerCurrentRaycast;
        public RaycastResult pointerPressRaycast;
        public List<GameObject> hovered = new List<GameObject>();
        public bool eligibleForClick;
        public Vector2 position;
        public Vector2 delta;
        public Vector2 pressPosition;
        public float clickTime;
        public int clickCount;
        public bool useDragThreshold = true;
        public bool dragging;
        public InputButton button;
        public Camera enterEventCamera => pointerCurrentRaycast.module?.eventCamera;
        public Camera pressEventCamera => pointerPressRaycast.module?.eventCamera;
        public bool IsPointerMoving() => delta.x * delta.x + delta.y * delta.y > 0f;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IInitializePotentialDragHandler : IEventSystemHandler { void OnInitializePotentialDrag(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (h, d) => h.OnPointerEnter((PointerEventData)d);
        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (h, d) => h.OnPointerExit((PointerEventData)d);
        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (h, d) => h.OnPointerDown((PointerEventData)d);
        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (h, d) => h.OnPointerUp((PointerEventData)d);
        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (h, d) => h.OnPointerClick((PointerEventData)d);
        public static EventFunction<IInitializePotentialDragHandler> initializePotentialDrag { get; } = (h, d) => h.OnInitializePotentialDrag((PointerEventData)d);
        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (h, d) => h.OnBeginDrag((PointerEventData)d);
        public static EventFunction<IDragHandler> dragHandler { get; } = (h, d) => h.OnDrag((PointerEventData)d);
        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (h, d) => h.OnEndDrag((PointerEventData)d);

        private static List<T> Handlers<T>(GameObject go) where T : IEventSystemHandler
        {
            var list = new List<T>();
            if (go == null || !go.activeInHierarchy) return list;
            foreach (var c in go.components.ToList())
                if (!c.destroyed && c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled)) list.Add(handler);
            return list;
        }

        /// <summary>Calls every active handler of T on the object; a handler's exception is logged and the others still run.</summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            var handlers = Handlers<T>(target);
            foreach (var h in handlers)
            {
                try { functor(h, eventData); }
                catch (Exception ex) { Host.ReportException(ex); }
            }
            return handlers.Count > 0;
        }

        /// <summary>From the object up its parents, the first one with a handler of T gets the event; returns it or null.</summary>
        public static GameObject ExecuteHierarchy<T>(GameObject root, BaseEventData eventData, EventFunction<T> callbackFunction) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, eventData, callbackFunction)) return t.gameObject;
            return null;
        }

        public static bool CanHandleEvent<T>(GameObject go) where T : IEventSystemHandler => Handlers<T>(go).Count > 0;

        public static GameObject GetEventHandler<T>(GameObject root) where T : IEventSystemHandler
        {
            for (var t = root != null ? root.transform : null; t != null; t = t.parent)
                if (CanHandleEvent<T>(t.gameObject)) return t.gameObject;
            return null;
        }
    }

    public enum EventTriggerType
    {
        PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4, Drag = 5, Drop = 6, Scroll = 7,
        UpdateSelected = 8, Select = 9, Deselect = 10, Move = 11, InitializePotentialDrag = 12, BeginDrag = 13, EndDrag = 14,
        Submit = 15, Cancel = 16
    }

    /// <summary>
    /// Only the pointer and drag interfaces are implemented. Entries for Drop, Scroll,
    /// UpdateSelected, Select, Deselect, Move, Submit and Cancel therefore never fire, unlike
    /// Unity's EventTrigger, which handles every EventTriggerType.
    /// </summary>
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
        IPointerClickHandler, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (var entry in triggers.ToList())
                if (entry.eventID == id) entry.callback?.Invoke(eventData);
        }

        public virtual void OnPointerEnter(PointerEventData eventData) => Execute(EventTriggerType.PointerEnter, eventData);
        public virtual void OnPointerExit(PointerEventData eventData) => Execute(EventTriggerType.PointerExit, eventData);
        public virtual void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);
        public virtual void OnPointerUp(PointerEventData eventData) => Execute(EventTriggerType.PointerUp, eventData);
        public virtual void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => Execute(EventTriggerType.InitializePotentialDrag, eventData);
        public virtual void OnBeginDrag(PointerEventData eventData) => Execute(EventTriggerType.BeginDrag, eventData);
        public virtual void OnDrag(PointerEventData eventData) => Execute(EventTriggerType.Drag, eventData);
        public virtual void OnEndDrag(PointerEventData eventData) => Execute(EventTriggerType.EndDrag, eventData);
    }
}

namespace StandIn
{
    using UnityEngine;
    using UnityEngine.EventSystems;

    public static partial class Host
    {
        /// <summary>One pointer data per mouse button, kept between presses as the input module keeps it (click counting).</summary>
        private static readonly Dictionary<int, PointerEventData> pointers = new Dictionary<int, PointerEventData>();

        internal static void ResetEventSystems()
        {
            EventSystem.all.Clear();
            pointers.Clear();
        }

        private static PointerEventData Pointer(int button)
        {
            if (!pointers.TryGetValue(button, out var data))
                pointers[button] = data = new PointerEventData(EventSystem.current) { button = (PointerEventData.InputButton)button };
            return data;
        }

        private static RaycastResult HitOn(GameObject target) => new RaycastResult { gameObject = target };

        /// <summary>Presses and releases a mouse button over the object (screen position, bottom-left origin), as Unity's input module does: pointer down,
        /// pointer up to the pressed object, click to the press's click handler; a second click on the same object within 0.3 s counts 2, and so on.</summary>
        public static void UiClick(GameObject target, Vector2 screenPosition, int button = 0)
        {
            Press(target, screenPosition, button);
            Release(Pointer(button), target, button);
        }

        /// <summary>Presses at from, moves in steps to to (begin drag once past the drag threshold, drag events with delta), then releases:
        /// pointer up, click only when the press receiver also took the drag and the release is over it, end drag.</summary>
        public static void UiDrag(GameObject target, Vector2 from, Vector2 to, int steps = 4, int button = 0)
        {
            Press(target, from, button);
            var data = Pointer(button);
            steps = Math.Max(1, steps);
            // Each step only sets position and delta. Unity's module runs hover processing every
            // frame, but here no enter or exit events are sent, and pointerCurrentRaycast stays
            // the press hit until the release sets it.
            for (int i = 1; i <= steps; i++)
            {
                var pos = from + (to - from) * ((float)i / steps);
                data.delta = pos - data.position;
                data.position = pos;
                MousePosition(pos);
                if (!data.IsPointerMoving() || data.pointerDrag == null) continue;
                if (!data.dragging && ShouldStartDrag(data))
                {
                    ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.beginDragHandler);
                    data.dragging = true;
                }
                if (!data.dragging) continue;
                if (data.pointerPress != data.pointerDrag)
                {
                    ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
                    data.eligibleForClick = false;
                    data.pointerPress = null;
                }
                ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.dragHandler);
            }
            var over = OverAt(to, target);
            data.pointerCurrentRaycast = over;
            Release(data, over.gameObject, button);
        }

        /// <summary>Moves the hover onto the object: exits up to the common ancestor with the previous hover, then enters from the object up to it.</summary>
        public static void UiPointerEnter(GameObject target, Vector2 screenPosition)
        {
            var data = Pointer(0);
            data.position = screenPosition;
            data.pointerCurrentRaycast = HitOn(target);
            MousePosition(screenPosition);
            HoverTo(data, target);
        }

        /// <summary>The pointer leaves the object for empty space: every hovered object gets pointer exit (the object's chain if nothing was hovered).</summary>
        public static void UiPointerExit(GameObject target, Vector2 screenPosition)
        {
            var data = Pointer(0);
            data.position = screenPosition;
            data.pointerCurrentRaycast = default;
            MousePosition(screenPosition);
            if (data.pointerEnter == null)
                for (var t = target != null ? target.transform : null; t != null; t = t.parent)
                    ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
            else HoverTo(data, null);
        }

        private static void HoverTo(PointerEventData data, GameObject newTarget)
        {
            if (newTarget == null || data.pointerEnter == null)
            {
                foreach (var go in data.hovered.ToList()) ExecuteEvents.Execute(go, data, ExecuteEvents.pointerExitHandler);
                data.hovered.Clear();
                if (newTarget == null) { data.pointerEnter = null; return; }
            }
            if (data.pointerEnter == newTarget && newTarget != null) return;
            GameObject common = null;
            for (var t = data.pointerEnter != null ? data.pointerEnter.transform : null; t != null && common == null; t = t.parent)
                for (var n = newTarget.transform; n != null; n = n.parent)
                    if (n == t) { common = t.gameObject; break; }
            for (var t = data.pointerEnter != null ? data.pointerEnter.transform : null; t != null && t.gameObject != common; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerExitHandler);
                data.hovered.Remove(t.gameObject);
            }
            data.pointerEnter = newTarget;
            for (var t = newTarget.transform; t != null && t.gameObject != common; t = t.parent)
            {
                ExecuteEvents.Execute(t.gameObject, data, ExecuteEvents.pointerEnterHandler);
                data.hovered.Add(t.gameObject);
            }
        }

        /// <summary>Past the event system's default pixelDragThreshold of 10, unless the handler turned the threshold off.</summary>
        private static bool ShouldStartDrag(PointerEventData data)
        {
            var d = data.pressPosition - data.position;
            // The threshold is fixed at 10 pixels because this stub's EventSystem has no
            // pixelDragThreshold; in Unity that value can be changed per event system.
            return !data.useDragThreshold || d.x * d.x + d.y * d.y >= 100f;
        }

        /// <summary>
        /// Unlike StandaloneInputModule, the press changes neither selection nor hover. The
        /// selected object is not deselected, and pointer enter and exit come only from
        /// UiPointerEnter and UiPointerExit.
        /// </summary>
        private static void Press(GameObject target, Vector2 screenPosition, int button)
        {
            var data = Pointer(button);
            MousePosition(screenPosition);
            data.position = screenPosition;
            data.delta = Vector2.zero;
            data.eligibleForClick = true;
            data.dragging = false;
            data.useDragThreshold = true;
            data.pressPosition = screenPosition;
            data.pointerCurrentRaycast = data.pointerPressRaycast = HitOn(target);
            var newPressed = ExecuteEvents.ExecuteHierarchy(target, data, ExecuteEvents.pointerDownHandler);
            var newClick = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
            if (newPressed == null) newPressed = newClick;
            float time = Time.realtimeSinceStartup;
            data.clickCount = newPressed == data.lastPress && time - data.clickTime < 0.3f ? data.clickCount + 1 : 1;
            data.pointerPress = newPressed;
            data.pointerClick = newClick;
            data.clickTime = time;
            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(target);
            if (data.pointerDrag != null) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.initializePotentialDrag);
        }

        /// <summary>
        /// Unlike StandaloneInputModule, a release after a drag sends no drop event up the
        /// hierarchy of the object under the pointer. The hover is also not moved to that object
        /// afterwards.
        /// </summary>
        private static void Release(PointerEventData data, GameObject currentOver, int button)
        {
            MousePosition(data.position);
            MouseButtonUp(button);
            if (data.pointerPress != null) ExecuteEvents.Execute(data.pointerPress, data, ExecuteEvents.pointerUpHandler);
            var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(currentOver);
            if (data.pointerClick != null && data.pointerClick == clickHandler && data.eligibleForClick)
                ExecuteEvents.Execute(data.pointerClick, data, ExecuteEvents.pointerClickHandler);
            data.eligibleForClick = false;
            data.pointerPress = null;
            data.pointerClick = null;
            if (data.pointerDrag != null && data.dragging) ExecuteEvents.Execute(data.pointerDrag, data, ExecuteEvents.endDragHandler);
            data.dragging = false;
            data.pointerDrag = null;
        }

        /// <summary>What the pointer is over at a point: the front-most raycast hit when raycasters exist, else the fallback if its rect holds the point.</summary>
        private static RaycastResult OverAt(Vector2 screenPosition, GameObject fallback)
        {
            var es = EventSystem.current;
            if (es != null && Roots.Any(r => r.GetComponentsInChildren<BaseRaycaster>(false).Any(m => m.IsActive())))
            {
                var hits = new List<RaycastResult>();
                es.RaycastAll(new PointerEventData(es) { position = screenPosition }, hits);
                return hits.Count > 0 ? hits[0] : default;
            }
            if (fallback == null) return default;
            bool inside = !(fallback.transform is RectTransform rt) || rt.WorldRect.Contains(screenPosition);
            return inside ? HitOn(fallback) : default;
        }
    }
}
