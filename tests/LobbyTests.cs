/*
 * Tests the multiplayer menu end to end by sending clicks and clipboard text to the host game and
 * to extra player processes, then reading their screens, logs and the lobby's metadata. It covers
 * hosting, four ways to join, the errors shown in the join panel, the lobby screen's pick, ready
 * and start rules, and the lineup of picked characters on the menu. Each test ends on the main
 * menu so the next one starts from the same state. Extra players are disposed to make them leave
 * the lobby, and the host's member count is polled until it reflects that.
 */
using System;
using BonkCoop.Steam;
using BonkCoop.UI;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Tests;

public class LobbyTests
{
    // Job 3: hosting shows "Creating lobby..." and then the lobby screen; the lobby carries the
    // plugin's version and the host's name.
    [Fact]
    public void HostingCreatesTheLobby()
    {
        Game.ToMenu();
        Game.Do("click Multiplayer");
        Game.Do("click Host game");
        // Read with Screen() right after the click, so this transient text must already be shown
        // before the lobby screen replaces it.
        Assert.Contains("Creating lobby...", Game.Screen());
        Assert.True(Game.ScreenShows("Alice's Lobby"));
        string screen = Game.Screen();
        // A fresh lobby has no pick yet, so Start is shown disabled with the reason.
        foreach (string text in new[] { "Hosting", "Alice  (you)", "HOST", "No character yet", "In menu", "Empty slot", "[button, disabled] Start (pick a character)" })
            Assert.Contains(text, screen);
        var lobby = new CSteamID(SteamLobby.LobbyId);
        // The lobby carries the version under the "bonkcoop" key and the host's name under
        // "host_name".
        Assert.Equal("0.2.3", SteamMatchmaking.GetLobbyData(lobby, "bonkcoop"));
        Assert.Equal("Alice", SteamMatchmaking.GetLobbyData(lobby, "host_name"));
        Game.ToMenu();
    }

    // Job 4: the other player joins from the friends list, with a lobby code on the clipboard,
    // with Steam's "Join game" and with +connect_lobby on its command line.
    [Fact]
    public void FriendJoinsEveryWay()
    {
        ulong lobby = Game.HostLobby();
        using (var bob = new OtherPlayer("Bob", 1002))
        {
            bob.Do("click Multiplayer");
            Assert.True(bob.ScreenShows("[button] Join"));
            bob.Do("click Join");
            Assert.True(bob.ScreenShows("Alice's Lobby"));
            Assert.True(Game.ScreenShows("Bob"));

            bob.Do("click Leave lobby");
            // Waits for the host to see the leave before the next route, so a count of 2 again
            // proves that route worked.
            Assert.True(Game.Until(() => SteamLobby.Members.Count == 1));
            bob.Do($"clipboard {lobby}");
            bob.Do("click Join lobby code from clipboard");
            Assert.True(bob.WaitFor($"Joined lobby {lobby}"));
            Assert.True(Game.Until(() => SteamLobby.Members.Count == 2));

            bob.Do("click Leave lobby");
            Assert.True(Game.Until(() => SteamLobby.Members.Count == 1));
            bob.Do("joingame Alice");
            Assert.True(bob.WaitFor($"Steam join request for lobby {lobby}"));
            Assert.True(Game.Until(() => SteamLobby.Members.Count == 2));
        }
        // Disposing the second player makes them leave; this waits up to 15 seconds for the host
        // to notice.
        Assert.True(Game.Until(() => SteamLobby.Members.Count == 1, 15f));
        using (var carol = new OtherPlayer("Carol", 1003, $"+connect_lobby {lobby}"))
        {
            Assert.True(carol.WaitFor($"Joined lobby {lobby}"));
            Assert.True(Game.ScreenShows("Carol"));
        }
        Game.ToMenu();
    }

