// Stand-in for the Unity engine's player loop, clock, input, log and application surface:
// FrameLoop.RunFrame() is what a host calls once per frame (Start, Update, LateUpdate, coroutines,
// then end-of-frame destroys); Time, Input (keys the host sets for the next frame), Debug and
// Application.logMessageReceived (the hook a host reads the log through).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>The frame loop. Hosts call RunFrame() once per frame.</summary>
    public static partial class FrameLoop
    {
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly List<Object> s_toDestroy = new List<Object>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        internal static void Register(MonoBehaviour b) { if (!s_behaviours.Contains(b)) s_behaviours.Add(b); }
        internal static void QueueDestroy(Object o) { if (!s_toDestroy.Contains(o)) s_toDestroy.Add(o); }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void RunFrame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            Input.BeginFrame();
            s_behaviours.RemoveAll(b => !Object.IsAlive(b));
            foreach (var b in s_behaviours.ToArray())
                if (Live(b) && !b.m_started) b.RunStart();
            foreach (var b in s_behaviours.ToArray())
                if (Live(b) && b.m_started) b.Invoke("Update");
            RunCoroutines();
            foreach (var b in s_behaviours.ToArray())
                if (Live(b) && b.m_started) b.Invoke("LateUpdate");
            FlushDestroyed();
        }
        static bool Live(MonoBehaviour b) => Object.IsAlive(b) && b.enabled && b.gameObject.activeInHierarchy;

        /// <summary>Carries out the destroys queued by Object.Destroy (the end of a frame does this).</summary>
        public static void FlushDestroyed()
        {
            while (s_toDestroy.Count > 0)
            {
                var o = s_toDestroy[0];
                s_toDestroy.RemoveAt(0);
                if (Object.IsAlive(o)) o.DestroyNow();
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner, m_routine = routine };
            if (Step(c)) s_coroutines.Add(c);
            return c;
        }
        static void RunCoroutines()
        {
            foreach (var c in s_coroutines.ToArray())
            {
                if (!Object.IsAlive(c.m_owner)) { s_coroutines.Remove(c); continue; }
                if (Time.time < c.m_waitUntil) continue;
                if (!Step(c)) s_coroutines.Remove(c);
            }
        }
        static bool Step(Coroutine c)
        {
            if (!c.m_routine.MoveNext()) return false;
            c.m_waitUntil = c.m_routine.Current is WaitForSeconds w ? Time.time + w.m_seconds : 0f;
            return true;
        }

        internal static void Reset()
        {
            s_behaviours.Clear(); s_toDestroy.Clear(); s_coroutines.Clear();
            Time.Reset(); Input.Reset();
        }
    }

    public static partial class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledTime += dt;
            deltaTime = dt; time += deltaTime;
        }
        internal static void Reset() { time = 0f; deltaTime = 0f; unscaledTime = 0f; frameCount = 0; }
    }

    /// <summary>Keyboard and mouse. The host sets what is pressed for the next frame (Press, Hold, Release, Scroll).</summary>
    public static partial class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_pressNext = new HashSet<KeyCode>(), s_holdNext = new HashSet<KeyCode>(), s_releaseNext = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> s_tapped = new HashSet<KeyCode>();
        static float s_scrollNext;

        /// <summary>The key goes down at the next frame and comes up at the frame after.</summary>
        public static void Press(KeyCode key) => s_pressNext.Add(key);
        /// <summary>The key goes down at the next frame and stays down until Release.</summary>
        public static void Hold(KeyCode key) => s_holdNext.Add(key);
        /// <summary>The key comes up at the next frame.</summary>
        public static void Release(KeyCode key) => s_releaseNext.Add(key);
        /// <summary>The mouse wheel turns by delta at the next frame.</summary>
        public static void Scroll(float delta) => s_scrollNext += delta;

        internal static void BeginFrame()
        {
            s_down.Clear();
            foreach (var k in s_tapped) if (!s_holdNext.Contains(k)) s_held.Remove(k);
            s_tapped.Clear();
            foreach (var k in s_releaseNext) s_held.Remove(k);
            foreach (var k in s_holdNext.Concat(s_pressNext)) { if (s_held.Add(k)) s_down.Add(k); }
            foreach (var k in s_pressNext) if (!s_holdNext.Contains(k)) s_tapped.Add(k);
            s_pressNext.Clear(); s_holdNext.Clear(); s_releaseNext.Clear();
            mouseScrollDelta = new Vector2(0f, s_scrollNext);
            s_scrollNext = 0f;
        }
        internal static void Reset()
        {
            s_held.Clear(); s_down.Clear(); s_pressNext.Clear(); s_holdNext.Clear(); s_releaseNext.Clear(); s_tapped.Clear();
            s_scrollNext = 0f; mouseScrollDelta = Vector2.zero;
        }

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static Vector2 mouseScrollDelta { get; private set; }
    }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum LogType { Error, Warning, Log, Exception }

    public static partial class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        /// <summary>Every Debug line goes here after the console; hosts read the log through it.</summary>
        public static event LogCallback logMessageReceived;
        internal static void Emit(string text, LogType type) => logMessageReceived?.Invoke(text, "", type);
    }

    public static partial class Debug
    {
        /// <summary>When false, Debug lines reach only logMessageReceived (tests keep the console quiet).</summary>
        public static bool WriteToConsole = true;
        static void Write(string text, LogType type)
        {
            if (WriteToConsole)
            {
                string prefix = type == LogType.Log ? "" : "[" + type + "] ";
                (type == LogType.Log ? Console.Out : Console.Error).WriteLine(prefix + text);
            }
            Application.Emit(text, type);
        }
        public static void Log(object message) => Write(message?.ToString() ?? "Null", LogType.Log);
        public static void LogWarning(object message) => Write(message?.ToString() ?? "Null", LogType.Warning);
        public static void LogError(object message) => Write(message?.ToString() ?? "Null", LogType.Error);
        public static void LogException(Exception e) => Write(e?.ToString(), LogType.Exception);
    }
}
