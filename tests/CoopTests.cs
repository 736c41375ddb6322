using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups;
using Assets.Scripts.Managers;
using BonkCoop.Net;
using BonkCoop.Sync;
using UnityEngine;
using Xunit;

namespace Tests;

public class CoopTests
{
    static PlayerHealth Health => MyPlayer.Instance.inventory.playerHealth;

    // Job 12: the host owns the enemies: the client's waves are off, a late client is caught up,
    // copies stand where the host's stand, the client's hits count on the host and copies die
    // with the host's.
    [Fact]
    public void HostOwnsTheEnemies()
    {
        using var bob = Game.RunTogether(late: true);
        Assert.True(Game.Until(() => Regex.IsMatch(Game.Log, @"Player 1002 ready, sent [1-9]\d* existing enemies")), Game.Log);
        // Alice has no weapon, so every hit her enemies take comes from Bob.
        MyPlayer.Instance.inventory.weaponInventory.weapons.Clear();
        bob.Do("look");
        Assert.True(bob.WaitFor("(waves off)"));

        var enemy = EnemyManager.Instance.enemies.Values.First(e => e != null);
        Assert.True(bob.ScreenMatches(s => Regex.Matches(s, $@"(?m)^{enemy.gameObject.name} \(.*\)$").Any(m =>
            (Game.Position(m.Value, enemy.gameObject.name).Value - enemy.transform.position).magnitude < 0.5f)));

        Assert.True(Game.Until(() => EnemyManager.Instance.enemies.Values.Any(e => e != null && e.hp < e.maxHp), 20f));
        Assert.True(bob.WaitFor("Copies die by: died", 30f));
        bob.Do("look");
        Assert.True(bob.WaitFor("Enemies:"));
        Assert.DoesNotMatch(@" hp 0/", bob.Output);
        Game.ToMenu();
    }

    // Job 13: in co-op a death becomes "down": no moving, no damage; the teammate beside you
    // revives you to half your health.
    [Fact]
    public void DownedAndRevived()
    {
        using var bob = Game.RunTogether();
        Game.Do("damage 1000");
        Assert.True(DownedSync.Downed);
        Assert.Contains("Went down (teammates still alive)", Game.Log);
        Assert.True(Game.ScreenShows("You're down!"));
        Vector3 at = MyPlayer.Instance.transform.position;
        Game.Do("walk 1 0");
        Game.Do("wait 0.5");
        Game.Do("stop");
        Assert.True((MyPlayer.Instance.transform.position - at).magnitude < 0.05f);
        Assert.True(bob.ScreenShows("  Alice\n  DOWN"));
        Assert.True(bob.ScreenShows("Reviving Alice..."));
        Assert.True(Game.ScreenShows("Revived by Bob!"));
        Assert.False(DownedSync.Downed);
        Assert.Equal(Health.maxHp / 2, Health.hp);
        Game.ToMenu();
    }

    // Job 13's endings: alone for 10 s (the teammate back on the menu, or gone and co-op over)
    // the death goes through; everyone down ends the run for all; outside co-op a death is the
    // game's own.
    [Fact]
    public void DownedEndings()
    {
        using (var bob = Game.RunTogether())
        {
            Game.Do("damage 1000");
            // Bob goes back to the main menu and stays in the lobby: Alice is alone in the run.
            int mark = Game.Mark();
            bob.Do("pause");
            bob.Do("click Exit");
            Assert.True(Game.Until(() => Game.Since(mark).Contains("Player Bob left the run"), 10f));
            Game.Do("wait 8");
            Assert.DoesNotContain("You died", Game.Screen());
            Assert.True(Game.ScreenShows("You died", 5f));
        }
        using (var bob = Game.RunTogether())
        {
            // Bob quits while Alice is down: co-op ends, and after 10 s alone her death goes through.
            Game.Do("damage 1000");
            bob.Do("quit");
            Assert.True(Game.Until(() => !CoopNet.InCoop, 10f));
            Assert.True(DownedSync.Downed);
            Assert.True(Game.ScreenShows("You died", 15f));
        }
        using (var bob = Game.RunTogether())
        {
            bob.Do("walk 1 0");
            bob.Do("wait 1");
            bob.Do("stop");
            bob.Do("damage 1000");
            Assert.True(bob.WaitFor("Went down"));
            Game.Do("damage 1000");
            Assert.True(Game.ScreenShows("You died"));
            Assert.Contains("Everyone is down: game over", Game.Log);
            Assert.True(bob.ScreenShows("You died"));
            // Job 16: the death screen's restart is refused in co-op too.
            Game.Do("click Restart");
            Assert.True(Game.ScreenShows("Restart isn't available in co-op."));
        }
        Game.ToMenu();
        Game.PlaySolo();
        Game.Do("damage 1000");
        Assert.False(DownedSync.Downed);
        Assert.True(Game.ScreenShows("You died"));
        Game.ToMenu();
    }

