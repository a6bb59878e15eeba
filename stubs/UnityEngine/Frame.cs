// Stand-in for the Unity engine's player loop, Time, Input and coroutines so the mod runs here.
// Frame.Step is the host-side call that advances one frame: Start, Update, coroutines, then the
// destroys queued this frame. Frame.ClearScene is the host's scene change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Frame
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<(Object obj, float at)> _destroyQueue = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        public static int frameCount { get; private set; }

        /// <summary>Host-side: runs one frame of dt seconds.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            frameCount++;
            Time.deltaTime = dt * Time.timeScale;
            Time.unscaledDeltaTime = dt;
            Time.time += Time.deltaTime;
            Time.realtimeSinceStartup += dt;
            Input.BeginFrame();

            var behaviours = Objects.ToArray().SelectMany(g => g.components.ToArray()).OfType<MonoBehaviour>().ToArray();
            // Only Start and Update are called; Unity also runs OnEnable, FixedUpdate, LateUpdate
            // and its other messages, none of which run here.
            foreach (MonoBehaviour b in behaviours)
                if (Runs(b) && !b.started) { b.started = true; CallMessage(b, "Start"); }
            foreach (MonoBehaviour b in behaviours)
                if (Runs(b) && b.started) CallMessage(b, "Update");
            // Coroutines here advance even on a disabled behaviour or an inactive GameObject;
            // Unity stops a behaviour's coroutines when its GameObject is deactivated.
            foreach (MonoBehaviour b in behaviours)
            {
                foreach (Coroutine co in b.coroutines.ToArray()) co.Advance();
                b.coroutines.RemoveAll(c => c.done);
            }
            FlushDestroys();
        }

        /// <summary>Host-side: runs frames at 60 per second for the given time.</summary>
        public static void Run(float seconds)
        {
            int n = Mathf.CeilToInt(seconds * 60f - 1e-3f);
            for (int i = 0; i < n; i++) Step();
        }

        /// <summary>Host-side: a scene change destroys every object not kept on load.</summary>
        public static void ClearScene()
        {
            foreach (GameObject go in Objects.ToArray())
                if (go.transform.parent == null && !go.keptOnLoad) QueueDestroy(go);
            FlushDestroys(all: true);
        }

        private static bool Runs(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;

        internal static void QueueDestroy(Object obj, float delay = 0f)
        {
            if ((object)obj != null && !obj.destroyed) _destroyQueue.Add((obj, Time.time + delay));
        }

        private static void FlushDestroys(bool all = false)
        {
            var due = _destroyQueue.Where(e => all || e.at <= Time.time + 1e-4f).ToList();
            _destroyQueue.RemoveAll(due.Contains);
            foreach (var (obj, _) in due) DestroyNow(obj);
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray().Reverse()) if (!(c is Transform)) DestroyNow(c);
                go.destroyed = go.transform.destroyed = true;
                go.transform.parentField?.children.Remove(go.transform);
                Objects.Remove(go);
            }
            else if (obj is Component c)
            {
                // Destroying a GameObject's Transform here destroys the whole GameObject; Unity
                // refuses it and logs an error.
                if (c is Transform && !c.gameObject.destroyed && c.gameObject.components[0] == c)
                {
                    DestroyNow(c.gameObject);
                    return;
                }
                if (c is MonoBehaviour mb) { mb.StopAllCoroutines(); CallMessage(mb, "OnDestroy"); }
                c.destroyed = true;
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        /// <summary>Calls a message method (Awake, Start, Update, OnDestroy) at any visibility.</summary>
        internal static void CallMessage(Component target, string message)
        {
            Type type = target.GetType();
            if (!_messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float time { get; internal set; }
        /// <summary>
        /// Grows only by each Step's dt, so it follows the simulated frames, whereas Unity's
        /// follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        /// <summary>Host-side: the game slows or stops its clock; unscaled time runs on.</summary>
        public static float timeScale { get; set; } = 1f;
    }

    public static class Debug
    {
        public static void LogException(Exception e) => Console.Error.WriteLine(e);
    }

    public enum KeyCode { None = 0, Space = 32, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();

        /// <summary>Host-side: the player presses a key; it reads as down during the next frame.</summary>
        public static void Press(KeyCode key) => _pressed.Add(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        internal static void BeginFrame()
        {
            _down.Clear();
            _down.UnionWith(_pressed);
            _pressed.Clear();
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly MonoBehaviour _owner;
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private Coroutine _waitFor;
        private float _resumeAt = float.NegativeInfinity;
        private bool _realtime;
        private int _yieldFrame = -1;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        internal void Stop() { done = true; }

        private bool Ready()
        {
            if (_waitFor != null) return _waitFor.done;
            if (_yieldFrame >= 0) return Frame.frameCount > _yieldFrame;
            return (_realtime ? Time.realtimeSinceStartup : Time.time) >= _resumeAt - 1e-4f;
        }

        internal void Advance()
        {
            while (!done)
            {
                if (_owner.destroyed) { done = true; return; }
                if (!Ready()) return;
                _waitFor = null; _yieldFrame = -1; _resumeAt = float.NegativeInfinity;
                IEnumerator top = _stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return; }
                if (!more)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: _stack.Push(nested); break;
                    case Coroutine co: _waitFor = co; break;
                    case WaitForSeconds w: _resumeAt = Time.time + w.seconds; _realtime = false; return;
                    case WaitForSecondsRealtime w: _resumeAt = Time.realtimeSinceStartup + w.seconds; _realtime = true; return;
                    default: _yieldFrame = Frame.frameCount; return;
                }
            }
        }
    }
}
