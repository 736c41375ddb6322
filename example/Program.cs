// The example host: stands in for BepInEx's IL2CPP chainloader and the game's executable. It binds
// the plugin's config where BepInEx keeps it, calls Plugin.Load(), boots the game stand-in's main
// menu and runs the player loop at about 60 frames a second, reading console lines as the player's
// hands. Launch arguments pass through (Environment.GetCommandLineArgs), so +connect_lobby works.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using BepInEx;
using BonkCoop;
using Steamworks;
using UnityEngine;

namespace Example;

public static class Host
{
    public const float FrameTime = 1f / 60f;
    public static bool Quit { get; private set; }
    static readonly Stopwatch _clock = Stopwatch.StartNew();
    static double _nextFrame;

    /// <summary>What BepInEx and the game do at start: the plugin loads, then the main menu.</summary>
    public static Plugin Start(string gameDir)
    {
        Paths.GameRootPath = gameDir;
        var plugin = new Plugin();
        plugin.Load();
        GameStandIn.Boot();
        return plugin;
    }

    /// <summary>One frame of the game, paced to real time.</summary>
    public static void Frame()
    {
        double wait = _nextFrame - _clock.Elapsed.TotalSeconds;
        if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
        _nextFrame = Math.Max(_nextFrame, _clock.Elapsed.TotalSeconds - FrameTime) + FrameTime;
        StandInEngine.Frame(FrameTime);
        SteamAPI.RunCallbacks();
    }

    public static void Wait(float seconds)
    {
        for (int i = (int)Math.Ceiling(seconds / FrameTime); i > 0; i--) Frame();
    }

    /// <summary>Does one console command; returns what it prints.</summary>
    public static string Run(string line)
    {
        string[] w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return "";
        string arg = w.Length > 1 ? w[1].Trim() : "";
        switch (w[0].ToLowerInvariant())
        {
            case "click":
                // The click lands on the next frame's input, as a mouse click would.
                bool hit = StandInEngine.Click(arg);
                Frame();
                return hit ? $"clicked {arg}" : $"no button '{arg}' to click";
            case "key":
                Input.PressKey(Enum.Parse<KeyCode>(arg, true));
                Frame();
                return $"pressed {arg}";
            case "clipboard":
                GUIUtility.systemCopyBuffer = arg;
                return $"clipboard: {arg}";
            case "wait":
                Wait(float.Parse(arg, CultureInfo.InvariantCulture));
                return "";
            case "screen":
                return StandInEngine.DumpScreen();
            case "walk":
                string[] xz = arg.Split(' ');
                GameStandIn.Walk(float.Parse(xz[0], CultureInfo.InvariantCulture), float.Parse(xz[1], CultureInfo.InvariantCulture));
                return "walking";
            case "goto":
                // Walks to the named object and stops beside it.
                GameObject target = GameObject.Find(arg);
                if (target == null || GameStandIn.LocalBody() == null) return $"no {arg} to go to";
                for (int i = 0; i < 1200; i++)
                {
                    Vector3 to = target.transform.position - GameStandIn.LocalBody().position;
                    to.y = 0f;
                    if (to.magnitude < 1.5f) break;
                    GameStandIn.Walk(to.x, to.z);
                    Frame();
                }
                GameStandIn.StopWalking();
                return $"beside {arg}";
            case "look":
                return GameStandIn.Describe();
            case "stop":
                GameStandIn.StopWalking();
                return "stopped";
            case "pause":
                GameStandIn.OpenPause();
                Frame();
                return "pause menu";
            case "damage":
                GameStandIn.Damage(float.Parse(arg, CultureInfo.InvariantCulture));
                return $"took {arg} damage";
            case "use":
                return GameStandIn.UseNearest(arg);
            case "joingame":
                return SteamStandIn.JoinFriendGame(arg) ? $"joining {arg}'s game" : "";
            case "steam":
                return SteamStandIn.Describe();
            case "quit":
                Quit = true;
                return "bye";
            default:
                return "commands: click <label>, key <Escape|F7|F8|...>, clipboard <text>, wait <seconds>, screen, "
                    + "walk <x> <z>, goto <object>, stop, look, pause, damage <n>, use <type>, joingame <friend>, steam, quit";
        }
    }

    static void Main()
    {
        Start(Environment.CurrentDirectory);
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string l;
            while ((l = Console.ReadLine()) != null) lines.Add(l);
            lines.Add("quit");
        }) { IsBackground = true }.Start();

        while (!Quit)
        {
            while (!Quit && lines.TryTake(out string line))
            {
                try
                {
                    string output = Run(line);
                    if (output.Length > 0) Console.WriteLine(output);
                }
                catch (Exception e)
                {
                    Console.WriteLine($"'{line}' failed: {e.Message}");
                }
            }
            Frame();
        }
    }
}
