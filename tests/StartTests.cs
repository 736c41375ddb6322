using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests;

public class StartTests
{
    // Job 1: the plugin loads as BepInEx loads it, binds its config and starts its manager.
    [Fact]
    public void PluginLoads()
    {
        Game.Start();
        string log = Game.Log;
        // Without the game's native code the shared-code check steps aside and every hook goes in.
        Assert.Contains("Shared code check unavailable (DllNotFoundException); every hook is applied", log);
        Assert.Matches(@"Hooks: [1-9]\d* added, 0 skipped for safety", log);
        Assert.Contains("Interactables patched: 16", log);
        Assert.Contains("BonkCoop 0.2.3 loaded!", log);
        Assert.Contains("Steam lobby results registered", log); // CoopManager's first Update
        string cfg = File.ReadAllText(Path.Combine(Game.Dir, "BepInEx", "config", "BonkCoop.cfg"));
        foreach (string key in new[] { "SoloTestMode", "FakeLatencyMs", "FakePacketLossPercent", "DebugSharedSeed", "ShowOverlay" })
            Assert.Matches(new Regex($@"(?m)^{key} = "), cfg);
    }

    // Job 2: the Multiplayer button sits in the main menu and opens the Multiplayer screen;
    // Back and Escape close it.
    [Fact]
    public void MultiplayerButtonOpensAndClosesTheScreen()
    {
        Game.Start();
        Assert.True(Game.ScreenShows("[button] Multiplayer"));
        string menu = Game.Screen();
        Assert.Contains("[button] Play", menu);
        Assert.Contains("[button] Unlocks", menu);

        Game.Do("click Multiplayer");
        Assert.True(Game.ScreenShows("[button] Host game"));
        string screen = Game.Screen();
        Assert.Contains("Join a friend", screen);
        Assert.Contains("[button] Join lobby code from clipboard", screen);
        Assert.DoesNotContain("[button] Play", screen);

        Game.Do("click Back");
        Assert.True(Game.ScreenShows("[button] Play"));
        Assert.DoesNotContain("Host game", Game.Screen());

        Game.Do("click Multiplayer");
        Assert.True(Game.ScreenShows("[button] Host game"));
        Game.Do("key Escape");
        Assert.True(Game.ScreenShows("[button] Play"));
        Assert.DoesNotContain("Host game", Game.Screen());
    }

    // Job 11: F7 shows the status box, F8 switches solo test mode; both are saved.
    [Fact]
    public void OverlayAndSoloTestToggle()
    {
        Game.Start();
        string cfg = Path.Combine(Game.Dir, "BepInEx", "config", "BonkCoop.cfg");
        Game.Do("key F7");
        Assert.True(Game.ScreenShows("Offline"));
        Assert.Contains("ShowOverlay = true", File.ReadAllText(cfg));

        Game.Do("key F8");
        Assert.True(Game.ScreenShows("Solo test"));
        Assert.Contains("SoloTestMode = true", File.ReadAllText(cfg));
        Game.Do("key F8");
        Assert.True(Game.ScreenShows("Offline"));
        Assert.Contains("SoloTestMode = false", File.ReadAllText(cfg));

        Game.Do("key F7");
        Assert.True(Game.Until(() => !Game.Screen().Contains("Offline")));
    }
}
