using System.Linq;
using System.Text.RegularExpressions;
using Assets.Scripts.Actors.Player;
using BonkCoop;
using BonkCoop.Steam;
using BonkCoop.UI;
using UnityEngine;
using Xunit;

namespace Tests;

public class RunTests
{
    static string Props(string screen) => string.Join("\n", Regex.Matches(screen, @"(?m)^(Tree|Rock|Crystal|Chest|Shrine\w*) \(.*\)$").Select(m => m.Value));

    // Job 7: the host's map pick starts the same run for every client, each with its own pick;
    // the lobby screens close.
    [Fact]
    public void HostStartsTheRunForEveryone()
    {
        using var bob = Game.RunTogether();
        Assert.True(Game.ScreenShows("Desert - stage 1 | tier 2 | Swarm"));
        Assert.True(bob.ScreenShows("Desert - stage 1 | tier 2 | Swarm"));
        Assert.Matches(@"Joining host's run: map Desert, tier 1, challenge 'Swarm', seed \d+", bob.Output);
        Assert.Contains("BonkCoop_Remote_1002 (0.0, 0.0, 0.0)\n  Fox ", Game.Screen());
        Assert.True(bob.ScreenShows("BonkCoop_Remote_1001 (0.0, 0.0, 0.0)\n  Bear "));
        Assert.Equal("Bear", MyPlayer.Instance.playerRenderer.characterData.eCharacter.ToString());
        Assert.False(MultiplayerScreen.IsOpen);
        Assert.DoesNotContain("Leave lobby", Game.Screen());

        // Job 2: back on the main menu while in the lobby, the lobby screen opens by itself.
        Game.Do("pause");
        Game.Do("click Exit");
        Assert.True(Game.ScreenShows("Alice's Lobby"));
        Game.ToMenu();
    }

    // Job 8: both stages come out of the shared seed, fixed by DebugSharedSeed; outside a lobby
    // the stage is the game's own random again.
    [Fact]
    public void SharedSeedGivesTheSameStage()
    {
        Game.Setting("DebugSharedSeed").Value = 4242;
        try
        {
            using var bob = Game.RunTogether();
            Assert.True(bob.WaitFor("[seed] map: private random sequence seeded with 4242"));
            Assert.Contains("[seed] map: private random sequence seeded with 4242", Game.Log);
            string mine = Props(Game.Screen());
            Assert.NotEmpty(mine);
            Assert.True(bob.ScreenMatches(s => Props(s) == mine));
        }
        finally { Game.Setting("DebugSharedSeed").Value = 0; }
        Game.ToMenu();
        int mark = Game.Mark();
        Game.PlaySolo();
        Assert.Contains("[seed] map generation starting (solo, game's own seed)", Game.Since(mark));
        Game.ToMenu();
    }

    // Job 9: each player sees the other's model following their walk, with a name tag; one who
    // goes silent or leaves is removed.
    [Fact]
    public void RemotePlayersFollowAndLeave()
    {
        using var bob = Game.RunTogether();
        Assert.Contains("[label] Bob", Game.Screen());
        Game.Do("walk 1 0");
        Game.Do("wait 1");
        Game.Do("stop");
        float x = MyPlayer.Instance.transform.position.x;
        Assert.True(x > 3f);
        Assert.True(bob.ScreenMatches(s => Game.Position(s, "BonkCoop_Remote_1001") is Vector3 p && Mathf.Abs(p.x - x) < 0.2f));
        Assert.True(bob.ScreenShows("[label] Alice"));

        int mark = Game.Mark();
        bob.Stop();
        Assert.True(Game.Until(() => Game.Since(mark).Contains("Player Bob left the run"), 10f));
        Assert.DoesNotContain("BonkCoop_Remote_1002", Game.Screen());
        bob.Resume();
        Assert.True(Game.ScreenShows("BonkCoop_Remote_1002"));
        bob.Do("quit");
        Assert.True(Game.Until(() => !Game.Screen().Contains("BonkCoop_Remote_1002")));
        Game.ToMenu();
    }

