// Stand-in for UnityEngine (core): objects, components, time, input and maths, plus the engine's
// own part, Engine: the frame loop that drives every live MonoBehaviour.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        /// <summary>The live objects of a type: components on active game objects.</summary>
        public static Object[] FindObjectsOfType(Il2CppSystem.Type type)
        {
            var found = new List<Object>();
            foreach (GameObject go in Engine.Live)
                if (go.activeInHierarchy)
                    foreach (Component c in go.Components)
                        if (type.Managed.IsInstanceOfType(c)) found.Add(c);
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name) { Engine.Live.Add(this); }

        public bool activeInHierarchy => _active;

        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            Components.Add(c);
            return c;
        }
    }

    public static class Time
    {
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
    }

    public static class Input
    {
        internal static HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> Before = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);

        /// <summary>True on the frame the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key) && !Before.Contains(key);
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Pause, ScrollLock,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        Insert, Delete, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt,
        BackQuote, Minus, Equals, LeftBracket, RightBracket, Backslash, Semicolon, Quote, Comma, Period, Slash
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        public static int Abs(int v) => Math.Abs(v);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    /// <summary>What GUI drew in a pass of OnGUI: a label (Text set) or a filled rect (Text null).</summary>
    public sealed record Drawn(Rect Rect, Color Color, string Text, EventType Pass);

    /// <summary>
    /// The engine's frame loop: advances Time, applies the frame's keys, calls every live
    /// MonoBehaviour's Update, then its OnGUI for a Layout and a Repaint event.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();

        /// <summary>What GUI drew in the last frame's OnGUI passes; what shows is the Repaint pass's.</summary>
        public static readonly List<Drawn> Drawn = new List<Drawn>();

        /// <summary>Starts the scene over as a new process would: no live objects, no keys, nothing drawn.
        /// The clock goes on.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Live) go.SetActive(false);
            Live.Clear();
            Input.Held = new HashSet<KeyCode>();
            Input.Before = new HashSet<KeyCode>();
            Drawn.Clear();
        }

        /// <summary>Runs one frame of dt seconds with the given keys held.</summary>
        public static void Step(float dt, params KeyCode[] held)
        {
            Time.frameCount++;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.unscaledDeltaTime = dt;
            Input.Before = Input.Held;
            Input.Held = new HashSet<KeyCode>(held);

            var behaviours = new List<MonoBehaviour>();
            foreach (GameObject go in Live.ToArray())
                if (go.activeInHierarchy)
                    foreach (Component c in go.Components)
                        if (c is MonoBehaviour mb) behaviours.Add(mb);

            foreach (MonoBehaviour mb in behaviours) Call(mb, "Update");
            Drawn.Clear();
            Event.current = new Event { type = EventType.Layout };
            foreach (MonoBehaviour mb in behaviours) Call(mb, "OnGUI");
            Event.current = new Event { type = EventType.Repaint };
            foreach (MonoBehaviour mb in behaviours) Call(mb, "OnGUI");
            Event.current = null;
        }

        // Unity finds these messages by name, private or not.
        private static void Call(MonoBehaviour mb, string message)
        {
            MethodInfo m = mb.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            m?.Invoke(mb, null);
        }
    }
}
