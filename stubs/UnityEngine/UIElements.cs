// Stand-in for UnityEngine.UIElements (UI Toolkit): not Unity; an element tree with names, classes and inline styles, a simple flex layout for worldBound, picking, event dispatch (trickle-down, target, bubble-up), mouse capture, Label/Button/TextField, a virtualised ListView and UIDocument; the host's pointer for it is StandIn.Host at the bottom.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using StandIn;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }
    public enum Position { Relative, Absolute }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum DisplayStyle { Flex, None }
    public enum Direction { Horizontal, Vertical }
    public enum SortDirection { Ascending, Descending }
    public enum SelectionType { None, Single, Multiple }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    // ---- style values: keyword Undefined means "the value is set"; any other keyword leaves the property unset ----
    public struct Length
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        internal float Resolve(float parentSize) => unit == LengthUnit.Percent ? parentSize * value / 100f : value;
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    internal interface IStyleKeyword { StyleKeyword keyword { get; set; } }

    public interface IStyleValue<T>
    {
        T value { get; set; }
        StyleKeyword keyword { get; set; }
    }

    public struct StyleLength : IStyleValue<Length>, IStyleKeyword
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat : IStyleValue<float>, IStyleKeyword
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleEnum<T> : IStyleValue<T>, IStyleKeyword where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public struct StyleColor : IStyleValue<Color>, IStyleKeyword
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = Color.clear; keyword = k; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public interface IStyle
    {
        StyleEnum<Position> position { get; set; }
        StyleLength left { get; set; }
        StyleLength right { get; set; }
        StyleLength top { get; set; }
        StyleLength bottom { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<TextAnchor> unityTextAlign { get; set; }
        StyleEnum<Overflow> overflow { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleFloat opacity { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleColor color { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderLeftColor { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderTopColor { get; set; }
        StyleColor borderBottomColor { get; set; }
        StyleLength fontSize { get; set; }
        StyleEnum<FontStyle> unityFontStyleAndWeight { get; set; }
    }

    /// <summary>The inline style: what was set reads back; what was not reads with keyword Null, as in Unity.</summary>
    internal sealed class InlineStyle : IStyle
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        private T Get<T>([CallerMemberName] string property = null) where T : struct
        {
            if (values.TryGetValue(property, out var v)) return (T)v;
            object unset = default(T);
            ((IStyleKeyword)unset).keyword = StyleKeyword.Null;
            return (T)unset;
        }

        private void Set<T>(T value, [CallerMemberName] string property = null) => values[property] = value;

        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(); set => Set(value); }
        public StyleLength left { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength right { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength top { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength bottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength width { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength height { get => Get<StyleLength>(); set => Set(value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(); set => Set(value); }
        public StyleFloat flexGrow { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat flexShrink { get => Get<StyleFloat>(); set => Set(value); }
        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Set(value); }
        public StyleEnum<TextAnchor> unityTextAlign { get => Get<StyleEnum<TextAnchor>>(); set => Set(value); }
        public StyleEnum<Overflow> overflow { get => Get<StyleEnum<Overflow>>(); set => Set(value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(); set => Set(value); }
        public StyleLength marginLeft { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginRight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginTop { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginBottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingLeft { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingRight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingTop { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingBottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleFloat opacity { get => Get<StyleFloat>(); set => Set(value); }
        public StyleColor backgroundColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor color { get => Get<StyleColor>(); set => Set(value); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderTopWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleColor borderLeftColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderRightColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderTopColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderBottomColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleLength fontSize { get => Get<StyleLength>(); set => Set(value); }
        public StyleEnum<FontStyle> unityFontStyleAndWeight { get => Get<StyleEnum<FontStyle>>(); set => Set(value); }
    }

    public interface ITransform
    {
        Vector3 position { get; set; }
        Quaternion rotation { get; set; }
        Vector3 scale { get; set; }
    }

    internal sealed class ElementTransform : ITransform
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 scale { get; set; } = Vector3.one;
    }

    // ---- events ----
    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; private set; }
        public bool bubbles { get; protected set; } = true;
        public bool tricklesDown { get; protected set; } = true;
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }
        public long timestamp { get; } = (long)(Time.realtimeSinceStartup * 1000);
        public void StopPropagation() => isPropagationStopped = true;
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }
        public void PreventDefault() => isDefaultPrevented = true;
        public void Dispose() { }
        internal virtual void SetCurrentTarget(VisualElement element) => currentTarget = element;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; internal set; }
        public string pointerType { get; internal set; } = "mouse";
        public Vector3 position { get; internal set; }
        /// <summary>The position relative to currentTarget's worldBound, updated as the event propagates.</summary>
        public Vector3 localPosition { get; internal set; }
        public Vector3 deltaPosition { get; internal set; }
        public int button { get; internal set; } = -1;
        public int pressedButtons { get; internal set; }
        public int clickCount { get; internal set; }

        internal override void SetCurrentTarget(VisualElement element)
        {
            base.SetCurrentTarget(element);
            if (element == null) return;
            var b = element.worldBound;
            localPosition = new Vector3(position.x - b.x, position.y - b.y, position.z);
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public PointerEnterEvent() { bubbles = false; tricklesDown = false; } }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; tricklesDown = false; } }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Registration
        {
            public Type type;
            public Delegate callback;
            public Action<EventBase> invoke;
            public bool trickleDown;
        }

        private List<Registration> callbacks;

        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase<T>, new()
        {
            if (callback == null) return;
            callbacks ??= new List<Registration>();
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            if (callbacks.Any(r => r.type == typeof(T) && r.trickleDown == trickle && r.callback.Equals(callback))) return;
            callbacks.Add(new Registration { type = typeof(T), callback = callback, invoke = e => callback((T)e), trickleDown = trickle });
        }

        public void UnregisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase<T>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            callbacks?.RemoveAll(r => r.type == typeof(T) && r.trickleDown == trickle && r.callback.Equals(callback));
        }

        public abstract void SendEvent(EventBase e);

        // phase: 0 trickle-down (ancestors), 1 at target (all), 2 bubble-up (ancestors)
        internal bool HasCallbacks(Type type, int phase) =>
            callbacks != null && callbacks.Any(r => r.type == type && (phase == 1 || r.trickleDown == (phase == 0)));

        internal void Invoke(EventBase evt, int phase)
        {
            foreach (var r in callbacks.ToList())
            {
                if (r.type != evt.GetType() || (phase != 1 && r.trickleDown != (phase == 0)) || !callbacks.Contains(r)) continue;
                // Unity logs an exception thrown by a callback and goes on with the dispatch.
                try { r.invoke(evt); }
                catch (Exception ex) { Host.ReportException(ex); }
                if (evt.isImmediatePropagationStopped) break;
            }
        }
    }

    internal static class UIEvents
    {
        /// <summary>Trickle-down through the ancestors (root first), the target, then bubble-up (parent first); the path is fixed before any callback runs.</summary>
        internal static void Dispatch(EventBase evt, VisualElement target)
        {
            evt.target ??= target;
            var t = evt.target as VisualElement ?? target;
            var path = new List<VisualElement>();
            for (var a = t.parent; a != null; a = a.parent) path.Add(a);
            if (evt.tricklesDown)
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--) Call(path[i], evt, 0);
            if (!evt.isPropagationStopped) Call(t, evt, 1);
            if (evt.bubbles)
                foreach (var a in path)
                {
                    if (evt.isPropagationStopped) break;
                    Call(a, evt, 2);
                }
            evt.SetCurrentTarget(null);
        }

        private static void Call(VisualElement e, EventBase evt, int phase)
        {
            if (!e.HasCallbacks(evt.GetType(), phase)) return;
            evt.SetCurrentTarget(e);
            e.Invoke(evt, phase);
        }
    }

    // ---- the element tree ----
    public interface IPanel
    {
        VisualElement visualTree { get; }
        VisualElement Pick(Vector2 point);
    }

    /// <summary>The one runtime panel (as with one PanelSettings): every enabled UIDocument's root is a child of its visualTree, ordered by sortingOrder.</summary>
    internal sealed class RuntimePanel : IPanel
    {
        public VisualElement visualTree { get; }

        public RuntimePanel()
        {
            visualTree = new VisualElement { name = "PanelSettings", pickingMode = PickingMode.Ignore };
            visualTree.panelOfRoot = this;
        }

        public VisualElement Pick(Vector2 point) => UILayout.Pick(visualTree, UILayout.Bound(visualTree), point);
    }

    public class VisualElement : CallbackEventHandler
    {
        internal readonly List<VisualElement> children = new List<VisualElement>();
        private readonly List<string> classes = new List<string>();
        private readonly InlineStyle inlineStyle = new InlineStyle();
        private readonly ElementTransform elementTransform = new ElementTransform();
        internal RuntimePanel panelOfRoot;

        public string name { get; set; }
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public VisualElement parent { get; private set; }
        public IStyle style => inlineStyle;
        public ITransform transform => elementTransform;
        /// <summary>In panel space (top-left origin, y down), from the layout in UILayout.</summary>
        public Rect worldBound => UILayout.Bound(this);
        public int childCount => children.Count;
        public VisualElement this[int index] => children[index];

        public IPanel panel
        {
            get
            {
                var top = this;
                while (top.parent != null) top = top.parent;
                return top.panelOfRoot;
            }
        }

        /// <summary>The rect relative to the parent.</summary>
        public Rect layout
        {
            get
            {
                var b = worldBound;
                if (parent == null) return b;
                var p = parent.worldBound;
                return new Rect(b.x - p.x, b.y - p.y, b.width, b.height);
            }
        }

        public IEnumerable<VisualElement> Children() => children;
        public int IndexOf(VisualElement element) => children.IndexOf(element);
        public VisualElement ElementAt(int index) => children[index];
        public void Add(VisualElement child) => Insert(children.Count, child);

        public void Insert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentException("Cannot add null child");
            if (child == this || child.Contains(this)) throw new ArgumentException("Cannot insert element as its own descendant");
            if (child.parent == this && children.IndexOf(child) < index) index--;
            child.parent?.children.Remove(child); // a move, not a detach: the capture stays
            children.Insert(Math.Clamp(index, 0, children.Count), child);
            child.parent = this;
        }

        public void Remove(VisualElement element)
        {
            if (element?.parent != this) throw new ArgumentException("This VisualElement is not my child");
            element.RemoveFromHierarchy();
        }

        public void RemoveAt(int index) => Remove(children[index]);

        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent = null;
            Host.UIElementDetached(this);
        }

        public void Clear()
        {
            foreach (var child in children.ToList()) child.RemoveFromHierarchy();
        }

        public void BringToFront()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }

        public void SendToBack()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Insert(0, this);
        }

        /// <summary>True when this element is an ancestor of child; false for the element itself and for null (Unity's semantics).</summary>
        public bool Contains(VisualElement child)
        {
            for (var a = child?.parent; a != null; a = a.parent)
                if (a == this) return true;
            return false;
        }

        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !classes.Contains(className)) classes.Add(className);
        }

        public void RemoveFromClassList(string className) => classes.Remove(className);
        public bool ClassListContains(string className) => classes.Contains(className);
        public IEnumerable<string> GetClasses() => classes.ToList();
        public void ClearClassList() => classes.Clear();
        public void ToggleInClassList(string className) => EnableInClassList(className, !ClassListContains(className));

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public void MarkDirtyRepaint() { }

        /// <summary>As in Unity, an element outside a panel drops the event.</summary>
        public sealed override void SendEvent(EventBase e)
        {
            if (e == null || panel == null) return;
            UIEvents.Dispatch(e, this);
        }

        public override string ToString() => GetType().Name + " " + name;
    }

    public static class UQueryExtensions
    {
        /// <summary>The first match, depth-first, among the element itself and its descendants.</summary>
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            if (e == null) return null;
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className))) return t;
            foreach (var child in e.children)
                if (Q<T>(child, name, className) is T found) return found;
            return null;
        }

        public static VisualElement Q(this VisualElement e, string name = null, string className = null) => Q<VisualElement>(e, name, className);
    }

    /// <summary>One mouse, one capture; capturing needs the element to be in a panel; detaching it releases the capture.</summary>
    public static class MouseCaptureController
    {
        public static bool IsMouseCaptured() => Host.uiCapture != null;
        public static bool HasMouseCapture(this IEventHandler handler) => handler != null && Host.uiCapture == handler;
        public static void ReleaseMouse() => Host.uiCapture = null;

        public static void CaptureMouse(this IEventHandler handler)
        {
            if (handler is VisualElement e && e.panel != null) Host.uiCapture = e;
        }

        public static void ReleaseMouse(this IEventHandler handler)
        {
            if (handler != null && Host.uiCapture == handler) Host.uiCapture = null;
        }
    }

    public static class PointerCaptureHelper
    {
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) => pointerId == 0 && handler.HasMouseCapture();
        public static void CapturePointer(this IEventHandler handler, int pointerId) { if (pointerId == 0) handler.CaptureMouse(); }
        public static void ReleasePointer(this IEventHandler handler, int pointerId) { if (pointerId == 0) handler.ReleaseMouse(); }
    }

    // ---- controls ----
    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.UnregisterCallback(callback);
            return true;
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = string.Empty;
        public TextElement() { AddToClassList("unity-text-element"); }
    }

    public class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { this.text = text; AddToClassList("unity-label"); }
    }

    /// <summary>Unity's Clickable: a left press captures the mouse; the release fires clicked when it is over the button.</summary>
    public class Button : TextElement
    {
        private bool pressed;
        public event Action clicked;

        public Button() : this(null) { }

        public Button(Action clickEvent)
        {
            if (clickEvent != null) clicked += clickEvent;
            AddToClassList("unity-button");
            RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button != 0) return;
                pressed = true;
                if (!MouseCaptureController.IsMouseCaptured()) this.CaptureMouse();
            });
            RegisterCallback<PointerUpEvent>(e =>
            {
                if (e.button != 0) return;
                bool captured = this.HasMouseCapture();
                if (captured) this.ReleaseMouse();
                bool over = !captured || worldBound.Contains(e.position);
                bool fire = pressed && over;
                pressed = false;
                if (fire) clicked?.Invoke();
            });
        }
    }

    public class TextField : VisualElement, INotifyValueChanged<string>
    {
        private string current = string.Empty;
        public string label { get; set; }
        public bool isReadOnly { get; set; }
        public string text => current;

        public TextField() : this(null) { }
        public TextField(string label) { this.label = label; AddToClassList("unity-text-field"); }

        /// <summary>A change sends ChangeEvent&lt;string&gt; (bubbling); outside a panel it is set silently, as in Unity.</summary>
        public string value
        {
            get => current;
            set
            {
                if (current == value) return;
                var evt = ChangeEvent<string>.GetPooled(current, value);
                evt.target = this;
                SetValueWithoutNotify(value);
                SendEvent(evt);
            }
        }

        public void SetValueWithoutNotify(string newValue) => current = newValue;
    }

    public class Toggle : VisualElement { }
    public class Image : VisualElement { }

    /// <summary>
    /// Virtualised as Unity does: rows (made by makeItem) exist only for the visible range and are rebound as it scrolls.
    /// Rows are the ListView's children, each placed at fixedItemHeight intervals from its top; scrolling snaps to whole items.
    /// </summary>
    public class ListView : VisualElement
    {
        internal const string SelectedClass = "unity-collection-view__item--selected";
        private readonly List<VisualElement> rows = new List<VisualElement>();
        private readonly List<int> rowItems = new List<int>();
        private IList source;
        private Func<VisualElement> make;
        private Action<VisualElement, int> bind;
        private int first, selected = -1;
        private float itemHeight = 22;

        public Action<VisualElement, int> unbindItem { get; set; }
        public Action<VisualElement> destroyItem { get; set; }
        public SelectionType selectionType { get; set; } = SelectionType.Single;
        public event Action<IEnumerable<object>> selectionChanged;
        public event Action<IEnumerable<int>> selectedIndicesChanged;

        public ListView()
        {
            AddToClassList("unity-collection-view");
            AddToClassList("unity-list-view");
            RegisterCallback<PointerDownEvent>(OnPointerDown);
        }

        public ListView(IList itemsSource, float itemHeight = -1, Func<VisualElement> makeItem = null, Action<VisualElement, int> bindItem = null) : this()
        {
            if (itemHeight > 0) this.itemHeight = itemHeight;
            make = makeItem;
            bind = bindItem;
            this.itemsSource = itemsSource;
        }

        public Func<VisualElement> makeItem
        {
            get => make;
            set { if (value != make) { make = value; Rebuild(); } }
        }

        public Action<VisualElement, int> bindItem
        {
            get => bind;
            set { if (value != bind) { bind = value; RefreshItems(); } }
        }

        /// <summary>Assigning the same list does nothing; another list (or null) rebuilds the rows and drops a selection beyond its end.</summary>
        public IList itemsSource
        {
            get => source;
            set
            {
                if (ReferenceEquals(source, value)) return;
                source = value;
                if (selected >= Count) SetSelection(-1);
                Rebuild();
            }
        }

        public float fixedItemHeight
        {
            get => itemHeight;
            set { if (value > 0 && value != itemHeight) { itemHeight = value; RefreshItems(); } }
        }

        public int selectedIndex { get => selected; set => SetSelection(value); }
        public IEnumerable<int> selectedIndices => selected >= 0 ? new[] { selected } : Array.Empty<int>();
        public object selectedItem => selected >= 0 && selected < Count ? source[selected] : null;
        public IEnumerable<object> selectedItems => selected >= 0 ? new[] { selectedItem } : Array.Empty<object>();

        /// <summary>The item shown by the first row (the scroll position, in whole items; not Unity API).</summary>
        public int firstVisibleIndex
        {
            get => first;
            set { first = value; Sync(false); }
        }

        private int Count => source?.Count ?? 0;

        /// <summary>Clamps to -1..Count-1; a change re-marks the rows and raises selectedIndicesChanged and selectionChanged.</summary>
        public void SetSelection(int index)
        {
            int v = selectionType == SelectionType.None || Count == 0 ? -1 : Mathf.Clamp(index, -1, Count - 1);
            if (v == selected) return;
            selected = v;
            MarkSelected();
            selectedIndicesChanged?.Invoke(selectedIndices);
            selectionChanged?.Invoke(selectedItems);
        }

        public void ClearSelection() => SetSelection(-1);

        /// <summary>Destroys the rows and makes them again with makeItem, then binds them.</summary>
        public void Rebuild()
        {
            while (rows.Count > 0) DropRow(rows.Count - 1);
            Sync(true);
        }

        /// <summary>Binds every row again.</summary>
        public void RefreshItems() => Sync(true);

        public void RefreshItem(int index)
        {
            int k = index - first;
            if (k >= 0 && k < rows.Count) Bind(k, index);
        }

        /// <summary>Scrolls the least so that the item is fully visible; -1 means the last item.</summary>
        public void ScrollToItem(int index)
        {
            if (Count == 0) return;
            if (index < 0 || index >= Count) index = Count - 1;
            int full = FullyVisible();
            if (index < first) first = index;
            else if (index >= first + full) first = index - full + 1;
            Sync(false);
        }

        private int FullyVisible()
        {
            float h = worldBound.height;
            return h > 0 ? Math.Max(1, (int)(h / itemHeight)) : Math.Max(1, Count);
        }

        /// <summary>Makes, drops and binds rows for the visible range; rebind binds them all again.</summary>
        internal void Sync(bool rebind)
        {
            for (int k = rows.Count - 1; k >= 0; k--)
                if (rows[k].parent != this) { rows.RemoveAt(k); rowItems.RemoveAt(k); }
            float h = worldBound.height;
            first = Math.Clamp(first, 0, Math.Max(0, Count - FullyVisible()));
            int capacity = h > 0 ? (int)Math.Ceiling(h / itemHeight) + 1 : Count;
            int needed = Math.Max(0, Math.Min(capacity, Count - first));
            while (rows.Count > needed) DropRow(rows.Count - 1);
            while (rows.Count < needed)
            {
                var row = (make ?? (() => new Label()))();
                row.AddToClassList("unity-collection-view__item");
                row.AddToClassList("unity-list-view__item");
                rows.Add(row);
                rowItems.Add(-1);
                Add(row);
            }
            for (int k = 0; k < rows.Count; k++)
                if (rebind || rowItems[k] != first + k) Bind(k, first + k);
            MarkSelected();
        }

        private void Bind(int k, int index)
        {
            if (rowItems[k] >= 0) unbindItem?.Invoke(rows[k], rowItems[k]);
            rowItems[k] = index;
            if (bind != null) bind(rows[k], index);
            else if (rows[k] is Label label) label.text = source[index]?.ToString();
        }

        private void DropRow(int k)
        {
            var row = rows[k];
            if (rowItems[k] >= 0) unbindItem?.Invoke(row, rowItems[k]);
            destroyItem?.Invoke(row);
            rows.RemoveAt(k);
            rowItems.RemoveAt(k);
            row.RemoveFromHierarchy();
        }

        private void MarkSelected()
        {
            for (int k = 0; k < rows.Count; k++) rows[k].EnableInClassList(SelectedClass, rowItems[k] == selected && selected >= 0);
        }

        internal bool TryRowRect(VisualElement child, Rect listRect, out Rect rect)
        {
            int k = rows.IndexOf(child);
            rect = new Rect(listRect.x, listRect.y + k * itemHeight, listRect.width, itemHeight);
            return k >= 0;
        }

        // A left press that reaches the list (row handlers may stop it first) selects the row under it.
        private void OnPointerDown(PointerDownEvent e)
        {
            if (e.button != 0) return;
            for (var t = e.target as VisualElement; t != null && t != this; t = t.parent)
            {
                int k = rows.IndexOf(t);
                if (k >= 0) { SetSelection(rowItems[k]); return; }
            }
        }
    }

    /// <summary>A document: its root (position absolute, 0 on every side, picking ignored) joins the panel while enabled.</summary>
    public class UIDocument : MonoBehaviour
    {
        private VisualElement root;
        private float order;
        internal bool attached;

        public float sortingOrder
        {
            get => order;
            set { order = value; if (attached) Host.AttachDocument(this); }
        }

        public VisualElement rootVisualElement
        {
            get
            {
                if (root != null) return root;
                root = new VisualElement { name = (gameObject != null ? gameObject.name : "UIDocument") + "-container", pickingMode = PickingMode.Ignore };
                root.style.position = Position.Absolute;
                root.style.left = 0;
                root.style.top = 0;
                root.style.right = 0;
                root.style.bottom = 0;
                return root;
            }
        }

        private void OnEnable() => Host.AttachDocument(this);
        private void OnDisable() => Host.DetachDocument(this);
    }

    /// <summary>
    /// The layout behind worldBound, in panel space. The panel's tree fills the screen. Relative children stack along the parent's
    /// flexDirection: explicit size, else content size (text: 8 px a character wide, 20 high; containers: their children), plus a
    /// flexGrow share of the free space; the cross size stretches unless set; left/top (or right/bottom) then offset them.
    /// Absolute children sit at left/top (or right/bottom) of the parent, sized by width/height or by left and right.
    /// Percentages resolve against the parent. transform.position moves an element and its subtree. No shrinking, wrapping or scaling.
    /// </summary>
    internal static class UILayout
    {
        private const float CharWidth = 8f, TextHeight = 20f;

        private static bool Has(StyleLength s) => s.keyword == StyleKeyword.Undefined;
        private static float Px(StyleLength s, float basis) => Has(s) ? s.value.Resolve(basis) : 0f;
        private static float F(StyleFloat s, float dflt = 0f) => s.keyword == StyleKeyword.Undefined ? s.value : dflt;
        private static T E<T>(StyleEnum<T> s, T dflt) where T : struct, IConvertible => s.keyword == StyleKeyword.Undefined ? s.value : dflt;

        internal static bool Displayed(VisualElement e) => E(e.style.display, DisplayStyle.Flex) != DisplayStyle.None;
        private static bool Absolute(VisualElement e) => E(e.style.position, Position.Relative) == Position.Absolute;
        private static FlexDirection Dir(VisualElement e) => E(e.style.flexDirection, FlexDirection.Column);
        private static bool IsRow(VisualElement e) => Dir(e) == FlexDirection.Row || Dir(e) == FlexDirection.RowReverse;

        internal static Rect Bound(VisualElement e)
        {
            for (var a = e; a != null; a = a.parent)
                if (!Displayed(a)) return new Rect(0, 0, 0, 0);
            return BoundOf(e);
        }

        private static Rect BoundOf(VisualElement e)
        {
            if (e.parent == null)
                return e.panelOfRoot != null ? new Rect(0, 0, Screen.width, Screen.height) : new Rect(0, 0, Intrinsic(e, true), Intrinsic(e, false));
            return ChildRects(e.parent, BoundOf(e.parent))[e.parent.IndexOf(e)];
        }

        /// <summary>The rects of all of p's children, p being at pr.</summary>
        internal static Rect[] ChildRects(VisualElement p, Rect pr)
        {
            var kids = p.children;
            var rects = new Rect[kids.Count];
            var ps = p.style;
            float padL = Px(ps.paddingLeft, pr.width) + F(ps.borderLeftWidth), padR = Px(ps.paddingRight, pr.width) + F(ps.borderRightWidth);
            float padT = Px(ps.paddingTop, pr.width) + F(ps.borderTopWidth), padB = Px(ps.paddingBottom, pr.width) + F(ps.borderBottomWidth);
            var c = new Rect(pr.x + padL, pr.y + padT, Math.Max(0, pr.width - padL - padR), Math.Max(0, pr.height - padT - padB));
            bool row = IsRow(p), reverse = Dir(p) == FlexDirection.RowReverse || Dir(p) == FlexDirection.ColumnReverse;
            float main = row ? c.width : c.height, cross = row ? c.height : c.width;
            var flow = new List<int>();
            var basis = new float[kids.Count];
            float used = 0, grow = 0;
            for (int i = 0; i < kids.Count; i++)
            {
                var k = kids[i];
                if (!Displayed(k)) { rects[i] = new Rect(0, 0, 0, 0); continue; }
                if (p is ListView lv && lv.TryRowRect(k, pr, out var rowRect)) { rects[i] = Moved(rowRect, k); continue; }
                if (Absolute(k)) { rects[i] = Moved(AbsoluteRect(k, pr, c), k); continue; }
                flow.Add(i);
                var size = row ? k.style.width : k.style.height;
                basis[i] = Has(size) ? Px(size, main) : Intrinsic(k, row);
                used += basis[i] + MarginSum(k, row, c.width);
                grow += Math.Max(0, F(k.style.flexGrow));
            }
            float free = main - used, at = 0;
            foreach (int i in flow)
            {
                var k = kids[i];
                var s = k.style;
                float size = Math.Max(0, basis[i] + (free > 0 && grow > 0 ? free * Math.Max(0, F(s.flexGrow)) / grow : 0));
                float ms = Px(row ? s.marginLeft : s.marginTop, c.width), me = Px(row ? s.marginRight : s.marginBottom, c.width);
                float cs = Px(row ? s.marginTop : s.marginLeft, c.width), ce = Px(row ? s.marginBottom : s.marginRight, c.width);
                var crossStyle = row ? s.height : s.width;
                float crossSize = Math.Max(0, Has(crossStyle) ? Px(crossStyle, cross) : cross - cs - ce);
                float m0 = at + ms;
                at += ms + size + me;
                if (reverse) m0 = main - m0 - size;
                var r = row ? new Rect(c.x + m0, c.y + cs, size, crossSize) : new Rect(c.x + cs, c.y + m0, crossSize, size);
                r.x += Has(s.left) ? Px(s.left, c.width) : -Px(s.right, c.width);
                r.y += Has(s.top) ? Px(s.top, c.height) : -Px(s.bottom, c.height);
                rects[i] = Moved(r, k);
            }
            return rects;
        }

        private static Rect Moved(Rect r, VisualElement e)
        {
            var t = e.transform.position;
            return new Rect(r.x + t.x, r.y + t.y, r.width, r.height);
        }

        private static float MarginSum(VisualElement e, bool horizontal, float basis) => horizontal
            ? Px(e.style.marginLeft, basis) + Px(e.style.marginRight, basis)
            : Px(e.style.marginTop, basis) + Px(e.style.marginBottom, basis);

        private static Rect AbsoluteRect(VisualElement k, Rect pr, Rect content)
        {
            var s = k.style;
            var (x, w) = AbsoluteAxis(s.left, s.right, s.width, s.marginLeft, s.marginRight, pr.x, pr.width, content.x, pr.width, () => Intrinsic(k, true));
            var (y, h) = AbsoluteAxis(s.top, s.bottom, s.height, s.marginTop, s.marginBottom, pr.y, pr.height, content.y, pr.width, () => Intrinsic(k, false));
            return new Rect(x, y, w, h);
        }

        private static (float pos, float size) AbsoluteAxis(StyleLength start, StyleLength end, StyleLength size, StyleLength mStart, StyleLength mEnd,
            float origin, float extent, float contentStart, float marginBasis, Func<float> intrinsic)
        {
            float a = Px(start, extent), b = Px(end, extent), ma = Px(mStart, marginBasis), mb = Px(mEnd, marginBasis);
            float s = Has(size) ? Px(size, extent) : Has(start) && Has(end) ? extent - a - b - ma - mb : intrinsic();
            s = Math.Max(0, s);
            float pos = Has(start) ? origin + a + ma : Has(end) ? origin + extent - b - mb - s : contentStart + ma;
            return (pos, s);
        }

        /// <summary>The content size of an element along one axis when nothing stretches it.</summary>
        private static float Intrinsic(VisualElement e, bool horizontal)
        {
            if (!Displayed(e)) return 0;
            var s = e.style;
            var size = horizontal ? s.width : s.height;
            if (Has(size)) return size.value.unit == LengthUnit.Pixel ? size.value.value : 0;
            if (e is ListView) return 0;
            float pad = horizontal
                ? Px(s.paddingLeft, 0) + Px(s.paddingRight, 0) + F(s.borderLeftWidth) + F(s.borderRightWidth)
                : Px(s.paddingTop, 0) + Px(s.paddingBottom, 0) + F(s.borderTopWidth) + F(s.borderBottomWidth);
            string text = e is TextElement te ? te.text : e is TextField tf ? tf.value : null;
            float content = text == null ? 0 : horizontal ? (text.Length) * CharWidth : TextHeight;
            bool along = IsRow(e) == horizontal;
            float sum = 0, max = 0;
            foreach (var k in e.children)
            {
                if (!Displayed(k) || Absolute(k)) continue;
                float v = Intrinsic(k, horizontal) + MarginSum(k, horizontal, 0);
                sum += v;
                max = Math.Max(max, v);
            }
            return Math.Max(content, along ? sum : max) + pad;
        }

        /// <summary>The deepest pickable element under the point: later children first, an element after its children; display None skips a
        /// subtree; overflow Hidden (and a ListView) clips its children.</summary>
        internal static VisualElement Pick(VisualElement e, Rect r, Vector2 point)
        {
            if (!Displayed(e)) return null;
            bool clips = e is ListView || E(e.style.overflow, Overflow.Visible) == Overflow.Hidden;
            if (clips && !r.Contains(point)) return null;
            if (e.children.Count > 0)
            {
                var rects = ChildRects(e, r);
                for (int i = e.children.Count - 1; i >= 0; i--)
                    if (Pick(e.children[i], rects[i], point) is VisualElement hit) return hit;
            }
            return e.pickingMode == PickingMode.Position && r.Contains(point) ? e : null;
        }
    }
}

