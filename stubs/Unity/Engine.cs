// Stand-in for the Unity engine (UnityEngine): the player loop that the host drives (Engine, a
// stand-in-only class), Time on a real-time stopwatch, Application.Quit, and Debug logging into
// Player.log and the console.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        internal static int FrameCount;
        static readonly List<Object> _doomed = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();

        // Resets the clock and starts <gameFolder>/Player.log anew.
        public static void Start(string gameFolder)
        {
            Clock.Restart();
            Debug.unityLogger.Open(Path.Combine(gameFolder, "Player.log"));
        }

        // One frame: Start (first time), FixedUpdate, Update, LateUpdate, coroutines, then pending destroys.
        public static void Frame()
        {
            FrameCount++;
            var all = Behaviours();
            foreach (var b in all)
                if (Runs(b) && !b._started) { b._started = true; Send(b, "Start"); }
            // FixedUpdate runs exactly once per frame here, whatever time has passed, unlike
            // Unity, which runs it zero or more times on a fixed timestep.
            foreach (var message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var b in all)
                    if (b._started && Runs(b)) Send(b, message);
            // Coroutines resume after LateUpdate here; in Unity a coroutine that yielded null
            // resumes after Update and before LateUpdate.
            foreach (var b in all)
                foreach (var c in b._coroutines.ToArray())
                    if (c.Ready && b._coroutines.Contains(c))
                    {
                        c.Step();
                        if (c.Done) b._coroutines.Remove(c);
                    }
            while (_doomed.Count > 0)
            {
                var list = _doomed.ToArray();
                _doomed.Clear();
                foreach (var o in list) DestroyNow(o);
            }
        }

        // Frames about every 10 ms of real time for that long.
        public static void RunFor(double seconds)
        {
            double end = Time.realtimeSinceStartupAsDouble + seconds, next = Time.realtimeSinceStartupAsDouble;
            while (Time.realtimeSinceStartupAsDouble < end)
            {
                Frame();
                next += 0.01;
                double wait = next - Time.realtimeSinceStartupAsDouble;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
        }

        internal static MonoBehaviour[] Behaviours() => GameObject.All.ToArray().SelectMany(g => g.Components.OfType<MonoBehaviour>()).ToArray();
        static bool Runs(MonoBehaviour b) => !b._destroyed && b._awake && b.isActiveAndEnabled;

        // Messages are found by name on the type and its base types, public or not, as Unity does.
        internal static void Send(MonoBehaviour b, string message)
        {
            var type = b.GetType();
            if (!_messages.TryGetValue((type, message), out var m))
            {
                for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[(type, message)] = m;
            }
            try { m?.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // Awake at once, then OnEnable when the script is enabled on an active object.
        internal static void Wake(MonoBehaviour b)
        {
            b._awake = true;
            Send(b, "Awake");
            if (b.isActiveAndEnabled && !b._destroyed) Send(b, "OnEnable");
        }

        // The object's active-in-hierarchy state changed: its subtree hears of it.
        internal static void Activate(GameObject g, bool on)
        {
            foreach (var c in g.Components.ToArray())
            {
                if (!(c is MonoBehaviour b) || b._destroyed) continue;
                if (!on) b._coroutines.Clear();
                if (!b._awake) { if (on) Wake(b); }
                else if (b.enabled) Send(b, on ? "OnEnable" : "OnDisable");
            }
            foreach (var child in g.transform._children.ToArray())
                if (child._go.activeSelf) Activate(child._go, on);
        }

        internal static void DestroyLater(Object o) => _doomed.Add(o);

        static void DestroyNow(Object o)
        {
            // Destroying a Transform is silently skipped here, where Unity refuses it with a
            // logged error.
            if (o._destroyed || o is Transform) return;
            if (o is GameObject g)
            {
                if (g.activeInHierarchy) Activate(g, false);
                Bury(g);
                var p = g.transform._parent;
                if (!(p is null)) p._children.Remove(g.transform);
                g.transform._parent = null;
                return;
            }
            if (o is MonoBehaviour b && b._awake)
            {
                if (b.isActiveAndEnabled) Send(b, "OnDisable");
                Send(b, "OnDestroy");
                b._coroutines.Clear();
            }
            if (o is Component c) c._go.Components.Remove(c);
            o._destroyed = true;
        }

        static void Bury(GameObject g)
        {
            foreach (var c in g.Components.ToArray())
                if (c is MonoBehaviour b && b._awake) { b._coroutines.Clear(); Send(b, "OnDestroy"); }
            foreach (var child in g.transform._children.ToArray()) Bury(child._go);
            foreach (var c in g.Components) c._destroyed = true;
            g._destroyed = true;
            GameObject.All.Remove(g);
        }
    }

    public static class Time
    {
        /// <summary>
        /// Counted from the last Engine.Start, which restarts the clock, not from the program's
        /// start as in Unity.
        /// </summary>
        public static double realtimeSinceStartupAsDouble => Engine.Clock.Elapsed.TotalSeconds;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        /// <summary>
        /// Read afresh on each call and never scaled, unlike Unity, where Time.time is fixed at the
        /// frame's start and follows timeScale.
        /// </summary>
        public static float time => realtimeSinceStartup;
        public static float unscaledTime => realtimeSinceStartup;
    }

    public static class Application
    {
        /// <summary>
        /// Only sends OnApplicationQuit to woken scripts; unlike Unity's built player, the program
        /// keeps running.
        /// </summary>
        public static void Quit()
        {
            foreach (var b in Engine.Behaviours())
                if (b._awake) Engine.Send(b, "OnApplicationQuit");
        }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        public static Logger unityLogger { get; } = new Logger();
        public static void Log(object message) => unityLogger.Log(LogType.Log, message);
        public static void Log(object message, Object context) => unityLogger.Log(LogType.Log, message, context);
        public static void LogWarning(object message) => unityLogger.Log(LogType.Warning, message);
        public static void LogError(object message) => unityLogger.Log(LogType.Error, message);
        public static void LogException(Exception exception) => unityLogger.Log(LogType.Exception, exception);
    }

    public class Logger
    {
        StreamWriter _file;
        internal Logger() { }

        internal void Open(string path)
        {
            _file?.Dispose();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            _file = new StreamWriter(path, false) { AutoFlush = true };
        }

        // Two separate, non-inlined methods: Harmony patches each (prefix parameters bound by name).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Log(LogType logType, object message) => Write(logType, message);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Log(LogType logType, object message, Object context) => Write(logType, message);

        void Write(LogType logType, object message)
        {
            string line = (logType == LogType.Log ? "" : logType + ": ") + (message?.ToString() ?? "Null");
            Console.WriteLine(line);
            _file?.WriteLine(line);
        }
    }
}
