// Stand-in for Unity's player loop and engine statics: Time, Input (fed by the host), KeyCode, a seeded
// UnityEngine.Random whose state can be saved and restored, Application, Screen, Cursor, Debug, and the
// stand-in-only driver StandInEngine (Frame, DumpScreen, Click) that replaces the engine and renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace UnityEngine;

public static class Time
{
    public static float time { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static float realtimeSinceStartup { get; private set; }
    public static int frameCount { get; private set; }
    public static float timeScale { get; set; } = 1f;

    internal static void Advance(float dt)
    {
        frameCount++;
        unscaledDeltaTime = dt;
        deltaTime = dt * timeScale;
        time += deltaTime;
        unscaledTime += dt;
        realtimeSinceStartup += dt;
    }
}

public enum KeyCode
{
    None = 0,
    Backspace = 8,
    Tab = 9,
    Return = 13,
    Escape = 27,
    Space = 32,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    Delete = 127,
    UpArrow = 273, DownArrow, RightArrow, LeftArrow,
    F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    Mouse0 = 323, Mouse1, Mouse2,
}

/// <summary>Keys pressed by the host count for the next frame only.</summary>
public static class Input
{
    private static readonly HashSet<KeyCode> Down = new();

    public static Vector3 mousePosition { get; set; }

    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

    /// <summary>Stand-in only: the key goes down for the next frame.</summary>
    public static void PressKey(KeyCode key) => Down.Add(key);

    internal static void EndFrame() => Down.Clear();
}

/// <summary>Xorshift128 generator; the same seed gives the same sequence, and state restores it exactly.</summary>
public static class Random
{
    [Serializable]
    public struct State
    {
        internal uint s0, s1, s2, s3;
    }

    private static State _s;

    static Random() => InitState(Environment.TickCount);

    public static State state { get => _s; set => _s = value; }

    public static void InitState(int seed)
    {
        uint s = (uint)seed;
        _s.s0 = s;
        _s.s1 = s = 1812433253u * s + 1u;
        _s.s2 = s = 1812433253u * s + 1u;
        _s.s3 = 1812433253u * s + 1u;
    }

    private static uint Next()
    {
        uint t = _s.s0 ^ (_s.s0 << 11);
        _s.s0 = _s.s1;
        _s.s1 = _s.s2;
        _s.s2 = _s.s3;
        _s.s3 = _s.s3 ^ (_s.s3 >> 19) ^ t ^ (t >> 8);
        return _s.s3;
    }

    /// <summary>0 to 1, both included.</summary>
    public static float value => (Next() & 0x7FFFFFu) / 8388607f;

    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

    /// <summary>min included, max excluded (reversed bounds count down from min).</summary>
    public static int Range(int minInclusive, int maxExclusive)
    {
        long span = (long)maxExclusive - minInclusive;
        if (span == 0) return minInclusive;
        long step = (long)(Next() % (ulong)Math.Abs(span));
        return (int)(span > 0 ? minInclusive + step : minInclusive - step);
    }
}

public static class Application
{
    public static bool runInBackground { get; set; }
    public static string version => "1.0";

    public static void Quit() { }
}

public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public enum CursorLockMode
{
    None,
    Locked,
    Confined,
}

public static class Cursor
{
    public static bool visible { get; set; } = true;
    public static CursorLockMode lockState { get; set; }
}

public static class Debug
{
    public static void Log(object message) => Console.Out.WriteLine($"[Unity] {message}");
    public static void LogWarning(object message) => Console.Out.WriteLine($"[Unity] Warning: {message}");
    public static void LogError(object message) => Console.Out.WriteLine($"[Unity] Error: {message}");
}

/// <summary>Stand-in only: the host drives the engine with this, one call per frame.</summary>
public static class StandInEngine
{
    private static List<MonoBehaviour> Behaviours() =>
        World.Objects.Where(go => World.Alive(go) && go.activeInHierarchy)
            .SelectMany(go => go.m_Components.OfType<MonoBehaviour>()).ToList();

    /// <summary>One frame: time, Start/Update, coroutines, physics, LateUpdate, OnGUI, end-of-frame destroys.</summary>
    public static void Frame(float deltaTime)
    {
        Time.Advance(deltaTime);

        List<MonoBehaviour> list = Behaviours();
        foreach (MonoBehaviour b in list)
        {
            if (!b.m_Started && b.isActiveAndEnabled)
            {
                b.m_Started = true;
                if (World.Call(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
            }
        }
        foreach (MonoBehaviour b in list)
        {
            if (b.m_Started && b.isActiveAndEnabled) World.Call(b, "Update");
        }

        World.RunCoroutines(false);

        foreach (Rigidbody rb in Object.FindObjectsOfType<Rigidbody>()) rb.Integrate(Time.deltaTime);

        list = Behaviours();
        foreach (MonoBehaviour b in list)
        {
            if (b.m_Started && b.isActiveAndEnabled) World.Call(b, "LateUpdate");
        }

        GUI.Drawn.Clear();
        foreach (MonoBehaviour b in Behaviours())
        {
            if (b.isActiveAndEnabled && World.Has(b, "OnGUI")) World.Call(b, "OnGUI");
        }
        GUI.Armed = null;

        World.RunCoroutines(true);
        World.ProcessDestroys();
        Input.EndFrame();
    }

    /// <summary>What the screen shows: canvases, IMGUI boxes and labels, then the named world objects.</summary>
    public static string DumpScreen()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"== Screen (frame {Time.frameCount}) ==");
        UI.StandInUi.DumpCanvases(sb);

        (string Kind, Rect Rect, string Text) last = default;
        foreach (var d in GUI.Drawn)
        {
            // the same text drawn again a pixel or two away is its own shadow
            bool shadow = d.Kind == last.Kind && d.Text == last.Text
                && Math.Abs(d.Rect.x - last.Rect.x) <= 2f && Math.Abs(d.Rect.y - last.Rect.y) <= 2f;
            if (!string.IsNullOrEmpty(d.Text) && !shadow)
            {
                sb.AppendLine($"[{d.Kind}] {d.Text}");
            }
            last = d;
        }

        sb.AppendLine("-- World --");
        foreach (GameObject root in World.Objects.Where(g => World.Alive(g) && g.transform.m_Parent == null).ToList())
        {
            if (!Shown(root)) continue;
            Line(sb, root, 0);
            foreach (Transform child in root.transform.m_Children)
            {
                if (Shown(child.gameObject)) Line(sb, child.gameObject, 1);
            }
        }
        return sb.ToString();
    }

    private static bool Shown(GameObject go) =>
        go.activeInHierarchy && go.m_Name.Length > 0 && !go.m_Name.StartsWith("_") && go.GetComponent<Canvas>() == null;

    private static void Line(StringBuilder sb, GameObject go, int depth)
    {
        Vector3 p = go.transform.position;
        static float R(float v) => MathF.Round(v * 10f) / 10f + 0f;
        sb.Append(' ', depth * 2).AppendLine(string.Format(CultureInfo.InvariantCulture, "{0} ({1:F1}, {2:F1}, {3:F1})",
            go.m_Name, R(p.x), R(p.y), R(p.z)));
    }

    /// <summary>Clicks a uGUI button with that label, or the IMGUI button with that text on the next OnGUI.</summary>
    public static bool Click(string label)
    {
        if (UI.StandInUi.Click(label)) return true;
        GUI.Armed = label;
        return GUI.Drawn.Any(d => d.Kind == "gui button" && d.Text == label);
    }
}
