// Stand-in for UnityEngine.UIElements (UI Toolkit): not Unity; an element tree with names, classes and inline styles, a simple flex layout for worldBound, picking, event dispatch (target, bubble-up), mouse capture, Label/Button/TextField, a virtualised ListView and UIDocument; the host's pointer for it is StandIn.Host at the bottom.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using StandIn;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates a small part of Unity's UI Toolkit for a host that runs without Unity. Elements
    /// keep inline styles in a dictionary keyed by property name, and UILayout works out an
    /// element's rect on each call by walking up to the panel, so worldBound and picking are
    /// recomputed every time. The host's PointerDown, PointerMove and PointerUp first update hover
    /// and pick the element under the point. They then hand a pointer event to the mouse capture,
    /// or else to the picked element, through UIEvents, which visits the target and then its
    /// ancestors. Enabled UIDocuments hang their roots on one shared RuntimePanel. After the first
    /// attach, a per-frame callback makes each ListView fit its rows to its height.
    /// </summary>
    public enum PickingMode { Position, Ignore }
    public enum Position { Relative, Absolute }
    public enum Overflow { Visible, Hidden }
    public enum WhiteSpace { Normal, NoWrap }
    public enum FlexDirection { Column, Row }
    public enum Direction { Horizontal, Vertical }
    public enum SortDirection { Ascending, Descending }
    public enum SelectionType { None, Single, Multiple }
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }

    // ---- style values (pixels only): keyword Undefined means "the value is set"; any other keyword leaves the property unset ----
    public struct Length
    {
        public float value { get; set; }
        public Length(float value) { this.value = value; }
    }

    internal interface IStyleKeyword { StyleKeyword keyword { get; set; } }

    public struct StyleLength : IStyleKeyword
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) { value = new Length(v); keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
    }

    public struct StyleFloat : IStyleKeyword
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct StyleEnum<T> : IStyleKeyword where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
    }

    public struct StyleColor : IStyleKeyword
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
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
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleColor borderRightColor { get; set; }
        StyleColor borderBottomColor { get; set; }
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
        public StyleFloat borderRightWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleColor borderRightColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleColor borderBottomColor { get => Get<StyleColor>(); set => Set(value); }
    }

    public interface ITransform
    {
        Quaternion rotation { get; set; }
    }

    /// <summary>
    /// The rotation is only stored here: worldBound and picking ignore it. Unity's worldBound is
    /// the bounding box of the element after its transform.
    /// </summary>
    internal sealed class ElementTransform : ITransform
    {
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    // ---- events ----
    public interface IEventHandler { }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public abstract class EventBase
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public bool bubbles { get; protected set; } = true;
        public bool isPropagationStopped { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public Vector3 position { get; internal set; }
        public int button { get; internal set; } = -1;
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public PointerLeaveEvent() { bubbles = false; } }

    /// <summary>
    /// Carries only newValue, while Unity's ChangeEvent also has previousValue.
    /// </summary>
    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; internal set; }
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private List<(Type type, Delegate callback, Action<EventBase> invoke)> callbacks;

        /// <summary>
        /// Unlike Unity, there is no TrickleDown argument and no trickle-down phase. A callback
        /// runs only when its element is the target, or an ancestor during bubbling.
        /// </summary>
        public void RegisterCallback<T>(EventCallback<T> callback) where T : EventBase<T>, new()
        {
            if (callback == null) return;
            callbacks ??= new List<(Type, Delegate, Action<EventBase>)>();
            if (callbacks.Any(r => r.type == typeof(T) && r.callback.Equals(callback))) return;
            callbacks.Add((typeof(T), callback, e => callback((T)e)));
        }

        internal void Invoke(EventBase evt)
        {
            if (callbacks == null) return;
            foreach (var r in callbacks.ToList())
            {
                if (r.type != evt.GetType()) continue;
                // Unity logs an exception thrown by a callback and goes on with the dispatch.
                try { r.invoke(evt); }
                catch (Exception ex) { Host.ReportException(ex); }
            }
        }
    }

    internal static class UIEvents
    {
        /// <summary>The target, then bubble-up through the ancestors (parent first); the path is fixed before any callback runs.</summary>
        internal static void Dispatch(EventBase evt, VisualElement target)
        {
            evt.target = target;
            var path = new List<VisualElement> { target };
            if (evt.bubbles)
                for (var a = target.parent; a != null; a = a.parent) path.Add(a);
            foreach (var e in path)
            {
                if (evt.isPropagationStopped) break;
                evt.currentTarget = e;
                e.Invoke(evt);
            }
            evt.currentTarget = null;
        }
    }

    // ---- the element tree ----
    public interface IPanel
    {
        VisualElement Pick(Vector2 point);
    }

    /// <summary>The one runtime panel (as with one PanelSettings): every enabled UIDocument's root is a child of its visualTree.</summary>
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
        internal RuntimePanel panelOfRoot;

        public string name { get; set; }
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public VisualElement parent { get; private set; }
        public IStyle style { get; } = new InlineStyle();
        public ITransform transform { get; } = new ElementTransform();
        /// <summary>In panel space (top-left origin, y down), from the layout in UILayout.</summary>
        public Rect worldBound => UILayout.Bound(this);

        public IPanel panel
        {
            get
            {
                var top = this;
                while (top.parent != null) top = top.parent;
                return top.panelOfRoot;
            }
        }

        public IEnumerable<VisualElement> Children() => children;

        /// <summary>Adds the child at the end; a child of another parent moves here (a move, not a detach: the capture stays).</summary>
        public void Add(VisualElement child)
        {
            if (child == null) throw new ArgumentException("Cannot add null child");
            if (child == this || child.Contains(this)) throw new ArgumentException("Cannot insert element as its own descendant");
            child.parent?.children.Remove(child);
            children.Add(child);
            child.parent = this;
        }

        /// <summary>
        /// No DetachFromPanelEvent is sent here, unlike Unity when an element leaves a panel.
        /// </summary>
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

        /// <summary>As in Unity, an element outside a panel drops the event.</summary>
        public void SendEvent(EventBase e)
        {
            if (e != null && panel != null) UIEvents.Dispatch(e, this);
        }
    }

    public static class UQueryExtensions
    {
        /// <summary>The first match, depth-first, among the element itself and its descendants.</summary>
        public static T Q<T>(this VisualElement e, string name = null) where T : VisualElement
        {
            if (e == null) return null;
            if (e is T t && (name == null || e.name == name)) return t;
            foreach (var child in e.children)
                if (Q<T>(child, name) is T found) return found;
            return null;
        }
    }

    /// <summary>One mouse, one capture; capturing needs the element to be in a panel; detaching it releases the capture.</summary>
    public static class MouseCaptureController
    {
        public static bool IsMouseCaptured() => Host.uiCapture != null;
        public static bool HasMouseCapture(this IEventHandler handler) => handler != null && Host.uiCapture == handler;

        public static void CaptureMouse(this IEventHandler handler)
        {
            // The capture changes without the MouseCaptureOutEvent and MouseCaptureEvent that
            // Unity sends to the old and new capturing elements.
            if (handler is VisualElement e && e.panel != null) Host.uiCapture = e;
        }

        public static void ReleaseMouse(this IEventHandler handler)
        {
            if (handler != null && Host.uiCapture == handler) Host.uiCapture = null;
        }
    }

    // ---- controls ----
    public interface INotifyValueChanged<T> { }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = string.Empty;
    }

    public class Label : TextElement { }

    /// <summary>Unity's Clickable: a left press captures the mouse; the release fires clicked when it is over the button.</summary>
    public class Button : TextElement
    {
        private bool pressed;
        public event Action clicked;

        public Button()
        {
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

        /// <summary>A change sends ChangeEvent&lt;string&gt; (bubbling); outside a panel it is set silently, as in Unity.</summary>
        public string value
        {
            get => current;
            set
            {
                if (current == value) return;
                current = value;
                SendEvent(new ChangeEvent<string> { newValue = value });
            }
        }
    }

    /// <summary>
    /// Toggle and Image are bare elements here, with no value, label or image. Toggle is also not
    /// an INotifyValueChanged&lt;bool&gt; as Unity's Toggle is, so RegisterValueChangedCallback
    /// cannot be used on it.
    /// </summary>
    public class Toggle : VisualElement { }
    public class Image : VisualElement { }

    /// <summary>
    /// Virtualised as Unity does: rows (made by makeItem) exist only for the visible range and are rebound as it scrolls.
    /// Rows are the ListView's children, each placed at fixedItemHeight intervals from its top; scrolling snaps to whole items.
    /// </summary>
    public class ListView : VisualElement
    {
        /// <summary>
        /// Rows are direct children of the list here. In Unity they sit inside the list's
        /// ScrollView, so a query from the list finds them at a different depth.
        /// </summary>
        private readonly List<VisualElement> rows = new List<VisualElement>();
        private readonly List<int> rowItems = new List<int>();
        private IList source;
        private Func<VisualElement> make;
        private Action<VisualElement, int> bind;
        private int first, selected = -1;
        private float itemHeight = 22;

        public SelectionType selectionType { get; set; } = SelectionType.Single;

        public ListView() => RegisterCallback<PointerDownEvent>(OnPointerDown);

        public Func<VisualElement> makeItem
        {
            get => make;
            set { if (value != make) { make = value; Rebuild(); } }
        }

        public Action<VisualElement, int> bindItem
        {
            get => bind;
            set { if (value != bind) { bind = value; Sync(true); } }
        }

        /// <summary>Assigning the same list does nothing; another list (or null) rebuilds the rows and drops a selection beyond its end.</summary>
        public IList itemsSource
        {
            get => source;
            set
            {
                if (ReferenceEquals(source, value)) return;
                source = value;
                if (selected >= Count) selectedIndex = -1;
                Rebuild();
            }
        }

        public float fixedItemHeight
        {
            get => itemHeight;
            set { if (value > 0 && value != itemHeight) { itemHeight = value; Sync(true); } }
        }

        /// <summary>Clamps to -1..Count-1 (always -1 with SelectionType.None).</summary>
        public int selectedIndex
        {
            get => selected;
            // Setting the selection raises no event here, while Unity's ListView reports a change
            // through its selection-change events.
            set => selected = selectionType == SelectionType.None || Count == 0 ? -1 : Mathf.Clamp(value, -1, Count - 1);
        }

        private int Count => source?.Count ?? 0;

        /// <summary>Destroys the rows and makes them again with makeItem, then binds them.</summary>
        public void Rebuild()
        {
            while (rows.Count > 0) DropRow(rows.Count - 1);
            Sync(true);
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
                rows.Add(row);
                rowItems.Add(-1);
                Add(row);
            }
            for (int k = 0; k < rows.Count; k++)
                if (rebind || rowItems[k] != first + k) Bind(k, first + k);
        }

        private void Bind(int k, int index)
        {
            rowItems[k] = index;
            if (bind != null) bind(rows[k], index);
            else if (rows[k] is Label label) label.text = source[index]?.ToString();
        }

        private void DropRow(int k)
        {
            var row = rows[k];
            rows.RemoveAt(k);
            rowItems.RemoveAt(k);
            row.RemoveFromHierarchy();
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
                if (k >= 0) { selectedIndex = rowItems[k]; return; }
            }
        }
    }

    /// <summary>A document: its root (position absolute, 0 on every side, picking ignored) joins the panel while enabled.</summary>
    public class UIDocument : MonoBehaviour
    {
        private VisualElement root;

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
        private void OnDisable() => rootVisualElement.RemoveFromHierarchy();
    }

    /// <summary>
    /// The layout behind worldBound, in panel space. The panel's tree fills the screen. Relative children stack along the parent's
    /// flexDirection: explicit size, else content size (text: 8 px a character wide, 20 high; containers: their children), plus a
    /// flexGrow share of the free space; the cross size stretches unless set; left/top (or right/bottom) then offset them.
    /// Absolute children sit at left/top (or right/bottom) of the parent, sized by width/height or by left and right.
    /// No shrinking, wrapping or scaling.
    /// </summary>
    internal static class UILayout
    {
        private const float CharWidth = 8f, TextHeight = 20f;

        private static bool Has(StyleLength s) => s.keyword == StyleKeyword.Undefined;
        private static float Px(StyleLength s) => Has(s) ? s.value.value : 0f;
        private static float F(StyleFloat s) => s.keyword == StyleKeyword.Undefined ? s.value : 0f;
        private static T E<T>(StyleEnum<T> s, T dflt) where T : struct, IConvertible => s.keyword == StyleKeyword.Undefined ? s.value : dflt;
        private static bool Absolute(VisualElement e) => E(e.style.position, Position.Relative) == Position.Absolute;
        private static bool IsRow(VisualElement e) => E(e.style.flexDirection, FlexDirection.Column) == FlexDirection.Row;

        internal static Rect Bound(VisualElement e)
        {
            if (e.parent == null)
                return e.panelOfRoot != null ? new Rect(0, 0, Screen.width, Screen.height) : new Rect(0, 0, Intrinsic(e, true), Intrinsic(e, false));
            return ChildRects(e.parent, Bound(e.parent))[e.parent.children.IndexOf(e)];
        }

        /// <summary>The rects of all of p's children, p being at pr.</summary>
        private static Rect[] ChildRects(VisualElement p, Rect pr)
        {
            var kids = p.children;
            var rects = new Rect[kids.Count];
            var ps = p.style;
            float padL = Px(ps.paddingLeft), padR = Px(ps.paddingRight) + F(ps.borderRightWidth);
            float padT = Px(ps.paddingTop), padB = Px(ps.paddingBottom) + F(ps.borderBottomWidth);
            var c = new Rect(pr.x + padL, pr.y + padT, Math.Max(0, pr.width - padL - padR), Math.Max(0, pr.height - padT - padB));
            bool row = IsRow(p);
            float main = row ? c.width : c.height, cross = row ? c.height : c.width;
            var flow = new List<int>();
            var basis = new float[kids.Count];
            float used = 0, grow = 0;
            for (int i = 0; i < kids.Count; i++)
            {
                var k = kids[i];
                if (p is ListView lv && lv.TryRowRect(k, pr, out var rowRect)) { rects[i] = rowRect; continue; }
                if (Absolute(k)) { rects[i] = AbsoluteRect(k, pr, c); continue; }
                flow.Add(i);
                var size = row ? k.style.width : k.style.height;
                basis[i] = Has(size) ? Px(size) : Intrinsic(k, row);
                used += basis[i] + MarginSum(k, row);
                grow += Math.Max(0, F(k.style.flexGrow));
            }
            float free = main - used, at = 0;
            foreach (int i in flow)
            {
                var s = kids[i].style;
                float size = Math.Max(0, basis[i] + (free > 0 && grow > 0 ? free * Math.Max(0, F(s.flexGrow)) / grow : 0));
                float ms = Px(row ? s.marginLeft : s.marginTop), me = Px(row ? s.marginRight : s.marginBottom);
                float cs = Px(row ? s.marginTop : s.marginLeft), ce = Px(row ? s.marginBottom : s.marginRight);
                var crossStyle = row ? s.height : s.width;
                float crossSize = Math.Max(0, Has(crossStyle) ? Px(crossStyle) : cross - cs - ce);
                float m0 = at + ms;
                at += ms + size + me;
                var r = row ? new Rect(c.x + m0, c.y + cs, size, crossSize) : new Rect(c.x + cs, c.y + m0, crossSize, size);
                r.x += Has(s.left) ? Px(s.left) : -Px(s.right);
                r.y += Has(s.top) ? Px(s.top) : -Px(s.bottom);
                rects[i] = r;
            }
            return rects;
        }

        private static float MarginSum(VisualElement e, bool horizontal) => horizontal
            ? Px(e.style.marginLeft) + Px(e.style.marginRight)
            : Px(e.style.marginTop) + Px(e.style.marginBottom);

        private static Rect AbsoluteRect(VisualElement k, Rect pr, Rect content)
        {
            var s = k.style;
            var (x, w) = AbsoluteAxis(s.left, s.right, s.width, s.marginLeft, s.marginRight, pr.x, pr.width, content.x, () => Intrinsic(k, true));
            var (y, h) = AbsoluteAxis(s.top, s.bottom, s.height, s.marginTop, s.marginBottom, pr.y, pr.height, content.y, () => Intrinsic(k, false));
            return new Rect(x, y, w, h);
        }

        private static (float pos, float size) AbsoluteAxis(StyleLength start, StyleLength end, StyleLength size, StyleLength mStart, StyleLength mEnd,
            float origin, float extent, float contentStart, Func<float> intrinsic)
        {
            float a = Px(start), b = Px(end), ma = Px(mStart), mb = Px(mEnd);
            float s = Math.Max(0, Has(size) ? Px(size) : Has(start) && Has(end) ? extent - a - b - ma - mb : intrinsic());
            float pos = Has(start) ? origin + a + ma : Has(end) ? origin + extent - b - mb - s : contentStart + ma;
            return (pos, s);
        }

        /// <summary>The content size of an element along one axis when nothing stretches it.</summary>
        private static float Intrinsic(VisualElement e, bool horizontal)
        {
            var s = e.style;
            var size = horizontal ? s.width : s.height;
            if (Has(size)) return Px(size);
            if (e is ListView) return 0;
            float pad = horizontal
                ? Px(s.paddingLeft) + Px(s.paddingRight) + F(s.borderRightWidth)
                : Px(s.paddingTop) + Px(s.paddingBottom) + F(s.borderBottomWidth);
            string text = e is TextElement te ? te.text : e is TextField tf ? tf.value : null;
            float content = text == null ? 0 : horizontal ? text.Length * CharWidth : TextHeight;
            bool along = IsRow(e) == horizontal;
            float sum = 0, max = 0;
            foreach (var k in e.children)
            {
                if (Absolute(k)) continue;
                float v = Intrinsic(k, horizontal) + MarginSum(k, horizontal);
                sum += v;
                max = Math.Max(max, v);
            }
            return Math.Max(content, along ? sum : max) + pad;
        }

        /// <summary>The deepest pickable element under the point: later children first, an element after its children;
        /// overflow Hidden (and a ListView) clips its children.</summary>
        internal static VisualElement Pick(VisualElement e, Rect r, Vector2 point)
        {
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
        private static bool uiUpdatesRegistered;

        internal static RuntimePanel UIPanel => uiPanel ??= new RuntimePanel();

        /// <summary>A left or other button press at a panel point (top-left origin): hover, then PointerDownEvent to the capture or the picked element.</summary>
        public static void PointerDown(Vector2 panelPosition, int button = 0)
        {
            MousePosition(new Vector2(panelPosition.x, Screen.height - panelPosition.y));
            var picked = UpdateHover(panelPosition);
            SendPointer(new PointerDownEvent(), uiCapture ?? picked, panelPosition, button);
        }

        public static void PointerMove(Vector2 panelPosition)
        {
            MousePosition(new Vector2(panelPosition.x, Screen.height - panelPosition.y));
            var picked = UpdateHover(panelPosition);
            SendPointer(new PointerMoveEvent(), uiCapture ?? picked, panelPosition, -1);
        }

        /// <summary>PointerUpEvent to the capture or the picked element.</summary>
        public static void PointerUp(Vector2 panelPosition, int button = 0)
        {
            MousePosition(new Vector2(panelPosition.x, Screen.height - panelPosition.y));
            MouseButtonUp(button);
            var picked = UpdateHover(panelPosition);
            SendPointer(new PointerUpEvent(), uiCapture ?? picked, panelPosition, button);
        }

        /// <summary>
        /// Unity follows a press and release on the same element with a ClickEvent. None is sent
        /// here, so only Button.clicked and pointer callbacks see the click.
        /// </summary>
        public static void Click(Vector2 panelPosition, int button = 0)
        {
            PointerDown(panelPosition, button);
            PointerUp(panelPosition, button);
        }

        private static void SendPointer<T>(T evt, VisualElement target, Vector2 position, int button) where T : PointerEventBase<T>, new()
        {
            if (target == null) return;
            evt.position = position;
            evt.button = button;
            UIEvents.Dispatch(evt, target);
        }

        /// <summary>Lays the lists out, picks, and sends PointerLeaveEvent to each element left (deepest first).</summary>
        private static VisualElement UpdateHover(Vector2 position)
        {
            // Hover here yields only PointerLeaveEvent. Unity also sends PointerEnterEvent to
            // elements newly under the pointer, plus PointerOverEvent and PointerOutEvent, none of
            // which this host raises.
            UpdateUILayout();
            var picked = UIPanel.Pick(position);
            var chain = new List<VisualElement>();
            for (var a = picked; a != null; a = a.parent) chain.Add(a);
            var left = uiHovered.Where(e => !chain.Contains(e)).ToList();
            uiHovered.Clear();
            uiHovered.AddRange(chain);
            foreach (var e in left)
                if (e.panel != null) SendPointer(new PointerLeaveEvent(), e, position, -1);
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

        /// <summary>The document's root goes in front of those attached before.</summary>
        internal static void AttachDocument(UIDocument document)
        {
            UIPanel.visualTree.Add(document.rootVisualElement);
            if (!uiUpdatesRegistered)
            {
                uiUpdatesRegistered = true;
                EveryFrame(() => { UpdateUILayout(); return false; });
            }
        }

        /// <summary>An element left the tree: it loses the mouse capture and the hover state of its subtree.</summary>
        internal static void UIElementDetached(VisualElement element)
        {
            if (uiCapture != null && (uiCapture == element || element.Contains(uiCapture))) uiCapture = null;
            uiHovered.RemoveAll(e => e == element || element.Contains(e));
        }

        internal static void ResetUIElements()
        {
            uiPanel?.visualTree.Clear();
            uiCapture = null;
            uiHovered.Clear();
            uiUpdatesRegistered = false;
        }
    }
}