namespace StandIn
{
    using UnityEngine;
    using UnityEngine.UIElements;

    public static partial class Host
    {
        private static RuntimePanel uiPanel;
        internal static VisualElement uiCapture;
        private static readonly List<VisualElement> uiHovered = new List<VisualElement>();
        private static readonly List<UIDocument> uiDocuments = new List<UIDocument>();
        private static VisualElement uiClickTarget;
        private static int uiPressedButtons, uiClickCount, uiLastButton = -1;
        private static float uiLastDownTime = float.NegativeInfinity;
        private static Vector2 uiLastPosition, uiLastDownPosition;
        private static bool uiUpdatesRegistered;

        internal static RuntimePanel UIPanel => uiPanel ??= new RuntimePanel();

        /// <summary>A left or other button press at a panel point (top-left origin): hover, then PointerDownEvent to the capture or the picked element.</summary>
        public static void PointerDown(Vector2 panelPosition, int button = 0)
        {
            MousePosition(new Vector2(panelPosition.x, Screen.height - panelPosition.y));
            MouseButtonDown(button);
            var picked = UpdateHover(panelPosition);
            bool repeat = button == uiLastButton && Time.realtimeSinceStartup - uiLastDownTime <= 0.5f && Vector2.Distance(panelPosition, uiLastDownPosition) < 5f;
            uiClickCount = repeat ? uiClickCount + 1 : 1;
            uiLastButton = button;
            uiLastDownTime = Time.realtimeSinceStartup;
            uiLastDownPosition = panelPosition;
            uiPressedButtons |= 1 << button;
            uiClickTarget = uiCapture ?? picked;
            SendPointer(new PointerDownEvent(), uiCapture ?? picked, panelPosition, button);
        }