    // Job 14: the host's open portal opens on the client; the client walking into it starts the
    // shared countdown on both; at zero everyone is on the next stage, and a downed player is up.
    [Fact]
    public void PortalCountdownMovesEveryone()
    {
        using var bob = Game.RunTogether();
        Game.Do("goto BossSpawner");
        Game.Do("use BossSpawner");
        Assert.True(Game.Until(() => GameObject.Find("Portal") != null, 40f));
        Assert.True(bob.ScreenShows("The exit portal is open!"));
        bob.Do("goto Portal");
        Assert.True(Game.ScreenShows("Bob entered the portal\n  Next stage in"));
        Assert.True(bob.ScreenShows("Bob entered the portal"));
        // Alice goes down just before the stage changes (so the enemies have little time on Bob).
        Assert.True(Game.ScreenShows("Next stage in 2", 15f));
        Game.Do("damage 1000");
        Assert.True(DownedSync.Downed);
        Assert.True(Game.ScreenShows("Desert - stage 2", 15f), Game.Log.Substring(Game.Log.Length / 2));
        Assert.True(bob.ScreenShows("Desert - stage 2"));
        Assert.False(DownedSync.Downed);
        // The next stage's map comes from the next seed of the shared sequence, on both.
        int seed = int.Parse(Regex.Matches(Game.Log, @"Host starting run: \d+\|Desert\|1\|Swarm\|(-?\d+)\|").Last().Groups[1].Value);
        Assert.Contains($"[seed] map: private random sequence seeded with {unchecked(seed + 7919)}", Game.Log);
        Assert.True(bob.WaitFor($"[seed] map: private random sequence seeded with {unchecked(seed + 7919)}"));
        Game.ToMenu();
    }

    // Job 15: a client's use of a host-run object beside it is run by the host, from too far it
    // is ignored; a personal object used by one player is switched off for the other.
    [Fact]
    public void InteractablesAreShared()
    {
        using var bob = Game.RunTogether();
        bob.Do("goto BossSpawner");
        bob.Do("use BossSpawner");
        Assert.True(bob.WaitFor("Asked host to use InteractableBossSpawner"));
        Assert.True(Game.Until(() => Game.Log.Contains("Used InteractableBossSpawner for a teammate")));
        // Bob goes to the middle, then away from the shrine, so it is more than 6 units off.
        Vector3 away = -GameObject.Find("ShrineChallenge").transform.position.normalized;
        foreach (string c in new[] { "goto Ground", $"walk {away.x.ToString(CultureInfo.InvariantCulture)} {away.z.ToString(CultureInfo.InvariantCulture)}", "wait 2", "stop", "use ShrineChallenge" }) bob.Do(c);
        Assert.True(bob.WaitFor("Ignored InteractableShrineChallenge use: player isn't next to it"));

        int chests = Regex.Matches(Game.Screen(), @"(?m)^Chest ").Count;
        Game.Do("goto Chest");
        Game.Do("use Chest");
        Assert.True(bob.ScreenMatches(s => Regex.Matches(s, @"(?m)^Chest ").Count == chests - 1));
        Game.ToMenu();
    }

    // Job 16: in co-op the pause menu doesn't stop time and every restart is refused with a
    // notice; outside co-op both are the game's own.
    [Fact]
    public void PauseAndRestartInCoop()
    {
        using (var bob = Game.RunTogether())
        {
            Game.Do("pause");
            Assert.Contains("Pause menu opened: game keeps running (co-op)", Game.Log);
            float t = Time.time;
            Game.Do("wait 0.5");
            Assert.True(Time.time > t);
            Game.Do("click Restart");
            Assert.True(Game.ScreenShows("Restart isn't available in co-op. Use Exit to return to the lobby."));
            int mark = Game.Mark();
            MapController.RestartRun();
            Assert.Contains("Blocked restart in co-op", Game.Since(mark));
            Assert.Contains("Desert - stage 1", Game.Screen());
            Game.Do("click Resume");
        }
        Game.ToMenu();
        Game.PlaySolo();
        Game.Do("walk 1 0");
        Game.Do("wait 1");
        Game.Do("stop");
        Game.Do("pause");
        float paused = Time.time;
        Game.Do("wait 0.5");
        Assert.Equal(paused, Time.time);
        Game.Do("click Restart");
        Game.Do("wait 0.5");
        Assert.True(MyPlayer.Instance.transform.position.magnitude < 1f);
        Game.ToMenu();
    }
}
