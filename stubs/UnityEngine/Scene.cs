// Stand-in of Unity's player loop for the Coastal Fishing mod: not the real engine.
// Scene.RunFrame and Scene.Reset are stand-in only: the host calls them where Unity's loop and scene loads would run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static double timeAsDouble { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 here, while Unity reports the size of the actual
        /// window or display.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) => m_seconds = seconds;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        internal readonly Stack<IEnumerator> m_stack = new();
        internal double m_resumeAt = double.MinValue;
        internal int m_resumeFrame;
        internal bool m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_stack.Push(routine); }

        // Runs until the next yield that waits; a nested IEnumerator runs to its end before the outer one goes on.
        internal void Step()
        {
            while (!m_done && m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                if (!top.MoveNext()) { m_stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: m_stack.Push(nested); continue;
                    case WaitForSeconds w: m_resumeAt = Time.timeAsDouble + w.m_seconds; m_resumeFrame = Time.frameCount + 1; return;
                    case Coroutine other: m_resumeAt = double.MaxValue; m_waitFor = other; return;
                    default: m_resumeAt = double.MinValue; m_resumeFrame = Time.frameCount + 1; return;
                }
            }
            m_done = true;
        }
        internal Coroutine m_waitFor;
        internal bool Ready => m_waitFor != null ? m_waitFor.m_done : Time.frameCount >= m_resumeFrame && Time.timeAsDouble >= m_resumeAt - 1e-6;
    }

    /// <summary>The loaded scene and the frame loop (stand-in only).</summary>
    public static class Scene
    {
        internal static readonly List<GameObject> Objects = new();
        internal static readonly List<Object> PendingDestroy = new();
        internal static readonly List<Coroutine> Coroutines = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new();

        /// <summary>Called with every exception a script throws in a frame (the log, in Unity).</summary>
        public static Action<Exception> OnException = e => Console.Error.WriteLine(e);

        /// <summary>Runs one frame of the given length: Start, Update, coroutines, LateUpdate, OnGUI, destroys.</summary>
        public static void RunFrame(float seconds)
        {
            Time.frameCount++;
            Time.deltaTime = seconds;
            Time.timeAsDouble += seconds;
            Time.time = (float)Time.timeAsDouble;

            foreach (var b in Live()) if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; Send(b, "Start"); }
            foreach (var b in Live()) if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (var c in Coroutines.ToList())
            {
                if (c.m_done) continue;
                // Disabling only the script also ends its coroutines here. Unity keeps a coroutine
                // running when its behaviour is disabled and stops it only when the object is
                // deactivated or destroyed.
                if (!c.m_owner || !c.m_owner.isActiveAndEnabled) { c.m_done = true; continue; }
                if (c.Ready) { c.m_waitFor = null; Try(c.Step); }
            }
            Coroutines.RemoveAll(c => c.m_done);
            foreach (var b in Live()) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            GUI.Labels.Clear();
            // OnGUI runs once per frame here, while Unity calls it for each GUI event, at least
            // once for layout and once for repaint.
            foreach (var b in Live()) if (b.isActiveAndEnabled) Send(b, "OnGUI");
            foreach (var o in PendingDestroy.ToList()) DestroyNow(o);
            PendingDestroy.Clear();
        }

        /// <summary>Loads an empty scene: every object that DontDestroyOnLoad did not keep is destroyed.</summary>
        public static void Reset()
        {
            foreach (var go in Objects.Where(g => g.transform.parent == null && !g.m_keep).ToList()) DestroyNow(go);
            PendingDestroy.Clear();
        }

        private static List<MonoBehaviour> Live() =>
            Objects.Where(g => g && g.activeInHierarchy).SelectMany(g => g.Own<MonoBehaviour>()).Where(b => b.m_awake).ToList();

        private static void Try(Action a)
        {
            try { a(); }
            catch (Exception e) { OnException(e is TargetInvocationException t ? t.InnerException : e); }
        }

        internal static void Send(Component c, string message)
        {
            var type = c.GetType();
            if (!Messages.TryGetValue((type, message), out var m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            if (m != null) Try(() => m.Invoke(c, null));
        }

        internal static void WakeComponent(Component c)
        {
            if (!c || c.m_awake) return;
            c.m_awake = true;
            Send(c, "Awake");
            if (c is Behaviour b && b.enabled && c) Send(c, "OnEnable");
        }

        internal static void Wake(GameObject go)
        {
            foreach (var g in go.SelfAndDescendants().ToList())
                if (g.activeInHierarchy)
                    foreach (var c in g.m_components.ToList())
                    {
                        if (!c.m_awake) WakeComponent(c);
                        else if (c is Behaviour b && b.enabled) Send(c, "OnEnable");
                    }
        }

        internal static void Deactivated(GameObject go)
        {
            foreach (var g in go.SelfAndDescendants().ToList())
                foreach (var c in g.m_components.ToList())
                    if (c.m_awake && c is Behaviour b && b.enabled) Send(c, "OnDisable");
        }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (var g in go.SelfAndDescendants().Reverse().ToList())
                {
                    foreach (var c in g.m_components.ToList()) DestroyComponent(c, g.activeInHierarchy);
                    g.m_destroyed = true;
                    Objects.Remove(g);
                }
                go.transform.DetachFromParent();
            }
            else if (o is Component c && c is not Transform)
            {
                DestroyComponent(c, c.gameObject.activeInHierarchy);
                c.gameObject.m_components.Remove(c);
            }
            else o.m_destroyed = true;
        }

        private static void DestroyComponent(Component c, bool active)
        {
            if (!c) return;
            if (c.m_awake)
            {
                if (active && c is Behaviour b && b.enabled) Send(c, "OnDisable");
                Send(c, "OnDestroy");
            }
            c.m_destroyed = true;
        }
    }

    public static class Resources
    {
        /// <summary>
        /// Only objects on Scene.Objects and their components are found. Unity also returns loaded
        /// assets such as materials and textures.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Scene.Objects.Where(g => g).SelectMany(g => g is T t ? new[] { t } : g.Own<T>()).ToArray();
    }
}