        public static void PointerMove(Vector2 panelPosition)
        {
            MousePosition(new Vector2(panelPosition.x, Screen.height - panelPosition.y));
            var picked = UpdateHover(panelPosition);
            SendPointer(new PointerMoveEvent(), uiCapture ?? picked, panelPosition, -1);
        }

        /// <summary>PointerUpEvent to the capture or the picked element, then ClickEvent to the pressed element if the pointer is still over it.</summary>
        public static void PointerUp(Vector2 panelPosition, int button = 0)
        {
            MousePosition(new Vector2(panelPosition.x, Screen.height - panelPosition.y));
            MouseButtonUp(button);
            var picked = UpdateHover(panelPosition);
            uiPressedButtons &= ~(1 << button);
            SendPointer(new PointerUpEvent(), uiCapture ?? picked, panelPosition, button);
            var clickTarget = uiClickTarget;
            uiClickTarget = null;
            if (clickTarget != null && clickTarget.panel != null && clickTarget.worldBound.Contains(panelPosition))
                SendPointer(new ClickEvent(), clickTarget, panelPosition, button);
        }

        public static void Click(Vector2 panelPosition, int button = 0)
        {
            PointerDown(panelPosition, button);
            PointerUp(panelPosition, button);
        }

        private static void SendPointer<T>(T evt, VisualElement target, Vector2 position, int button) where T : PointerEventBase<T>, new()
        {
            var delta = position - uiLastPosition;
            uiLastPosition = position;
            if (target == null) return;
            evt.position = position;
            evt.deltaPosition = delta;
            evt.button = button;
            evt.pressedButtons = uiPressedButtons;
            evt.clickCount = uiClickCount;
            evt.target = target;
            UIEvents.Dispatch(evt, target);
        }

