using System;
using System.Collections.Generic;
using BonkCoop.Run;
using HarmonyLib;
using Steamworks;
using UnityEngine;

namespace BonkCoop.Steam;

/// <summary>
/// Steam lobby and P2P plumbing. The host creates a friends-only lobby that friends can find and join in the
/// multiplayer menu, or join through the Steam overlay invite.
/// </summary>
public static class SteamLobby
{
    /// <summary>Steam App ID of the game.</summary>
    public const uint AppId = 3405340;

    /// <summary>Max lobby size (host included).</summary>
    public const int MaxPlayers = 4;

    /// <summary>
    /// Lifecycle: None goes to Creating on Host() or Joining on Join(), then to InLobby once Steam
    /// confirms; Leave() and Fail() both return it to None.
    /// </summary>
    public enum LobbyState { None, Creating, Joining, InLobby }

    public static LobbyState State { get; private set; } = LobbyState.None;
    public static string Error { get; set; } = "";
    public static ulong LobbyId { get; private set; }
    public static bool InLobby => State == LobbyState.InLobby;
    public static bool IsHost { get; private set; }

    /// <summary>My ready flag, as last reported to the lobby.</summary>
    public static bool MyReady { get; private set; }

    /// <summary>Whether I'm currently picking a character, as last reported to the lobby.</summary>
    public static bool MyPicking { get; private set; }
    public static ulong MyId
    {
        // Cached after the first read, so this must not be read before Steam is initialised, or
        // the zero sentinel would trigger another lookup each time.
        get { return _myId == 0 ? (_myId = SteamUser.GetSteamID().m_SteamID) : _myId; }
    }
    private static ulong _myId;

    /// <summary>Current members of the lobby, refreshed on entering and by a 250ms poll while connected.</summary>
    public static readonly List<Member> Members = new();

    /// <summary>One person in the lobby.</summary>
    public class Member
    {
        public ulong Id;
        public string Name, Character = "", SkinName = "";
        public bool Ready;
        public bool Picking, IsOwner, IsMe;
    }

    #region Steam callbacks
    /// <summary>
    /// The delegates are kept in static fields alongside the results so they stay referenced for as
    /// long as Steam may invoke them.
    /// </summary>
    private static CallResult<LobbyCreated_t> _createdResult;
    private static CallResult<LobbyEnter_t> _enterResult;
    private static Callback<GameLobbyJoinRequested_t> _joinRequested;
    private static Action<LobbyCreated_t, bool> _onCreated;
    private static Action<LobbyEnter_t, bool> _onEnter;
    private static Action<GameLobbyJoinRequested_t> _onJoinRequested;
    private static bool _registered, _checkedLaunchArgs;

    /// <summary>
    /// Safe to call every frame; registration is attempted only once, so a failure here is logged
    /// once and never retried.
    /// </summary>
    private static void EnsureRegistered()
    {
        if (_registered) return;
        _registered = true;
        try
        {
            _onCreated = OnLobbyCreated;
            _onEnter = OnLobbyEnter;
            _createdResult = CallResult<LobbyCreated_t>.Create(_onCreated);
            _enterResult = CallResult<LobbyEnter_t>.Create(_onEnter);
            Plugin.Log.LogInfo("Steam lobby results registered");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Couldn't register Steam lobby results: {e}");
        }

        // A separate try, so a failure registering lobby results still lets invite join requests
        // register, and the reverse.
        try
        {
            _onJoinRequested = OnJoinRequested;
            _joinRequested = Callback<GameLobbyJoinRequested_t>.Create(_onJoinRequested);
            Plugin.Log.LogInfo("Steam join requests registered");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Couldn't register Steam join requests: {e}");
        }
    }
    #endregion

