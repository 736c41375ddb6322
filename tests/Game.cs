using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using BonkCoop.Steam;
using BonkCoop.UI;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The one game process of the tests: the example host's loader, started once, with the
/// console captured. The plugin is static, so every test shares it.</summary>
public static class Game
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "bonkcoop-tests-" + Environment.ProcessId);
    public static string Dir => Path.Combine(Root, "game1");
    public static string SteamDir => Path.Combine(Root, "steam");
    static readonly StringBuilder _log = new();
    static bool _started;

    public static void Start()
    {
        if (_started) return;
        _started = true;
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("STEAM_USER_ID", "1001");
        Environment.SetEnvironmentVariable("STEAM_USER_NAME", "Alice");
        Environment.SetEnvironmentVariable("STEAM_SHARE_DIR", SteamDir);
        Console.SetOut(TextWriter.Synchronized(new StringWriter(_log)));
        Host.Start(Dir);
        Host.Wait(0.5f);
    }

    /// <summary>Everything printed since the start.</summary>
    public static string Log => _log.ToString();
    public static int Mark() => _log.Length;
    public static string Since(int mark) => _log.ToString(mark, _log.Length - mark);

    public static string Do(string command)
    {
        Start();
        return Host.Run(command);
    }

    public static string Screen() => Host.Run("screen");

    /// <summary>Back on the main menu, out of any lobby, as the tests before may have left it.</summary>
    public static void ToMenu()
    {
        Start();
        if (SteamLobby.State != SteamLobby.LobbyState.None) SteamLobby.Leave();
        if (MultiplayerScreen.IsOpen) MultiplayerScreen.Close();
        Host.Wait(0.2f);
    }

    /// <summary>Hosts a lobby from the main menu; returns its id.</summary>
    public static ulong HostLobby()
    {
        ToMenu();
        Do("click Multiplayer");
        Do("click Host game");
        Assert.True(ScreenShows("Alice's Lobby"));
        return SteamLobby.LobbyId;
    }

    /// <summary>Runs frames until the condition holds; false after the timeout.</summary>
    public static bool Until(Func<bool> condition, float seconds = 10f)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed.TotalSeconds > seconds) return false;
            Host.Frame();
        }
        return true;
    }

    public static bool ScreenShows(string text, float seconds = 10f) => Until(() => Screen().Contains(text), seconds);
}
