using System;
using System.IO;
using System.Text;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.Scripts.Actors.Player;
using BonkCoop;
using BonkCoop.Steam;
using BonkCoop.Sync;
using BonkCoop.UI;
using Example;
using UnityEngine;
using UnityEngine.SceneManagement;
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
    static Plugin _plugin;

    /// <summary>One of the plugin's settings, as the config file holds it.</summary>
    public static BepInEx.Configuration.ConfigEntry<int> Setting(string key)
    {
        Start();
        return _plugin.Config.Bind("Testing", key, 0);
    }

    public static void Start()
    {
        if (_started) return;
        _started = true;
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("STEAM_USER_ID", "1001");
        Environment.SetEnvironmentVariable("STEAM_USER_NAME", "Alice");
        Environment.SetEnvironmentVariable("STEAM_SHARE_DIR", SteamDir);
        Console.SetOut(TextWriter.Synchronized(new StringWriter(_log)));
        _plugin = Host.Start(Dir);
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

    /// <summary>Back on the main menu, out of any lobby and with no lobby pick, as the tests before
    /// may have left it.</summary>
    public static void ToMenu()
    {
        Start();
        if (SteamLobby.State != SteamLobby.LobbyState.None) SteamLobby.Leave();
        SteamLobby.SetCharacter("", "");
        if (MultiplayerScreen.IsOpen) MultiplayerScreen.Close();
        if (SceneManager.GetActiveScene().name != "MainMenu") SceneManager.LoadScene("MainMenu");
        Assert.True(ScreenShows("[button] Multiplayer"));
    }

    /// <summary>Alice hosts, Bob joins and both pick (Bear, Fox); the host starts Desert, tier 2,
    /// Swarm, and both are in the run. A late Bob hangs while the host starts, and goes on 4 s later.</summary>
    public static OtherPlayer RunTogether(bool late = false)
    {
        var bob = HostWithBob(out _);
        foreach (string c in new[] { "click Select character", "click Fox", "click Confirm", "click Ready" }) bob.Do(c);
        foreach (string c in new[] { "click Select character", "click Bear", "click Confirm", "click Ready" }) Do(c);
        Assert.True(ScreenShows("[button] Start\n"));
        foreach (string c in new[] { "click Start", "click Desert", "click Tier 2", "click Swarm" }) Do(c);
        if (late) bob.Stop();
        Do("click Start run");
        if (late)
        {
            Host.Wait(4f);
            bob.Resume();
        }
        Assert.True(bob.WaitFor("Joining host's run"));
        Assert.True(Until(() => CoopManager.Remotes.Any(r => r.Root != null), 20f));
        Assert.True(bob.ScreenShows("BossSpawner"));
        // A revive in the test before leaves its short protection from damage.
        Assert.True(Until(() => !DownedSync.Protected));
        return bob;
    }

    /// <summary>Bob hosts, Alice joins from the friends list and both pick; Bob starts Forest, and
    /// Alice plays it as a client.</summary>
    public static OtherPlayer JoinBobsRun()
    {
        ToMenu();
        var bob = new OtherPlayer("Bob", 1002);
        Assert.True(bob.WaitFor("Multiplayer button added"));
        foreach (string c in new[] { "click Multiplayer", "click Host game", "wait 0.5", "click Select character", "click Fox", "click Confirm", "click Ready" }) bob.Do(c);
        Assert.True(bob.WaitFor("Picked Fox"));
        Do("click Multiplayer");
        Assert.True(ScreenShows("[button] Join"));
        Do("click Join");
        Assert.True(ScreenShows("Bob's Lobby", 20f));
        foreach (string c in new[] { "click Select character", "click Bear", "click Confirm", "click Ready" }) Do(c);
        Assert.True(bob.ScreenShows("[button] Start\n"));
        foreach (string c in new[] { "click Start", "click Forest", "click Start run" }) bob.Do(c);
        Assert.True(Until(() => CoopManager.Remotes.Any(r => r.Root != null) && GameObject.Find("BossSpawner") != null, 20f), Log);
        return bob;
    }

    /// <summary>A run alone from the main menu: Play, the first character, the first map.</summary>
    public static void PlaySolo()
    {
        foreach (string c in new[] { "click Play", "click Confirm", "click Start run" }) Do(c);
        Assert.True(Until(() => MyPlayer.Instance != null && MyPlayer.Instance.playerRenderer != null));
        Host.Wait(0.5f);
    }

    /// <summary>Alice hosts a lobby and Bob joins it from his command line.</summary>
    public static OtherPlayer HostWithBob(out ulong lobby)
    {
        lobby = HostLobby();
        var bob = new OtherPlayer("Bob", 1002, $"+connect_lobby {lobby}");
        Assert.True(Until(() => SteamLobby.Members.Count == 2, 20f));
        return bob;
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

    /// <summary>Runs frames until the condition holds; false after that many seconds of game time.</summary>
    public static bool Until(Func<bool> condition, float seconds = 10f)
    {
        for (int frames = (int)(seconds / Host.FrameTime); !condition(); frames--)
        {
            if (frames <= 0) return false;
            Host.Frame();
        }
        return true;
    }

    /// <summary>Where the screen dump puts a named world object, or null.</summary>
    public static Vector3? Position(string screen, string name)
    {
        var m = Regex.Match(screen, $@"(?m)^\s*{Regex.Escape(name)} \((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
        if (!m.Success) return null;
        float F(int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
        return new Vector3(F(1), F(2), F(3));
    }

    public static bool ScreenShows(string text, float seconds = 10f) => Until(() => Screen().Contains(text), seconds);
}