        /// <summary>Lays the lists out, picks, and sends PointerLeaveEvent to each element left (deepest first) and PointerEnterEvent to each entered (outermost first).</summary>
        private static VisualElement UpdateHover(Vector2 position)
        {
            UpdateUILayout();
            var picked = UIPanel.Pick(position);
            var chain = new List<VisualElement>();
            for (var a = picked; a != null; a = a.parent) chain.Add(a);
            var left = uiHovered.Where(e => !chain.Contains(e)).ToList();
            var entered = chain.Where(e => !uiHovered.Contains(e)).Reverse().ToList();
            uiHovered.Clear();
            uiHovered.AddRange(chain);
            foreach (var e in left)
                if (e.panel != null) SendPointer(new PointerLeaveEvent(), e, position, -1);
            foreach (var e in entered)
                if (e.panel != null) SendPointer(new PointerEnterEvent(), e, position, -1);
            return picked;
        }

        /// <summary>What Unity's panel update does before rendering: each ListView fits its rows to its current height.</summary>
        internal static void UpdateUILayout()
        {
            if (uiPanel == null) return;
            var stack = new Stack<VisualElement>();
            stack.Push(uiPanel.visualTree);
            while (stack.Count > 0)
            {
                var e = stack.Pop();
                if (e is ListView lv)
                {
                    try { lv.Sync(false); }
                    catch (Exception ex) { ReportException(ex); }
                }
                foreach (var child in e.children.ToList()) stack.Push(child);
            }
        }

