// Stand-in for Unity's player loop and its globals (Time, Application, Screen, Cursor): Engine.Frame
// runs one frame over the live behaviours (Start, Update, OnGUI per input event, one Repaint pass).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<MonoBehaviour> _started = new HashSet<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        private static Vector2 _mouse;

        internal static bool Repainting { get; private set; }

        internal static void Register(GameObject go) => _objects.Add(go);

        // Unity runs Awake as soon as the component is added.
        internal static void Register(MonoBehaviour b)
        {
            _behaviours.Add(b);
            Send(b, "Awake");
        }

        internal static GameObject[] Objects()
        {
            _objects.RemoveAll(o => o.destroyed);
            return _objects.ToArray();
        }

        private static bool Live(MonoBehaviour b) =>
            !b.destroyed && b.enabled && b.gameObject is { destroyed: false, activeSelf: true };

        public static void Frame(float dt, IList<Event> input)
        {
            Time.Advance(dt);
            Keyboard.BeginFrame();
            try
            {
                _behaviours.RemoveAll(b => b.destroyed);
                // Behaviours added during this frame wait for the next one, as in Unity.
                foreach (var b in _behaviours.ToArray())
                    if (!_started.Contains(b) && Live(b)) { _started.Add(b); Send(b, "Start"); }
                foreach (var b in _behaviours.ToArray())
                    if (_started.Contains(b) && Live(b)) Send(b, "Update");

                foreach (var e in input ?? Array.Empty<Event>())
                {
                    if (e.isMouse) _mouse = e.screenPosition;
                    else e.screenPosition = _mouse;
                    Gui(e);
                }
                GUI.Drawn.Clear();
                Repainting = true;
                Gui(new Event { type = EventType.Repaint, screenPosition = _mouse });
            }
            finally
            {
                Repainting = false;
                Event.current = null;
                Keyboard.EndFrame();
            }
        }

        private static void Gui(Event e)
        {
            foreach (var b in _behaviours.ToArray())
            {
                if (!_started.Contains(b) || !Live(b)) continue;
                Event.current = e;
                GUI.BeginPass();
                Send(b, "OnGUI");
            }
        }

        public static void Quit()
        {
            foreach (var b in _behaviours.ToArray())
                if (!b.destroyed && b.gameObject is { destroyed: false }) Send(b, "OnApplicationQuit");
        }

        // A message is found on the type or a base, whatever its visibility; a throw is logged and
        // the loop goes on, as Unity does.
        private static void Send(MonoBehaviour b, string message)
        {
            Type type = b.GetType();
            if (!_messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                _messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException ex)
            {
                Console.Out.WriteLine($"[Error  :Unity] {type.Name}.{message}: {ex.InnerException}");
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        // Frame time, not the wall clock, so runs replay the same.
        public static float realtimeSinceStartup { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt;
            time += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }
    }

    public enum SystemLanguage { English, French, Unknown }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "StandIns", "persistent");
        // The player texts are French; a host sets English to check the other language.
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.French;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }
}