    /// <summary>Create a friends-only lobby and become its host.</summary>
    public static void Host()
    {
        // Ignored while creating, joining or already in a lobby; a second lobby is never created
        // on top of the first.
        if (State != LobbyState.None) return;

        Error = "";
        EnsureRegistered();
        
        SteamAPICall_t call = SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, MaxPlayers);
        // The null check covers registration having failed; in that case no result callback
        // arrives and the state stays Creating.
        _createdResult?.Set(call);
        State = LobbyState.Creating;
        Plugin.Log.LogInfo("Creating Steam lobby...");
    }

    /// <summary>Join the lobby with the given ID (e.g. from the browser or an invite).</summary>
    public static void Join(ulong lobbyId)
    {
        // Unlike Host(), joining replaces any current lobby or pending attempt instead of being
        // ignored.
        if (State != LobbyState.None) // Leave any lobby first (e.g. re-join from another screen).
            Leave();

        Error = "";
        EnsureRegistered();
        SteamAPICall_t call = SteamMatchmaking.JoinLobby(new CSteamID(lobbyId));
        _enterResult?.Set(call);
        State = LobbyState.Joining;
        Plugin.Log.LogInfo($"Joining lobby {lobbyId}...");
    }

    /// <summary>Leave the lobby and stop using the shared run seed.</summary>
    public static void Leave()
    {
        // Zero means no lobby was entered (still creating or joining), so there is nothing to tell
        // Steam.
        if (LobbyId != 0)
            SteamMatchmaking.LeaveLobby(new CSteamID(LobbyId));
        LobbyId = 0;
        State = LobbyState.None;
        IsHost = false;
        MyReady = false;
        Members.Clear();
        _emptyRefreshes = 0;
        // Clearing the seed makes later maps use normal single-player randomness again.
        RunStarter.ClearSeed();
        Plugin.Log.LogInfo("Left lobby");
    }

    /// <summary>Report my ready flag to the lobby; everyone sees it on the member cards.</summary>
    public static void SetReady(bool ready)
    {
        if (!InLobby) return;
        MyReady = ready;
        SteamMatchmaking.SetLobbyMemberData(new CSteamID(LobbyId), "ready", ready ? "1" : "0");
        // Forces the next Tick to poll, so my own card updates without waiting out the 250ms
        // interval.
        RefreshSoon();
        
    }

    public static string MyCharacter { get; private set; } = "";
    public static string MySkin { get; private set; } = "";

    /// <summary>The character and skin I'll play, reported to the lobby while in one.</summary>
    public static void SetCharacter(string character, string skin)
    {
        // Stored even outside a lobby, so that EnterLobby can publish a pick made beforehand.
        MyCharacter = character ?? "";
        MySkin = skin ?? "";
        if (!InLobby) return;
        CSteamID id = new(LobbyId);
        SteamMatchmaking.SetLobbyMemberData(id, "char", MyCharacter);
        SteamMatchmaking.SetLobbyMemberData(id, "skin", MySkin);
        RefreshSoon();
    }

    /// <summary>Host only: publish the run's parameters - everyone will start it.</summary>
    public static void BroadcastStart(string data)
    {
        if (!InLobby || !IsHost) return;
        SteamMatchmaking.SetLobbyData(new CSteamID(LobbyId), "start", data);
    }

    /// <summary>Report to the lobby whether I'm picking a character.</summary>
    public static void SetPicking(bool picking)
    {
        MyPicking = picking;
        if (InLobby)
            SteamMatchmaking.SetLobbyMemberData(new CSteamID(LobbyId), "picking", picking ? "1" : "0");
    }

    /// <summary>Open Steam's own friend-invite panel in the overlay.</summary>
    public static void OpenInviteDialog()
    {
        if (InLobby)
            SteamFriends.ActivateGameOverlayInviteDialog(new CSteamID(LobbyId));
    }

    /// <summary>A Steam user's display name (my own persona name for me).</summary>
    public static string NameOf(ulong steamId)
    {
        CSteamID id = new(steamId);
        return steamId == MyId
            ? SteamFriends.GetPersonaName()
            : SteamFriends.GetFriendPersonaName(id);
    }

    /// <summary>One lobby a friend is in.</summary>
    public class FriendLobby
    {
        public ulong LobbyId;
        public string FriendName;
    }

    /// <summary>Lobbies of this game that your friends are in right now, found via the game info they broadcast.</summary>
    public static List<FriendLobby> FindFriendLobbies()
    {
        List<FriendLobby> result = new();
        // Immediate covers regular friends only; other relationship kinds are not scanned.
        EFriendFlags flags = EFriendFlags.k_EFriendFlagImmediate;
        int n = SteamFriends.GetFriendCount(flags);
        for (int i = 0; i < n; i++)
        {
            CSteamID friend = SteamFriends.GetFriendByIndex(i, flags);
            if (SteamFriends.GetFriendGamePlayed(friend, out FriendGameInfo_t info)
                && (info.m_gameID.m_GameID & 0xFFFFFF) == AppId // m_gameID is the appID (low 24 bits) + type
                && info.m_steamIDLobby.m_SteamID != 0)
                result.Add(new FriendLobby { LobbyId = info.m_steamIDLobby.m_SteamID, FriendName = SteamFriends.GetFriendPersonaName(friend) });
        }
        return result;
    }

    private static float _nextRefresh;

    /// <summary>Called every frame: registers the Steam callbacks, checks the launch args and polls the lobby.</summary>
    public static void Tick()
    {
        EnsureRegistered();
        CheckLaunchArgs();
        // Uses unscaled time so a paused or slowed game still polls at 250ms.
        if (InLobby && Time.unscaledTime >= _nextRefresh)
        {
            _nextRefresh = Time.unscaledTime + 0.25f;
            RefreshMembers();
        }
    }

    public static void RefreshSoon() => _nextRefresh = 0f;

    /// <summary>Join the lobby passed on the command line by a Steam invite.</summary>
    private static void CheckLaunchArgs()
    {
        // Runs once per process; the invite argument is used only on the first Tick.
        if (_checkedLaunchArgs) return;
        _checkedLaunchArgs = true;

        string[] args = Environment.GetCommandLineArgs();
        // Stops one short of the end because the lobby ID is read from the following argument.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "+connect_lobby" && ulong.TryParse(args[i + 1], out ulong id))
            {
                Plugin.Log.LogInfo($"Started from a Steam invite, joining lobby {id}");
                Join(id);
            }
        }
    }

    private static void OnLobbyCreated(LobbyCreated_t r, bool ioFailure)
    {
        // Drops late results once Leave() or Fail() has reset the state.
        if (State != LobbyState.Creating) return;
        if (ioFailure || r.m_eResult != EResult.k_EResultOK || r.m_ulSteamIDLobby == 0)
        {
            Fail($"Couldn't create lobby ({(ioFailure ? "Steam connection problem" : r.m_eResult.ToString())}).");
            return;
        }
        ulong lobbyId = r.m_ulSteamIDLobby;
        // Entering happens before the version key is written; a joiner that reads the lobby in
        // that gap sees no version and is turned away as not a BonkCoop lobby.
        EnterLobby(lobbyId);

        // `bonkcoop` holds the mod version joiners check against. `host_name` is the host's display name.
        CSteamID lobby = new(lobbyId);
        SteamMatchmaking.SetLobbyData(lobby, "bonkcoop", Plugin.Version);
        SteamMatchmaking.SetLobbyData(lobby, "host_name", SteamFriends.GetPersonaName());

        Plugin.Log.LogInfo($"Lobby created: {lobbyId}");
    }

    private static void OnLobbyEnter(LobbyEnter_t r, bool ioFailure)
    {
        // Also drops the enter result Steam raises for the creator of a lobby, which is handled by
        // OnLobbyCreated.
        if (State != LobbyState.Joining) return;
        if (ioFailure || r.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
        {
            Fail(r.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseFull
                ? "That lobby is full."
                : "Couldn't join that lobby (it may have closed).");
            return;
        }
        ulong lobbyId = r.m_ulSteamIDLobby;
        string theirVersion = SteamMatchmaking.GetLobbyData(new CSteamID(lobbyId), "bonkcoop");
        // Any difference, including a missing key, counts as a mismatch; Steam returns an empty
        // string for unset lobby data.
        if (theirVersion != Plugin.Version)
        {
            // Left directly rather than via Leave(), because LobbyId is not yet set and the seed
            // was never taken.
            SteamMatchmaking.LeaveLobby(new CSteamID(lobbyId));
            Fail(string.IsNullOrEmpty(theirVersion)
                ? "That lobby isn't a BonkCoop lobby."
                : $"Version mismatch: host has BonkCoop {theirVersion}, you have {Plugin.Version}. Click Update in your mod manager (whoever is behind).");
            return;
        }
        EnterLobby(lobbyId);
        Plugin.Log.LogInfo($"Joined lobby {lobbyId}");
    }

    /// <summary>Steam Friends context-menu «Join Game» and invite accepts.</summary>
    private static void OnJoinRequested(GameLobbyJoinRequested_t r)
    {
        Plugin.Log.LogInfo($"Steam join request for lobby {r.m_steamIDLobby.m_SteamID}");
        Join(r.m_steamIDLobby.m_SteamID);
        JoinRequested?.Invoke();
    }

    /// <summary>Raised after a Steam join request started joining a lobby.</summary>
    public static event Action JoinRequested;

    /// <summary>
    /// Shared by host and joiner. OnJoinedLobby must run before RefreshMembers; otherwise the first
    /// poll would treat an existing start payload as new and begin a stale run.
    /// </summary>
    private static void EnterLobby(ulong lobby)
    {
        LobbyId = lobby;
        State = LobbyState.InLobby;
        // A run already in progress counts as seen.
        RunStarter.OnJoinedLobby(SteamMatchmaking.GetLobbyData(new CSteamID(lobby), "start"));
        // Start unready, announce, and force a refresh/accept poll.
        SetReady(false);
        SetCharacter(MyCharacter, MySkin);
        SetPicking(false);
        RefreshMembers();
    }

    /// <summary>
    /// LobbyId is reset here, so a later Leave() will not call LeaveLobby again.
    /// </summary>
    private static void Fail(string msg)
    {
        Plugin.Log.LogWarning(msg);
        Error = msg; // Message sits on the browser screen, and don't Leave() as we just failed.
        LobbyId = 0;
        State = LobbyState.None;
        Members.Clear();
    }

    #region Members
    private static int _emptyRefreshes;

    /// <summary>
    /// IsHost is recomputed on every poll, so if Steam hands ownership to another member this
    /// player becomes host automatically.
    /// </summary>
    private static void RefreshMembers()
    {
        CSteamID lobby = new(LobbyId);
        CSteamID owner = SteamMatchmaking.GetLobbyOwner(lobby);
        IsHost = owner.m_SteamID == MyId;
        RunStarter.CheckStart(SteamMatchmaking.GetLobbyData(lobby, "start"));

        // Only poll members while connected; a start handled above may have left the lobby.
        if (State != LobbyState.InLobby) return;

        int count = SteamMatchmaking.GetNumLobbyMembers(lobby);
        // An empty member list is counted rather than acted on at once; eight polls in a row,
        // about 2s at 250ms, make it leave.
        if (count == 0)
        {
            // After ~2s of empty member lists, auto-leave instead of limbo.
            if (++_emptyRefreshes >= 8)
            {
                Leave();
                // Set after Leave(), which does not touch Error, so the message stays visible.
                Error = "Lost connection to the lobby.";
            }
            return;
        }
        _emptyRefreshes = 0;

        // Holds the IDs from the previous poll, so P2P sessions are accepted only for members who
        // just appeared rather than on every poll.
        HashSet<ulong> previous = new();
        foreach (Member m in Members) previous.Add(m.Id);

        Members.Clear();
        for (int i = 0; i < count; i++)
        {
            CSteamID id = SteamMatchmaking.GetLobbyMemberByIndex(lobby, i);
            ulong sid = id.m_SteamID;
            Members.Add(new Member
            {
                Id = sid,
                Name = NameOf(sid),
                Ready = SteamMatchmaking.GetLobbyMemberData(lobby, id, "ready") == "1",
                Character = SteamMatchmaking.GetLobbyMemberData(lobby, id, "char") ?? "",
                SkinName = SteamMatchmaking.GetLobbyMemberData(lobby, id, "skin") ?? "",
                Picking = SteamMatchmaking.GetLobbyMemberData(lobby, id, "picking") == "1",
                IsOwner = sid == owner.m_SteamID,
                IsMe = sid == MyId
            });

            // Accept P2P sessions with every newly seen member other than me.
            if (sid != MyId && !previous.Contains(sid))
                SteamNetworking.AcceptP2PSessionWithUser(id);
        }
    }
    #endregion
}
