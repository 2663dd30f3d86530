// Stand-in for the Unity engine: the frame loop (Start, Update, LateUpdate, coroutines, deferred
// Destroy), Time, Input state that the caller sets, Screen and Debug. `Engine.Frame` is this stand-in's
// own entry: the start and the tests call it where Unity's player loop would run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> Routines = new List<Coroutine>();
        static readonly List<Object> Doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(MonoBehaviour m) => Behaviours.Add(m);
        internal static void Doom(Object o) { if (!Doomed.Contains(o)) Doomed.Add(o); }

        /// <summary>Calls one of Unity's messages (Awake, Update, ...) when the behaviour has it.</summary>
        internal static void Message(MonoBehaviour m, string name)
        {
            var key = (m.GetType(), name);
            if (!Messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type t = m.GetType(); method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            if (method == null) return;
            try
            {
                if (method.Invoke(m, null) is IEnumerator routine && name == "Start") m.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        /// <summary>One frame of the player loop, <paramref name="deltaTime"/> seconds after the last.</summary>
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.deltaTime = deltaTime * Time.timeScale;
            Time.unscaledTime += deltaTime;
            Time.time += Time.deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour m in Behaviours.ToArray())
                if (m.isActiveAndEnabled && !m.Started) { m.Started = true; Message(m, "Start"); }
            // The Update and LateUpdate passes don't check Started, so a behaviour registered
            // after the Start pass above is updated in this frame before its Start has run. Unity
            // always runs Start before a behaviour's first Update.
            foreach (MonoBehaviour m in Behaviours.ToArray()) if (m.isActiveAndEnabled) Message(m, "Update");
            foreach (Coroutine c in Routines.ToArray()) Step(c);
            foreach (MonoBehaviour m in Behaviours.ToArray()) if (m.isActiveAndEnabled) Message(m, "LateUpdate");
            // Destroy on a Transform is dropped here without a message and the Transform stays.
            // Unity logs an error that a Transform cannot be destroyed.
            foreach (Object o in Doomed.ToArray()) if (!(o is Transform)) o.Kill();
            Doomed.Clear();
            Behaviours.RemoveAll(m => m.Destroyed);
            Input.EndFrame();
        }

        /// <summary>Several frames in a row.</summary>
        public static void Frames(int count, float deltaTime = 0.02f)
        {
            for (int i = 0; i < count; i++) Frame(deltaTime);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner };
            c.Stack.Push(routine);
            Routines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in Routines) if (c.Owner == owner) c.Stopped = true;
            Routines.RemoveAll(c => c.Stopped);
        }

        static void Step(Coroutine c)
        {
            if (c.Stopped || !c.Owner) { c.Stopped = true; Routines.Remove(c); return; }
            if (c.Wait is WaitForSeconds w && Time.time < w.Until) return;
            if (c.Wait is Coroutine inner && !inner.Stopped) return;
            c.Wait = null;
            while (c.Stack.Count > 0)
            {
                IEnumerator top = c.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.Stopped = true; Routines.Remove(c); return; }
                if (!more) { c.Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { c.Stack.Push(nested); continue; }
                if (y is WaitForSeconds ws) ws.Until = Time.time + ws.Seconds;
                c.Wait = y;
                return;
            }
            c.Stopped = true;
            Routines.Remove(c);
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal object Wait;
        internal bool Stopped;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        internal float Until;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    /// <summary>The keys and the pointer as the caller sets them; a press lasts until the end of the next frame.</summary>
    public static class Input
    {
        static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString { get; set; } = "";

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => Up.Contains(KeyCode.Mouse0 + button);

        /// <summary>Holds a key down (or lets it go) from the next frame on.</summary>
        public static void Hold(KeyCode key, bool down)
        {
            if (down && Held.Add(key)) Down.Add(key);
            if (!down && Held.Remove(key)) Up.Add(key);
        }

        /// <summary>Presses and lets go of a key within the next frame.</summary>
        public static void Press(KeyCode key) { Down.Add(key); Up.Add(key); }

        internal static void EndFrame()
        {
            Down.Clear();
            Up.Clear();
            mouseScrollDelta = Vector2.zero;
            inputString = "";
        }
    }

    public enum KeyCode
    {
        None = 0, Tab = 9, Return = 13, Escape = 27, KeypadEnter = 271,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is a fixed 1920 by 1080 that callers may set. In Unity, width and height
        /// are read-only and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>Writes Unity's log to the console.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
    }
}