        internal static void AttachDocument(UIDocument document)
        {
            var tree = UIPanel.visualTree;
            document.attached = true;
            if (!uiDocuments.Contains(document)) uiDocuments.Add(document);
            // Each Add moves the root to the end: a stable order by sortingOrder, the highest last, so in front.
            foreach (var doc in uiDocuments.OrderBy(d => d.sortingOrder).ToList()) tree.Add(doc.rootVisualElement);
            if (!uiUpdatesRegistered)
            {
                uiUpdatesRegistered = true;
                EveryFrame(() => { UpdateUILayout(); return false; });
            }
        }

        internal static void DetachDocument(UIDocument document)
        {
            document.attached = false;
            uiDocuments.Remove(document);
            document.rootVisualElement.RemoveFromHierarchy();
        }

        /// <summary>An element left the tree: it loses the mouse capture and the hover state of its subtree.</summary>
        internal static void UIElementDetached(VisualElement element)
        {
            if (uiCapture != null && (uiCapture == element || element.Contains(uiCapture))) uiCapture = null;
            uiHovered.RemoveAll(e => e == element || element.Contains(e));
            if (uiClickTarget != null && (uiClickTarget == element || element.Contains(uiClickTarget))) uiClickTarget = null;
        }

        internal static void ResetUIElements()
        {
            foreach (var doc in uiDocuments) doc.attached = false;
            uiDocuments.Clear();
            uiPanel?.visualTree.Clear();
            uiCapture = null;
            uiHovered.Clear();
            uiClickTarget = null;
            uiPressedButtons = 0;
            uiClickCount = 0;
            uiLastButton = -1;
            uiLastDownTime = float.NegativeInfinity;
            uiLastPosition = uiLastDownPosition = Vector2.zero;
            uiUpdatesRegistered = false;
        }
    }
}
