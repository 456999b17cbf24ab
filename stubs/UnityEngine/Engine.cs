// Stand-in for the Unity engine's player loop (no renderer): the registry of live objects, script
// messages by name, coroutines, deferred Destroy, Time, Input, Debug, Screen and Resources.
// Engine is the stand-in's own entry point: the example host calls Frame/Run to drive the loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        /// <summary>Length of one simulated frame.</summary>
        public static float FrameSeconds = 1f / 60f;

        internal static bool BuildingPrefab;

        private static readonly List<Component> _all = new List<Component>();
        private static readonly List<MonoBehaviour> _scripts = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _routines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> _doomed = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<string, MethodInfo> _messages = new Dictionary<string, MethodInfo>();

        internal static void Register(Component c) { _all.Add(c); }
        internal static void Unregister(Component c) { if (c is MonoBehaviour m) StopAll(m); }

        /// <summary>Live objects of a type in loaded scenes: prefabs and destroyed ones left out.</summary>
        internal static IEnumerable<Object> Live(Type type, bool includeInactive)
        {
            foreach (Component c in _all.ToArray())
            {
                if (c._destroyed || c.gameObject == null || c.gameObject.IsPrefab) continue;
                if (!includeInactive && !c.gameObject.activeInHierarchy) continue;
                if (type.IsInstanceOfType(c)) yield return c;
            }
        }

        /// <summary>Every component, prefabs and inactive ones included.</summary>
        internal static IEnumerable<Component> Everything()
        {
            foreach (Component c in _all.ToArray())
                if (!c._destroyed) yield return c;
        }

        internal static void Activate(Component c)
        {
            if (!(c is MonoBehaviour m) || c._destroyed) return;
            if (!m._awoken)
            {
                m._awoken = true;
                _scripts.Add(m);
                Send(m, "Awake");
            }
            if (m.enabled && m.gameObject.activeInHierarchy && !m._onEnabled && !m._destroyed)
            {
                m._onEnabled = true;
                Send(m, "OnEnable");
            }
        }

        internal static void Deactivate(Component c)
        {
            if (!(c is MonoBehaviour m)) return;
            if (!m.gameObject.activeInHierarchy || m._destroyed) StopAll(m);
            if (!m._onEnabled) return;
            m._onEnabled = false;
            Send(m, "OnDisable");
        }

        internal static void SendDestroy(Component c)
        {
            if (c is MonoBehaviour m && m._awoken) Send(m, "OnDestroy");
        }

        private static void StopAll(MonoBehaviour m)
        {
            foreach (Coroutine co in m._coroutines) co.Done = true;
            m._coroutines.Clear();
        }

        internal static MethodInfo Message(Type type, string name, int args)
        {
            string key = type.FullName + ":" + name + ":" + args;
            if (_messages.TryGetValue(key, out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo mi in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (mi.Name == name && mi.GetParameters().Length == args) { found = mi; break; }
                if (found != null) break;
            }
            _messages[key] = found;
            return found;
        }

        /// <summary>Calls a script message by name; an exception is logged and the loop goes on.</summary>
        internal static void Send(MonoBehaviour m, string name, object arg = null)
        {
            MethodInfo mi = Message(m.GetType(), name, arg == null ? 0 : 1);
            if (mi == null) return;
            try
            {
                object r = mi.Invoke(m, arg == null ? null : new[] { arg });
                if (r is IEnumerator e) m.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        private static MonoBehaviour[] Running()
        {
            var list = new List<MonoBehaviour>(_scripts.Count);
            foreach (MonoBehaviour m in _scripts)
                if (m.isActiveAndEnabled) list.Add(m);
            return list.ToArray();
        }

        private static void Phase(string message)
        {
            foreach (MonoBehaviour m in Running())
                if (m.isActiveAndEnabled) Send(m, message);
        }

        private static void Starts()
        {
            foreach (MonoBehaviour m in Running())
            {
                if (m._started || !m.isActiveAndEnabled) continue;
                m._started = true;
                Send(m, "Start");
            }
        }

        /// <summary>One frame: fixed steps, Start, Update, coroutines, LateUpdate, canvases, OnGUI, destroys.</summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time._frameTime += FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            Time.deltaTime = FrameSeconds;
            Starts();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time._frameTime + 1E-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                Phase("FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
                Resume(typeof(WaitForFixedUpdate));
                Time.inFixedStep = false;
            }
            Phase("Update");
            Resume(null);
            Phase("LateUpdate");
            Canvas.RaiseWillRender();
            GUI.BeginFrame();
            Phase("OnGUI");
            Input.EndFrame();
            DestroyDue();
        }

        /// <summary>Runs frames until the given simulated time has passed.</summary>
        public static void Run(float seconds)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / FrameSeconds));
            for (int i = 0; i < frames; i++) Frame();
        }

        internal static void QueueDestroy(Object obj, float at)
        {
            _doomed.Add(new KeyValuePair<Object, float>(obj, at));
        }

        private static void DestroyDue()
        {
            var now = new List<Object>();
            for (int i = _doomed.Count - 1; i >= 0; i--)
            {
                if (_doomed[i].Value > Time.time + 1E-5f) continue;
                now.Add(_doomed[i].Key);
                _doomed.RemoveAt(i);
            }
            now.Reverse();
            foreach (Object o in now) Object.DestroyImmediate(o);
            _all.RemoveAll(c => c._destroyed);
            _scripts.RemoveAll(m => m._destroyed);
        }

        internal static void StartCoroutine(Coroutine co)
        {
            _routines.Add(co);
            Advance(co);
        }

        private static void Resume(Type kind)
        {
            foreach (Coroutine co in _routines.ToArray())
            {
                if (co.Done) continue;
                if (co.Owner._destroyed || !co.Owner.gameObject.activeInHierarchy) { co.Done = true; continue; }
                object w = co.Wait;
                bool ready;
                if (kind == typeof(WaitForFixedUpdate)) ready = w is WaitForFixedUpdate;
                else if (w is WaitForFixedUpdate) ready = false;
                else if (w is WaitForSeconds ws) ready = Time.time + 1E-5f >= co.ResumeAt;
                else if (w is Coroutine other) ready = other.Done;
                else ready = Time.frameCount > co.WaitFrame;
                if (ready) Advance(co);
            }
            _routines.RemoveAll(c => c.Done);
        }

        private static void Advance(Coroutine co)
        {
            while (!co.Done)
            {
                IEnumerator top = co.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    co.Done = true;
                    break;
                }
                if (!more)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) co.Done = true;
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator nested) { co.Stack.Push(nested); continue; }
                co.Wait = cur;
                co.WaitFrame = Time.frameCount;
                if (cur is WaitForSeconds ws) co.ResumeAt = Time.time + ws.Seconds;
                return;
            }
            co.Owner._coroutines.Remove(co);
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Wait;
        internal int WaitFrame;
        internal float ResumeAt;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() { return keepWaiting; }
        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }

    public static class Time
    {
        internal static float _frameTime;
        internal static bool inFixedStep;
        public static float fixedTime { get; internal set; }
        public static float time => inFixedStep ? fixedTime : _frameTime;
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get { return inFixedStep ? fixedDeltaTime : _delta; } internal set { _delta = value; } }
        private static float _delta;
        /// <summary>
        /// In this stub fixedDeltaTime is fixed at 0.02 and has no setter, whereas Unity lets
        /// scripts assign Time.fixedDeltaTime.
        /// </summary>
        public static float fixedDeltaTime { get; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None = 0, Escape = 27, R = 114, F7 = 288, F8 = 289, F9 = 290 }

    /// <summary>Keys and mouse buttons are set by the host: a press counts as down for the next frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly bool[] _mouse = new bool[3];
        private static readonly bool[] _mouseDown = new bool[3];

        public static bool GetKeyDown(KeyCode key) { return _down.Contains(key); }
        public static bool GetMouseButton(int button) { return _mouse[button]; }
        public static bool GetMouseButtonDown(int button) { return _mouseDown[button]; }

        public static void PressKey(KeyCode key) { _down.Add(key); }

        public static void SetMouseButton(int button, bool held)
        {
            if (held && !_mouse[button]) _mouseDown[button] = true;
            _mouse[button] = held;
        }

        internal static void EndFrame()
        {
            _down.Clear();
            for (int i = 0; i < _mouseDown.Length; i++) _mouseDown[i] = false;
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
        public static void LogError(object message) { Console.WriteLine("Error: " + message); }
        public static void LogException(Exception ex) { Console.WriteLine("Exception: " + ex); }
    }

    public static class Screen
    {
        /// <summary>
        /// In this stub the size is always 1920 by 1080, whereas Unity reports the actual screen or
        /// window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>Assets by path, as the game ships them under Resources folders.</summary>
    public static class Resources
    {
        private static readonly List<KeyValuePair<string, Object>> _assets = new List<KeyValuePair<string, Object>>();

        internal static void Add(string path, Object asset) { _assets.Add(new KeyValuePair<string, Object>(path, asset)); }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var list = new List<T>();
            foreach (var kv in _assets)
            {
                if (path.Length > 0 && kv.Key != path && !kv.Key.StartsWith(path + "/")) continue;
                T hit = As<T>(kv.Value);
                if (hit != null) list.Add(hit);
            }
            return list.ToArray();
        }

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var kv in _assets)
                if (kv.Value is T t && !(kv.Value is GameObject) && !(kv.Value is Component)) list.Add(t);
            foreach (Component c in Engine.Everything())
                if (c is T t) list.Add(t);
            return list.ToArray();
        }

        private static T As<T>(Object o) where T : Object
        {
            if (o is T t) return t;
            if (o is GameObject go && typeof(Component).IsAssignableFrom(typeof(T))) return go.GetComponent(typeof(T)) as T;
            return null;
        }
    }
}
