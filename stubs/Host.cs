// The host's own handle on the Unity stand-in (not Unity API): it runs the player loop one frame at a time, sets the next frame's input, drops files and sets the display count, as the Unity player does for the scripts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static partial class Host
    {
        private static readonly List<GameObject> roots = new List<GameObject>();
        private static readonly List<Behaviour> behaviours = new List<Behaviour>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly ConcurrentQueue<Action> mainThreadQueue = new ConcurrentQueue<Action>();
        private static readonly List<Func<bool>> everyFrame = new List<Func<bool>>();
        private static readonly Dictionary<(Type, string), MethodInfo> messageCache = new Dictionary<(Type, string), MethodInfo>();
        private static readonly MainThreadContext context = new MainThreadContext();

        /// <summary>Everything Debug wrote since the last Reset.</summary>
        public static readonly List<string> Logs = new List<string>();
        /// <summary>Exceptions thrown out of scripts' messages, coroutines and posted continuations.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();
        /// <summary>URLs handed to Application.OpenURL.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        public static int MainThreadId { get; private set; } = -1;
        /// <summary>True once a frame has run since the last Reset: continuations then wait for the main thread.</summary>
        public static bool LoopRunning { get; private set; }
        public static bool OnMainThread => Thread.CurrentThread.ManagedThreadId == MainThreadId;

        internal static IReadOnlyList<GameObject> Roots => roots.ToList();

        /// <summary>Clears the scene, time, input and logs, as a fresh start of the player.</summary>
        public static void Reset()
        {
            foreach (var root in roots.ToList()) DestroyNow(root);
            roots.Clear();
            behaviours.Clear();
            pendingDestroy.Clear();
            while (mainThreadQueue.TryDequeue(out _)) { }
            everyFrame.Clear();
            Logs.Clear();
            Exceptions.Clear();
            OpenedUrls.Clear();
            LoopRunning = false;
            MainThreadId = -1;
            if (SynchronizationContext.Current == context) SynchronizationContext.SetSynchronizationContext(null);
            Time.Reset();
            Input.Reset();
            Screen.Reset();
            Display.SetCount(1);
            Cursor.Reset();
            PlayerPrefs.Reset();
            NKStudio.UDragAndDrop.Reset();
            ResetEventSystems();
            ResetUIElements();
        }

        /// <summary>One pass of the player loop: Start, Update, continuations, coroutines, then the end-of-frame destroys.</summary>
        public static void Frame()
        {
            // The thread that runs frames is the main thread: script code called on it (input, tests)
            // continues there, as under Unity's synchronization context.
            SynchronizationContext.SetSynchronizationContext(context);
            MainThreadId = Thread.CurrentThread.ManagedThreadId;
            LoopRunning = true;
            Time.Advance();
            Input.BeginFrame();
            foreach (var b in behaviours.ToList())
            {
                if (b.destroyed || b.started || !b.awoken || !b.isActiveAndEnabled) continue;
                b.started = true;
                var start = FindMessage(b.GetType(), "Start");
                if (start == null) continue;
                try
                {
                    var result = start.Invoke(b, null);
                    if (result is System.Collections.IEnumerator routine) ((MonoBehaviour)b).StartCoroutine(routine);
                }
                catch (TargetInvocationException ex) { ReportException(ex.InnerException); }
            }
            foreach (var b in behaviours.ToList())
                if (!b.destroyed && b.started && b.isActiveAndEnabled) SendMessage(b, "Update");
            RunMainThreadQueue();
            foreach (var check in everyFrame.ToList())
            {
                bool done;
                try { done = check(); }
                catch (Exception ex) { ReportException(ex); done = true; }
                if (done) everyFrame.Remove(check);
            }
            foreach (var mb in behaviours.OfType<MonoBehaviour>().ToList())
                if (!mb.destroyed && mb.isActiveAndEnabled)
                    foreach (var co in mb.coroutines.ToList()) co.Step();
            foreach (var obj in pendingDestroy.ToList()) DestroyNow(obj);
            pendingDestroy.Clear();
            Input.EndFrame();
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        /// <summary>Runs frames until the condition holds (true) or the frames run out (false); waits a little between frames for work on other threads.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames = 3000)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                Frame();
                if (condition()) return true;
                Thread.Sleep(2);
            }
            return false;
        }

        /// <summary>Queues work for the main thread; it runs in the next frame.</summary>
        public static void Post(Action action) => mainThreadQueue.Enqueue(action);

        /// <summary>A check run once a frame until it returns true.</summary>
        internal static void EveryFrame(Func<bool> check) => everyFrame.Add(check);

        private static void RunMainThreadQueue()
        {
            int count = mainThreadQueue.Count;
            for (int i = 0; i < count && mainThreadQueue.TryDequeue(out var action); i++)
            {
                try { action(); }
                catch (Exception ex) { ReportException(ex); }
            }
        }

        internal static void ReportException(Exception ex)
        {
            lock (Exceptions) Exceptions.Add(ex);
            Debug.LogError(ex.ToString());
        }

        internal static void AddRoot(GameObject go)
        {
            if (!go.isAsset && !roots.Contains(go)) roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go) => roots.Remove(go);

        internal static void Register(Behaviour b) => behaviours.Add(b);

        internal static void ScheduleDestroy(Object obj)
        {
            if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var t in go.transform.SelfAndDescendants().Reverse().ToList())
                    foreach (var c in t.gameObject.components.ToList()) DestroyComponent(c);
                foreach (var t in go.transform.SelfAndDescendants().ToList()) t.gameObject.destroyed = true;
                if (go.transform.parent != null) go.transform.parent.children.Remove(go.transform);
                roots.Remove(go);
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b)
            {
                if (b.onEnableCalled) { b.onEnableCalled = false; SendMessage(b, "OnDisable"); }
                if (b is MonoBehaviour mb) mb.StopAllCoroutines();
                if (b.awoken) SendMessage(b, "OnDestroy");
                behaviours.Remove(b);
            }
            c.destroyed = true;
        }

        /// <summary>Calls a script's message (Awake, Start, Update, ...) if it has one; exceptions are logged, as Unity does.</summary>
        internal static void SendMessage(Behaviour b, string message)
        {
            var method = FindMessage(b.GetType(), message);
            if (method == null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException ex) { ReportException(ex.InnerException); }
        }

        private static MethodInfo FindMessage(Type type, string name)
        {
            lock (messageCache)
            {
                if (messageCache.TryGetValue((type, name), out var cached)) return cached;
                MethodInfo found = null;
                for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messageCache[(type, name)] = found;
                return found;
            }
        }

        /// <summary>Creates a prefab asset: outside the scene, its components do not wake until it is instantiated.</summary>
        public static GameObject NewPrefab(string name) => GameObject.CreateAsset(name);

        // ---- input of the next frame ----
        public static void KeyDown(KeyCode key) => Input.pendingKeys.Add(key);
        public static void MouseButtonUp(int button) => Input.pendingButtonsUp.Add(button);
        public static void MousePosition(Vector2 position) => Input.mousePosition = position;
        public static void SetDisplayCount(int count) => Display.SetCount(count);
        public static void SetScreenSize(int width, int height) => Screen.SetResolution(width, height, Screen.fullScreenMode);

        private sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => mainThreadQueue.Enqueue(() => d(state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (OnMainThread) d(state);
                else
                {
                    using var done = new ManualResetEventSlim();
                    mainThreadQueue.Enqueue(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }
}