    // Job 10: solo test mode in a run: the ghost follows 2.5 units to the side after the fake
    // latency; loss drops some updates; F8 again removes it.
    [Fact]
    public void SoloTestGhostFollows()
    {
        Game.ToMenu();
        Game.PlaySolo();
        Game.Setting("FakePacketLossPercent").Value = 50;
        Game.Do("key F8");
        Assert.True(Game.ScreenShows("[label] Ghost (you)"));
        Game.Do("walk 0 1");
        Game.Do("wait 1");
        Game.Do("stop");
        Vector3 me = MyPlayer.Instance.transform.position;
        Vector3 ghost = default;
        Assert.True(Game.Until(() => (ghost = CoopManager.Remotes.Single().CurrentPosition) != default && Mathf.Abs(ghost.x - me.x - 2.5f) < 0.05f && Mathf.Abs(ghost.z - me.z) < 0.05f, 3f));
        Game.Do("key F7");
        var before = Regex.Match(Game.Screen(), @"sent: (\d+)  recv: (\d+)");
        Game.Do("wait 2");
        var after = Regex.Match(Game.Screen(), @"sent: (\d+)  recv: (\d+)");
        int Count(Match m, int i) => int.Parse(m.Groups[i].Value);
        Assert.InRange(Count(after, 2) - Count(before, 2), 1, (Count(after, 1) - Count(before, 1)) * 3 / 4);
        Game.Do("key F7");
        Game.Do("key F8");
        Assert.True(Game.Until(() => !Game.Screen().Contains("BonkCoop_Remote_1 ")));
        Assert.Empty(CoopManager.Remotes);
        Game.Setting("FakePacketLossPercent").Value = 0;
        Game.ToMenu();
    }

    // Job 17: teammate frames (name, hp, loading... before the first update), and the pause
    // screen's player list with you first.
    [Fact]
    public void PartyHudShowsTeammates()
    {
        using var bob = Game.RunTogether();
        Assert.True(Game.Until(() => Regex.IsMatch(Game.Screen(), @"  Bob\n  \d+/100\n")));
        Assert.True(bob.ScreenMatches(s => Regex.IsMatch(s, @"  Alice\n  \d+/100\n")));
        bob.Stop();
        Assert.True(Game.ScreenShows("  Bob\n  loading...", 10f));
        bob.Resume();
        Assert.True(Game.Until(() => Regex.IsMatch(Game.Screen(), @"  Bob\n  \d+/100\n")));
        Game.Do("pause");
        Assert.True(Game.Until(() => Regex.IsMatch(Game.Screen(), @"Players\n(.*\n)*?  Alice \(you\)\n(.*\n)*?  Bob\n")));
        Game.ToMenu();
    }

    // Job 18: each teammate's arrow on the minimap's layer at their position, in roster colour.
    [Fact]
    public void MinimapMarksTeammates()
    {
        using var bob = Game.RunTogether();
        bob.Do("walk 0 1");
        bob.Do("wait 1");
        bob.Do("stop");
        var remote = CoopManager.Remotes.Single();
        Assert.True(Game.Until(() => remote.CurrentPosition.z > 3f && Game.Position(Game.Screen(), "BonkCoop_MinimapTeammate") is Vector3 p
            && Mathf.Abs(p.x - remote.CurrentPosition.x) < 0.1f && Mathf.Abs(p.z - remote.CurrentPosition.z) < 0.1f));
        var marker = GameObject.Find("BonkCoop_MinimapTeammate");
        var icon = Object.FindObjectOfType<Assets.Scripts.Camera.MinimapCamera>().playerIcon;
        Assert.Equal(icon.gameObject.layer, marker.layer);
        Assert.Contains(marker.GetComponentsInChildren<Renderer>(), r => r.sharedMaterial.color == MinimapMarkers.ColorFor(1002));

        // A downed teammate's arrow turns red, and the minimap's edge arrow points at them.
        bob.Do("damage 1000");
        Assert.True(Game.ScreenShows("MinimapArrow"));
        Assert.Contains(marker.GetComponentsInChildren<Renderer>(), r => r.sharedMaterial.color.r == 1f && r.sharedMaterial.color.g < 0.3f);
        Game.ToMenu();
    }
}