    // Job 4's errors: no code on the clipboard, a closed lobby, a lobby without the plugin's
    // version key, another version, and a full lobby.
    [Fact]
    public void JoinErrorsShowInThePanel()
    {
        Game.ToMenu();
        Game.Do("click Multiplayer");
        Game.Do("clipboard hello");
        // Text that is not a number is refused before any lobby lookup.
        Game.Do("click Join lobby code from clipboard");
        Assert.True(Game.ScreenShows("Clipboard doesn't contain a lobby code."));
        // A numeric code for which no lobby can be joined gives the closed-lobby message.
        Game.Do("clipboard 123456789");
        Game.Do("click Join lobby code from clipboard");
        Assert.True(Game.ScreenShows("Couldn't join that lobby (it may have closed)."));
        Game.ToMenu();

        // A plain Steam lobby that another game of this process would make.
        ulong plain = 0;
        // The callback stores the new lobby's id, and the test polls until that id is nonzero.
        var created = CallResult<LobbyCreated_t>.Create((r, _) => plain = r.m_ulSteamIDLobby);
        created.Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 4));
        Assert.True(Game.Until(() => plain != 0));
        using (var bob = new OtherPlayer("Bob", 1002))
        {
            bob.Do("click Multiplayer");
            bob.Do($"clipboard {plain}");
            bob.Do("click Join lobby code from clipboard");
            Assert.True(bob.ScreenShows("That lobby isn't a BonkCoop lobby."));
            // Adding the key with another version turns the rejection into a mismatch message that
            // names both versions.
            SteamMatchmaking.SetLobbyData(new CSteamID(plain), "bonkcoop", "0.1.0");
            bob.Do("click Join lobby code from clipboard");
            Assert.True(bob.ScreenShows("Version mismatch: host has BonkCoop 0.1.0, you have 0.2.3."));
        }
        // Leaves the plain lobby so it does not remain open.
        SteamMatchmaking.LeaveLobby(new CSteamID(plain));

        ulong lobby = Game.HostLobby();
        // The host plus three players makes four members, which the next line waits for before a
        // fifth tries to join.
        var others = new[] { new OtherPlayer("Bob", 1002, $"+connect_lobby {lobby}"), new OtherPlayer("Carol", 1003, $"+connect_lobby {lobby}"), new OtherPlayer("Dave", 1004, $"+connect_lobby {lobby}") };
        try
        {
            Assert.True(Game.Until(() => SteamLobby.Members.Count == 4, 30f));
            using var eve = new OtherPlayer("Eve", 1005, $"+connect_lobby {lobby}");
            // The full-lobby error appears in the log when the launch join is refused, and again
            // in the panel once Multiplayer is opened.
            Assert.True(eve.WaitFor("That lobby is full."));
            eve.Do("click Multiplayer");
            Assert.True(eve.ScreenShows("That lobby is full."));
        }
        finally
        {
            // Disposes in finally so a failed assertion still shuts down the three player
            // processes.
            foreach (var o in others) o.Dispose();
        }
        Game.ToMenu();
    }

    // Job 5: the lobby screen: character pick through the game's own select (a locked one is
    // refused), ready flags on every card, Start only when all are ready, invite, code, leave.
    [Fact]
    public void LobbyScreenFlow()
    {
        using var bob = Game.HostWithBob(out ulong lobby);

        Game.Do("click Select character");
        Assert.True(Game.ScreenShows("Choose a character"));
        Assert.True(bob.ScreenShows("Choosing character"));
        Game.Do("click Wolf");
        // Only output after this mark is searched, so an earlier message can't satisfy the refusal
        // check.
        int mark = Game.Mark();
        Game.Do("click Confirm");
        Assert.Contains("Can't pick Wolf: locked for this player", Game.Since(mark));
        Game.Do("click Bear");
        Game.Do("click Confirm");
        Assert.True(Game.ScreenShows("[button] Change character"));
        Assert.Contains("Bear", Game.Screen());
        Assert.True(bob.ScreenShows("Bear"));

        Game.Do("click Ready");
        // The host is ready but the second player isn't, so Start stays disabled.
        Assert.True(Game.ScreenShows("[button, disabled] Start (waiting for players)"));
        Assert.True(bob.ScreenShows("Ready"));
        bob.Do("click Select character");
        bob.Do("click Fox");
        bob.Do("click Confirm");
        // Ready is offered to the second player only after a character is confirmed.
        Assert.True(bob.ScreenShows("[button] Ready"));
        bob.Do("click Ready");
        Assert.True(Game.ScreenShows("[button] Start"));

        Game.Do("click Invite friends");
        Assert.True(bob.WaitFor($"Alice invited you to lobby {lobby}"));
        Game.Do("click Copy lobby code");
        // The code copied is the lobby id written as a decimal number.
        Assert.Equal(lobby.ToString(), GUIUtility.systemCopyBuffer);

        // Clears the second player's ready flag, then leaves the lobby.
        bob.Do("click Not ready");
        bob.Do("click Leave lobby");
        Assert.True(bob.ScreenShows("[button] Host game"));
        Assert.True(Game.Until(() => SteamLobby.Members.Count == 1));
        Assert.True(Game.ScreenShows("Empty slot"));
        // After the leave the slot is empty and the name is gone from the host's screen.
        Assert.DoesNotContain("Bob", Game.Screen());
        Game.ToMenu();
    }

    // Job 6: each member's pick stands on the main menu, dressed in their pick, with a name tag
    // and status.
    [Fact]
    public void LineupShowsEveryPick()
    {
        using var bob = Game.HostWithBob(out _);
        Game.Do("click Select character");
        Game.Do("click Bear");
        Game.Do("click BearMidnight");
        Game.Do("click Confirm");
        bob.Do("click Select character");
        bob.Do("click Fox");
        bob.Do("click Confirm");
        bob.Do("click Ready");

        // Each lineup figure is an object named after the picked character.
        Assert.True(Game.ScreenShows("BonkCoop_Lobby_Fox"));
        string screen = Game.Screen();
        Assert.Contains("BonkCoop_Lobby_Bear", screen);
        // Each name tag is the name line followed by the status line, both indented by two spaces.
        Assert.Matches(@"  Bob\n  Ready\n", screen);
        Assert.Matches(@"  Alice\n  In menu\n", screen);
        // The Bear figure's renderer color must equal the BearMidnight skin color, which shows the
        // chosen skin was applied.
        Color dressed = GameObject.Find("BonkCoop_Lobby_Bear").GetComponentInChildren<Renderer>().material.color;
        Assert.Equal(UiKit.FindSkin("BearMidnight").color, dressed);
        Assert.True(bob.ScreenShows("BonkCoop_Lobby_Bear"));
        Game.ToMenu();
    }
}
