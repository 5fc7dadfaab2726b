// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour): not Unity, only the members the scripts call, with Unity's life cycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StandIn;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public static implicit operator bool(Object o) => o != null;
        /// <summary>
        /// Gives only the name, whereas Unity's ToString adds the type in parentheses after the
        /// name.
        /// </summary>
        public override string ToString() => name;

        public static void Destroy(Object obj)
        {
            if (!(obj is null) && !obj.destroyed) Host.ScheduleDestroy(obj);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            var clone = GameObject.CloneTree(source, map);
            clone.name = source.name + "(Clone)";
            clone.transform.SetParent(parent, false);
            if (parent == null) Host.AddRoot(clone);
            clone.ActivateTree();
            // A null original fails on source.name with a NullReferenceException, whereas Unity
            // throws an ArgumentException saying the object to instantiate is null.
            return (T)map[original];
        }

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object
        {
            foreach (var root in Host.Roots)
                foreach (var c in root.GetComponentsInChildren<T>(includeInactive))
                    return c;
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal bool isAsset;
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            this.components.Add(transform);
            Host.AddRoot(this);
            foreach (var type in components) AddComponent(type);
        }

        private GameObject(string name, bool asset)
        {
            this.name = name;
            isAsset = asset;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        /// <summary>A prefab asset: kept out of the scene, so its components never wake.</summary>
        internal static GameObject CreateAsset(string name) => new GameObject(name, true);

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !destroyed && (transform.parent == null ? !isAsset : transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            if (was != activeInHierarchy) PropagateActive(activeInHierarchy);
        }

        internal void PropagateActive(bool nowActive)
        {
            foreach (var go in transform.SelfAndDescendants().Select(t => t.gameObject).ToList())
            {
                if (go != this && !go.activeSelfValue) continue;
                if (go != this && go.transform.parent != null && go.transform.parent.gameObject.activeInHierarchy != nowActive) continue;
                foreach (var b in go.components.OfType<Behaviour>().ToList())
                {
                    if (nowActive) b.OnBecameActive();
                    else b.OnBecameInactive();
                }
            }
        }

        internal void ActivateTree()
        {
            if (activeInHierarchy) PropagateActive(true);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var needed in new[] { req.m_Type0, req.m_Type1 })
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            if (type == typeof(RectTransform))
            {
                if (transform is RectTransform existing) return existing;
                var rt = new RectTransform { gameObject = this };
                rt.TakeOver(transform);
                components[components.IndexOf(transform)] = rt;
                transform = rt;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b)
            {
                Host.Register(b);
                if (activeInHierarchy) b.OnBecameActive();
            }
            return c;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Clones the tree first and points references into it at the clones, as Instantiate does.</summary>
        internal static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var pairs = new List<(Component from, Component to)>();
            var clone = CloneNode(source, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            return clone;
        }

        private static GameObject CloneNode(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.name, false) { activeSelfValue = source.activeSelfValue };
            map[source] = go;
            if (source.transform is RectTransform) go.AddComponent(typeof(RectTransform));
            go.transform.CopyGeometry(source.transform);
            map[source.transform] = go.transform;
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObject = go;
                go.components.Add(copy);
                if (copy is Behaviour b) Host.Register(b);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in source.transform.children.ToList())
            {
                if (child.destroyed) continue;
                var childClone = CloneNode(child.gameObject, map, pairs);
                childClone.transform.AttachTo(go.transform);
            }
            return go;
        }

        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour fb) ((Behaviour)to).enabledValue = fb.enabledValue;
            for (var t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != null; t = t.BaseType)
            {
                // Copies every instance field the type declares, private or public, serialized or
                // not. Unity's Instantiate copies only serialized fields, so in Unity a private
                // field without SerializeField starts at its default. Fields that TryCopyValue
                // declines keep the value from the clone's constructor, whereas Unity would
                // deep-copy a serializable class.
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(from);
                    if (TryCopyValue(value, f.FieldType, map, out object copied)) f.SetValue(to, copied);
                }
            }
        }

        private static bool TryCopyValue(object value, Type type, Dictionary<Object, Object> map, out object copied)
        {
            copied = value;
            if (value == null) return true;
            if (value is Object o) { copied = map.TryGetValue(o, out var m) ? m : o; return true; }
            var vt = value.GetType();
            if (vt.IsValueType || value is string) return true;
            if (value is Array array && vt.GetElementType() is Type et && (et.IsValueType || et == typeof(string) || typeof(Object).IsAssignableFrom(et)))
            {
                var arr = Array.CreateInstance(et, array.Length);
                for (int i = 0; i < array.Length; i++)
                    arr.SetValue(array.GetValue(i) is Object e && map.TryGetValue(e, out var me) ? me : array.GetValue(i), i);
                copied = arr;
                return true;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et2 = vt.GetGenericArguments()[0];
                if (et2.IsValueType || et2 == typeof(string) || typeof(Object).IsAssignableFrom(et2))
                {
                    var list = (IList)Activator.CreateInstance(vt);
                    foreach (var e in (IList)value) list.Add(e is Object eo && map.TryGetValue(eo, out var me) ? me : e);
                    copied = list;
                    return true;
                }
            }
            return false;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>()
        {
            foreach (var c in gameObject.components)
                if (!c.destroyed && c is T t) return t;
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        /// <summary>
        /// Walks up past inactive objects. In Unity, this overload skips components on inactive
        /// GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                foreach (var c in t.gameObject.components)
                    if (!c.destroyed && c is T found) return found;
            return default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            foreach (var t in transform.SelfAndDescendants())
            {
                if (t.destroyed || (!includeInactive && !t.gameObject.activeInHierarchy)) continue;
                foreach (var c in t.gameObject.components)
                    if (!c.destroyed && c is T found) result.Add(found);
            }
            return result.ToArray();
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;
        internal bool awoken, started, onEnableCalled;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (!gameObject.activeInHierarchy || !awoken) return;
                // Setting enabled to false here also stops every coroutine. In Unity, disabling a
                // behaviour leaves its coroutines running, and only deactivating the GameObject or
                // destroying the behaviour stops them.
                if (value) { onEnableCalled = true; Host.SendMessage(this, "OnEnable"); }
                else if (onEnableCalled) { onEnableCalled = false; Host.SendMessage(this, "OnDisable"); if (this is MonoBehaviour mb) mb.StopAllCoroutines(); }
            }
        }

        public bool isActiveAndEnabled => enabledValue && gameObject.activeInHierarchy;

        internal void OnBecameActive()
        {
            if (destroyed) return;
            if (!awoken) { awoken = true; Host.SendMessage(this, "Awake"); }
            if (enabledValue && !onEnableCalled && gameObject.activeInHierarchy) { onEnableCalled = true; Host.SendMessage(this, "OnEnable"); }
        }

        internal void OnBecameInactive()
        {
            if (onEnableCalled) { onEnableCalled = false; Host.SendMessage(this, "OnDisable"); }
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>
        /// Starts the routine even when the GameObject is inactive, whereas Unity refuses and logs
        /// an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.done = true;
            coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (var c in coroutines) c.done = true;
            coroutines.Clear();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private float resumeAt;
        private Coroutine waitingFor;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        /// <summary>Advances the routine to its next yield, as Unity does once a frame.</summary>
        internal void Step()
        {
            if (done) return;
            if (Time.time < resumeAt || (waitingFor != null && !waitingFor.done)) return;
            waitingFor = null;
            while (stack.Count > 0)
            {
                bool moved;
                try { moved = stack.Peek().MoveNext(); }
                catch (Exception ex) { Host.ReportException(ex); Finish(); return; }
                if (!moved) { stack.Pop(); continue; }
                switch (stack.Peek().Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForSeconds wait: resumeAt = Time.time + wait.seconds; return;
                    case Coroutine other: waitingFor = other; return;
                    default: return;
                }
            }
            Finish();
        }

        private void Finish()
        {
            done = true;
            owner.coroutines.Remove(this);
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
    }
}
