// Stand-in for the Steam client as the game's Steamworks.NET-style binding exposes it (SteamAPI,
// SteamUser, SteamFriends, SteamMatchmaking, SteamNetworking, call results and callbacks).
// One Steam user per process (STEAM_USER_ID, STEAM_USER_NAME, STEAM_APP_ID); game processes on this
// machine meet in a shared folder (STEAM_SHARE_DIR): users/<id>.txt is each user with its game,
// lobby and last-seen time, lobbies/<id>.txt each lobby (written under a lock file, replaced by
// rename), p2p/<id>.bin an append-only packet inbox per receiver.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Steamworks;

public struct CSteamID
{
    public ulong m_SteamID;
    public CSteamID(ulong id) { m_SteamID = id; }
    public static readonly CSteamID Nil = new(0);
    public override string ToString() => m_SteamID.ToString();
}

public struct CGameID { public ulong m_GameID; public CGameID(ulong id) { m_GameID = id; } }
public struct SteamAPICall_t { public ulong m_SteamAPICall; public SteamAPICall_t(ulong h) { m_SteamAPICall = h; } }
public struct FriendGameInfo_t { public CGameID m_gameID; public CSteamID m_steamIDLobby; }
public struct LobbyCreated_t { public EResult m_eResult; public ulong m_ulSteamIDLobby; }
public struct LobbyEnter_t { public ulong m_ulSteamIDLobby; public uint m_EChatRoomEnterResponse; }
public struct GameLobbyJoinRequested_t { public CSteamID m_steamIDLobby, m_steamIDFriend; }

public enum EResult { k_EResultOK = 1, k_EResultFail = 2 }
public enum ELobbyType { k_ELobbyTypePrivate = 0, k_ELobbyTypeFriendsOnly = 1, k_ELobbyTypePublic = 2, k_ELobbyTypeInvisible = 3 }
public enum EChatRoomEnterResponse
{
    k_EChatRoomEnterResponseSuccess = 1, k_EChatRoomEnterResponseDoesntExist = 2, k_EChatRoomEnterResponseFull = 4,
    k_EChatRoomEnterResponseError = 5
}
[Flags]
public enum EFriendFlags { k_EFriendFlagNone = 0, k_EFriendFlagImmediate = 0x04, k_EFriendFlagAll = 0xFFFF }
public enum EP2PSend { k_EP2PSendUnreliable = 0, k_EP2PSendUnreliableNoDelay = 1, k_EP2PSendReliable = 2, k_EP2PSendReliableWithBuffering = 3 }

internal interface ISteamResult { bool Deliver(ulong call, object data, bool ioFailure); }

/// <summary>Receives the result of one API call (set with Set) in SteamAPI.RunCallbacks.</summary>
public sealed class CallResult<T> : ISteamResult
{
    private Action<T, bool> _func;
    private ulong _call;

    public static CallResult<T> Create(Action<T, bool> func = null)
    {
        var r = new CallResult<T> { _func = func };
        SteamStandIn.Results.Add(r);
        return r;
    }

    public void Set(SteamAPICall_t hAPICall, Action<T, bool> func = null)
    {
        if (func != null) _func = func;
        _call = hAPICall.m_SteamAPICall;
    }

    bool ISteamResult.Deliver(ulong call, object data, bool ioFailure)
    {
        if (call == 0 || call != _call || data is not T t) return false;
        _call = 0;
        _func?.Invoke(t, ioFailure);
        return true;
    }
}

/// <summary>Receives every posted callback of type T in SteamAPI.RunCallbacks.</summary>
public sealed class Callback<T> : ISteamResult
{
    private Action<T> _func;

    public static Callback<T> Create(Action<T> func)
    {
        var c = new Callback<T> { _func = func };
        SteamStandIn.Results.Add(c);
        return c;
    }

    bool ISteamResult.Deliver(ulong call, object data, bool ioFailure)
    {
        if (call != 0 || data is not T t) return false;
        _func?.Invoke(t);
        return true;
    }
}

public static class SteamAPI
{
    public static void RunCallbacks() => SteamStandIn.RunCallbacks();
    public static void Shutdown() => SteamStandIn.Shutdown();
}

public static class SteamUser
{
    public static CSteamID GetSteamID() { SteamStandIn.Start(); return new CSteamID(SteamStandIn.MyId); }
}

public static class SteamFriends
{
    public static string GetPersonaName() { SteamStandIn.Start(); return SteamStandIn.MyName; }

    public static string GetFriendPersonaName(CSteamID steamIDFriend) => SteamStandIn.NameOf(steamIDFriend.m_SteamID);

    private static List<SteamStandIn.User> _list = new();

    public static int GetFriendCount(EFriendFlags iFriendFlags)
    {
        // Only the immediate-friend bit is honoured, and the list holds only other users seen
        // online in the shared folder; real Steam also counts friends who are offline.
        _list = (iFriendFlags & EFriendFlags.k_EFriendFlagImmediate) != 0 ? SteamStandIn.Friends() : new();
        return _list.Count;
    }

    /// <summary>
    /// The flags argument is ignored: the index goes into the list from the last GetFriendCount
    /// call, so that call must come first.
    /// </summary>
    public static CSteamID GetFriendByIndex(int iFriend, EFriendFlags iFriendFlags) =>
        iFriend >= 0 && iFriend < _list.Count ? new CSteamID(_list[iFriend].Id) : CSteamID.Nil;

    /// <summary>False when the friend isn't online (in a game); else their app id and lobby.</summary>
    public static bool GetFriendGamePlayed(CSteamID steamIDFriend, out FriendGameInfo_t pFriendGameInfo)
    {
        pFriendGameInfo = default;
        SteamStandIn.User u = SteamStandIn.Friends().Find(f => f.Id == steamIDFriend.m_SteamID);
        if (u == null || u.App == 0) return false;
        pFriendGameInfo.m_gameID = new CGameID(u.App & 0xFFFFFF);
        pFriendGameInfo.m_steamIDLobby = new CSteamID(u.Lobby);
        return true;
    }

    /// <summary>No dialog here: invites every friend the overlay would list.</summary>
    public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby) => SteamStandIn.InviteAll(steamIDLobby.m_SteamID);
}

public static class SteamMatchmaking
{
    /// <summary>
    /// The lobby type is ignored here, so every lobby can be joined by anyone who knows its id,
    /// unlike real Steam, where the type limits who may find or join it.
    /// </summary>
    public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers) =>
        SteamStandIn.CreateLobby(cMaxMembers);

    public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby) => SteamStandIn.JoinLobby(steamIDLobby.m_SteamID);

    public static void LeaveLobby(CSteamID steamIDLobby) => SteamStandIn.LeaveLobby(steamIDLobby.m_SteamID);

    /// <summary>Only the owner may set lobby data.</summary>
    public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue) =>
        SteamStandIn.Modify(steamIDLobby.m_SteamID, l => l.Owner == SteamStandIn.MyId && Put(l.Data, pchKey, pchValue)) is { } l
        && l.Owner == SteamStandIn.MyId;

    public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) =>
        SteamStandIn.ReadLobby(steamIDLobby.m_SteamID) is { } l && l.Data.TryGetValue(pchKey ?? "", out string v) ? v : "";

    public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue)
    {
        ulong me = SteamStandIn.MyId;
        SteamStandIn.Modify(steamIDLobby.m_SteamID, l => l.Members.Contains(me)
            && Put(l.MemberData.TryGetValue(me, out var d) ? d : l.MemberData[me] = new(), pchKey, pchValue));
    }

    public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey) =>
        SteamStandIn.ReadLobby(steamIDLobby.m_SteamID) is { } l && l.MemberData.TryGetValue(steamIDUser.m_SteamID, out var d)
        && d.TryGetValue(pchKey ?? "", out string v) ? v : "";

    public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) =>
        new(SteamStandIn.MyLobby(steamIDLobby.m_SteamID)?.Owner ?? 0);

    public static int GetNumLobbyMembers(CSteamID steamIDLobby) =>
        SteamStandIn.MyLobby(steamIDLobby.m_SteamID)?.Members.Count ?? 0;

    public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember) =>
        SteamStandIn.MyLobby(steamIDLobby.m_SteamID) is { } l && iMember >= 0 && iMember < l.Members.Count
            ? new CSteamID(l.Members[iMember]) : CSteamID.Nil;

    private static bool Put(Dictionary<string, string> d, string key, string value)
    {
        if (key != null) d[key] = value ?? "";
        return key != null;
    }
}

public static class SteamNetworking
{
    /// <summary>
    /// The send type is ignored and no packet size limit is checked, so every packet is appended in
    /// order, unlike real Steam, where unreliable sends may be lost or reordered and have a size
    /// cap.
    /// </summary>
    public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0) =>
        steamIDRemote.m_SteamID != 0 && pubData != null && cubData <= pubData.Length
        && SteamStandIn.Append(steamIDRemote.m_SteamID, nChannel, pubData, (int)cubData);

    public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
    {
        Queue<(ulong, byte[])> q = SteamStandIn.Channel(nChannel, true);
        pcubMsgSize = q.Count > 0 ? (uint)q.Peek().Item2.Length : 0;
        return q.Count > 0;
    }

    /// <summary>Takes the next packet on the channel; a packet larger than the buffer is truncated.</summary>
    public static bool ReadP2PPacket(Il2CppStructArray<byte> pubDest, uint cubDest, ref uint pcubMsgSize, ref CSteamID psteamIDRemote, int nChannel = 0)
    {
        Queue<(ulong, byte[])> q = SteamStandIn.Channel(nChannel, true);
        if (q.Count == 0 || pubDest == null) return false;
        (ulong from, byte[] data) = q.Dequeue();
        int n = (int)Math.Min(Math.Min((uint)data.Length, cubDest), (uint)pubDest.Length);
        for (int i = 0; i < n; i++) pubDest[i] = data[i];
        pcubMsgSize = (uint)n;
        psteamIDRemote = new CSteamID(from);
        return true;
    }

    /// <summary>Sessions open by themselves here; packets sent before accepting are kept.</summary>
    public static bool AcceptP2PSessionWithUser(CSteamID steamIDRemote) => steamIDRemote.m_SteamID != 0;
}

/// <summary>The shared-folder Steam client behind the API classes, and the example host's entries.</summary>
public static class SteamStandIn
{
    private const uint DefaultAppId = 3405340; // BonkCoop.Steam.SteamLobby.AppId
    private const int InviteChannel = int.MinValue;
    private static readonly long OnlineTicks = TimeSpan.FromSeconds(10).Ticks;

    internal static ulong MyId;
    internal static string MyName;
    internal static uint AppId;
    internal static readonly List<ISteamResult> Results = new();

    /// <summary>The last thing the overlay showed (invites sent or received).</summary>
    public static string Overlay { get; private set; } = "";

    private static bool _started, _shutDown;
    private static string _dir;
    private static readonly List<ulong> _myLobbies = new();
    private static readonly List<(ulong call, object data, bool io)> _pending = new();
    private static readonly Dictionary<int, Queue<(ulong, byte[])>> _channels = new();
    private static readonly List<(ulong from, ulong lobby)> _invites = new();
    private static readonly Dictionary<ulong, (long at, Lobby lobby)> _lobbyCache = new();
    private static Dictionary<ulong, User> _users;
    private static long _usersAt, _inboxOffset, _lastBeat;
    private static ulong _nextCall = 1;
    private static readonly Random _random = new();

    internal class User
    {
        public ulong Id, Lobby;
        public string Name;
        public uint App;
        public long Seen;
        public bool Online => DateTime.UtcNow.Ticks - Seen < OnlineTicks;

        public static User Parse(string text)
        {
            string[] p = text.Trim().Split('\t');
            return new User { Id = ulong.Parse(p[0]), Name = Uri.UnescapeDataString(p[1]), App = uint.Parse(p[2]),
                Lobby = ulong.Parse(p[3]), Seen = long.Parse(p[4]) };
        }
    }

    internal class Lobby
    {
        public ulong Owner;
        public int Max;
        public readonly List<ulong> Members = new();
        public readonly Dictionary<string, string> Data = new();
        public readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new();

        /// <summary>Removes a member; the next member owns the lobby if the owner left.</summary>
        public bool Remove(ulong id)
        {
            if (!Members.Remove(id)) return false;
            MemberData.Remove(id);
            if (Owner == id) Owner = Members.Count > 0 ? Members[0] : 0;
            return true;
        }

        public static Lobby Parse(string text)
        {
            var l = new Lobby();
            foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] p = line.Split(' ');
                switch (p[0])
                {
                    case "lobby": l.Owner = ulong.Parse(p[1]); l.Max = int.Parse(p[2]); break;
                    case "member": l.Members.Add(ulong.Parse(p[1])); break;
                    case "data": l.Data[Un(p[1])] = Un(p[2]); break;
                    case "mdata":
                        ulong m = ulong.Parse(p[1]);
                        if (!l.MemberData.TryGetValue(m, out var d)) l.MemberData[m] = d = new();
                        d[Un(p[2])] = Un(p[3]);
                        break;
                }
            }
            return l;
        }

        public string Format()
        {
            var sb = new StringBuilder($"lobby {Owner} {Max}\n");
            foreach (ulong m in Members) sb.Append("member ").Append(m).Append('\n');
            foreach (var kv in Data) sb.Append($"data {Esc(kv.Key)} {Esc(kv.Value)}\n");
            foreach (var md in MemberData)
                foreach (var kv in md.Value) sb.Append($"mdata {md.Key} {Esc(kv.Key)} {Esc(kv.Value)}\n");
            return sb.ToString();
        }

        private static string Esc(string s) => Uri.EscapeDataString(s);
        private static string Un(string s) => Uri.UnescapeDataString(s);
    }

    private static string Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : null;
    private static string UserPath(ulong id) => Path.Combine(_dir, "users", id + ".txt");
    private static string LobbyPath(ulong id) => Path.Combine(_dir, "lobbies", id + ".txt");
    private static string InboxPath(ulong id) => Path.Combine(_dir, "p2p", id + ".bin");

    /// <summary>Reads the settings and registers this user; runs once, on first use of the API.</summary>
    internal static void Start()
    {
        if (_started) return;
        _started = true;
        MyId = ulong.TryParse(Env("STEAM_USER_ID"), out ulong id) && id != 0 ? id : 76561190000000001UL;
        MyName = Env("STEAM_USER_NAME") ?? "Player";
        AppId = uint.TryParse(Env("STEAM_APP_ID"), out uint app) ? app : DefaultAppId;
        _dir = Env("STEAM_SHARE_DIR") ?? Path.Combine(Path.GetTempPath(), "steam-standin");
        foreach (string d in new[] { "users", "lobbies", "p2p" }) Directory.CreateDirectory(Path.Combine(_dir, d));
        // Packets left from an earlier session of this user are not this session's.
        var inbox = new FileInfo(InboxPath(MyId));
        _inboxOffset = inbox.Exists ? inbox.Length : 0;
        Heartbeat();
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
    }

    /// <summary>Steam's end: leaves every lobby and signs the user out.</summary>
    internal static void Shutdown()
    {
        if (!_started || _shutDown) return;
        _shutDown = true;
        foreach (ulong lobby in _myLobbies.ToList()) LeaveLobby(lobby);
        try { File.Delete(UserPath(MyId)); } catch (IOException) { }
    }

    internal static void RunCallbacks()
    {
        Start();
        if (_shutDown) return;
        if (DateTime.UtcNow.Ticks - _lastBeat >= TimeSpan.TicksPerSecond) Heartbeat();
        PollInbox();
        foreach (var (from, lobby) in _invites.ToList())
            Print($"[Steam] {NameOf(from)} invited you to lobby {lobby}");
        _invites.Clear();
        var due = _pending.ToList();
        _pending.Clear();
        foreach (var (call, data, io) in due)
            foreach (ISteamResult r in Results.ToList())
                if (r.Deliver(call, data, io) && call != 0) break;
    }

    private static void Print(string line) => Console.WriteLine(Overlay = line);

    /// <summary>Queues a call result (call != 0) or a callback for the next RunCallbacks.</summary>
    private static SteamAPICall_t Post(object data, bool call, bool io = false)
    {
        ulong handle = call ? _nextCall++ : 0;
        _pending.Add((handle, data, io));
        return new SteamAPICall_t(handle);
    }

    private static void WriteAtomic(string path, string text)
    {
        string tmp = $"{path}.{Environment.ProcessId}.tmp";
        File.WriteAllText(tmp, text);
        File.Move(tmp, path, true);
    }

    /// <summary>Runs f holding an exclusive lock on path + ".lock" (a kernel lock: freed if the holder dies).</summary>
    private static T Locked<T>(string path, Func<T> f)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            FileStream lk;
            try { lk = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (sw.ElapsedMilliseconds < 5000) { Thread.Sleep(1); continue; }
            using (lk) return f();
        }
    }

    private static void Heartbeat()
    {
        if (_shutDown) return;
        _lastBeat = DateTime.UtcNow.Ticks;
        ulong lobby = _myLobbies.Count > 0 ? _myLobbies[^1] : 0;
        try { WriteAtomic(UserPath(MyId), $"{MyId}\t{Uri.EscapeDataString(MyName)}\t{AppId}\t{lobby}\t{_lastBeat}\n"); }
        catch (IOException) { }
    }

    private static User ReadUser(ulong id)
    {
        try { return User.Parse(File.ReadAllText(UserPath(id))); }
        catch (Exception) { return null; } // Gone, or not fully written by a crashed process.
    }

    internal static Dictionary<ulong, User> Users()
    {
        Start();
        long now = Stopwatch.GetTimestamp();
        if (_users != null && now - _usersAt < Stopwatch.Frequency / 4) return _users;
        var users = new Dictionary<ulong, User>();
        foreach (string f in Directory.GetFiles(Path.Combine(_dir, "users"), "*.txt"))
            if (ulong.TryParse(Path.GetFileNameWithoutExtension(f), out ulong id) && ReadUser(id) is { } u)
                users[u.Id] = u;
        _usersAt = now;
        return _users = users;
    }

    /// <summary>Friends are all other users seen within the last ~10 s, in id order.</summary>
    internal static List<User> Friends() =>
        Users().Values.Where(u => u.Id != MyId && u.Online).OrderBy(u => u.Id).ToList();

    private static bool Alive(ulong id) =>
        id == MyId || (Users().TryGetValue(id, out User u) && u.Online) || (ReadUser(id)?.Online ?? false);

    internal static string NameOf(ulong id)
    {
        Start();
        if (id == MyId) return MyName;
        return (Users().TryGetValue(id, out User u) ? u : ReadUser(id))?.Name ?? "[unknown]";
    }

    /// <summary>The lobby as last written, or null if closed. Members not seen for ~10 s are dropped.</summary>
    internal static Lobby ReadLobby(ulong id)
    {
        Start();
        long now = Stopwatch.GetTimestamp();
        if (_lobbyCache.TryGetValue(id, out var c) && now - c.at < Stopwatch.Frequency / 20) return c.lobby;
        Lobby l;
        try { l = Lobby.Parse(File.ReadAllText(LobbyPath(id))); }
        catch (IOException) { l = null; }
        if (l != null && !l.Members.All(Alive)) return Modify(id, _ => false);
        _lobbyCache[id] = (now, l);
        return l;
    }

    /// <summary>The lobby if I'm one of its members, else null.</summary>
    internal static Lobby MyLobby(ulong id) => ReadLobby(id) is { } l && l.Members.Contains(MyId) ? l : null;

    /// <summary>
    /// Changes a lobby under its lock (change returns whether it changed anything), after dropping
    /// members not seen for ~10 s; an empty lobby is closed. Returns the lobby, or null if closed.
    /// </summary>
    internal static Lobby Modify(ulong id, Func<Lobby, bool> change)
    {
        Start();
        string path = LobbyPath(id);
        Lobby result = null;
        if (File.Exists(path))
        {
            try
            {
                result = Locked(path, () =>
                {
                    if (!File.Exists(path)) return null;
                    Lobby l = Lobby.Parse(File.ReadAllText(path));
                    bool dirty = false;
                    foreach (ulong m in l.Members.ToList())
                        if (!Alive(m)) dirty |= l.Remove(m);
                    if (l.Members.Count > 0) dirty |= change(l);
                    if (l.Members.Count == 0)
                    {
                        File.Delete(path);
                        File.Delete(path + ".lock"); // Whoever waits on it finds the lobby gone.
                        return null;
                    }
                    if (dirty) WriteAtomic(path, l.Format());
                    return l;
                });
            }
            catch (IOException) { }
        }
        _lobbyCache[id] = (Stopwatch.GetTimestamp(), result);
        return result;
    }

    internal static SteamAPICall_t CreateLobby(int max)
    {
        Start();
        ulong id;
        do id = 0x0186000000000000UL | (uint)_random.Next(1, int.MaxValue);
        while (File.Exists(LobbyPath(id)));
        var l = new Lobby { Owner = MyId, Max = Math.Max(1, max) };
        l.Members.Add(MyId);
        try
        {
            Locked(LobbyPath(id), () => { WriteAtomic(LobbyPath(id), l.Format()); return true; });
        }
        catch (IOException)
        {
            return Post(new LobbyCreated_t { m_eResult = EResult.k_EResultFail }, true, true);
        }
        _lobbyCache.Remove(id);
        _myLobbies.Add(id);
        Heartbeat();
        Post(new LobbyEnter_t { m_ulSteamIDLobby = id, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess }, false);
        return Post(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id }, true);
    }

    internal static SteamAPICall_t JoinLobby(ulong id)
    {
        Start();
        var response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
        if (id != 0)
            Modify(id, l =>
            {
                bool add = !l.Members.Contains(MyId) && l.Members.Count < l.Max;
                response = add || l.Members.Contains(MyId)
                    ? EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess
                    : EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
                if (add) l.Members.Add(MyId);
                return add;
            });
        if (response == EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
        {
            _myLobbies.Remove(id);
            _myLobbies.Add(id);
            Heartbeat();
        }
        var enter = new LobbyEnter_t { m_ulSteamIDLobby = id, m_EChatRoomEnterResponse = (uint)response };
        Post(enter, false);
        return Post(enter, true);
    }

    internal static void LeaveLobby(ulong id)
    {
        Start();
        _myLobbies.Remove(id);
        Modify(id, l => l.Remove(MyId));
        Heartbeat();
    }

    /// <summary>Appends one record (sender, channel, length, bytes) to the receiver's inbox.</summary>
    internal static bool Append(ulong to, int channel, byte[] data, int length)
    {
        Start();
        var rec = new byte[16 + length];
        BitConverter.TryWriteBytes(rec.AsSpan(0), MyId);
        BitConverter.TryWriteBytes(rec.AsSpan(8), channel);
        BitConverter.TryWriteBytes(rec.AsSpan(12), length);
        Array.Copy(data, 0, rec, 16, length);
        string path = InboxPath(to);
        try
        {
            return Locked(path, () =>
            {
                using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                fs.Write(rec, 0, rec.Length);
                return true;
            });
        }
        catch (IOException) { return false; }
    }

    internal static Queue<(ulong, byte[])> Channel(int channel, bool poll)
    {
        Start();
        if (!_channels.TryGetValue(channel, out var q)) _channels[channel] = q = new();
        if (poll && q.Count == 0) PollInbox();
        return q;
    }

    /// <summary>Moves the complete new records of my inbox into the channel queues and invites.</summary>
    private static void PollInbox()
    {
        string path = InboxPath(MyId);
        var info = new FileInfo(path);
        if (!info.Exists) return;
        if (info.Length < _inboxOffset) _inboxOffset = 0;
        if (info.Length == _inboxOffset) return;
        byte[] buf = new byte[info.Length - _inboxOffset];
        int n = 0;
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        {
            fs.Position = _inboxOffset;
            for (int r; n < buf.Length && (r = fs.Read(buf, n, buf.Length - n)) > 0;) n += r;
        }
        int p = 0;
        while (p + 16 <= n)
        {
            ulong from = BitConverter.ToUInt64(buf, p);
            int channel = BitConverter.ToInt32(buf, p + 8), len = BitConverter.ToInt32(buf, p + 12);
            if (p + 16 + len > n) break; // The rest is still being written.
            byte[] data = buf.AsSpan(p + 16, len).ToArray();
            if (channel == InviteChannel)
                _invites.Add((from, ulong.Parse(Encoding.UTF8.GetString(data))));
            else
                Channel(channel, false).Enqueue((from, data));
            p += 16 + len;
        }
        _inboxOffset += p;
        // Once everything is read, a large inbox starts over (senders append only under the lock).
        if (_inboxOffset >= 1 << 20)
            Locked(path, () =>
            {
                if (new FileInfo(path).Length != _inboxOffset) return false;
                using (new FileStream(path, FileMode.Truncate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)) { }
                _inboxOffset = 0;
                return true;
            });
    }

    internal static void InviteAll(ulong lobby)
    {
        List<User> friends = Friends();
        byte[] data = Encoding.UTF8.GetBytes(lobby.ToString());
        foreach (User f in friends) Append(f.Id, InviteChannel, data, data.Length);
        string names = friends.Count == 0 ? "nobody (no friends online)" : string.Join(", ", friends.Select(f => f.Name));
        Print($"[Steam] Invite dialog: invited {names} to lobby {lobby}");
    }

    /// <summary>
    /// The friends list's "Join game" on a friend: if they are in a lobby, GameLobbyJoinRequested_t
    /// arrives in the next RunCallbacks and this returns true; otherwise prints why and returns false.
    /// </summary>
    public static bool JoinFriendGame(string friendName)
    {
        Start();
        string name = friendName?.Trim() ?? "";
        User f = Friends().Find(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        string why = f == null ? $"no friend named \"{name}\" is online"
            : f.App != AppId ? $"{f.Name} is playing another game (app {f.App})"
            : f.Lobby == 0 ? $"{f.Name} is not in a lobby"
            : null;
        if (why != null)
        {
            Print($"[Steam] Can't join game: {why}.");
            return false;
        }
        Post(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(f.Lobby), m_steamIDFriend = new CSteamID(f.Id) }, false);
        return true;
    }

    /// <summary>One line for the host's console: who I am, friends online, my lobby.</summary>
    public static string Describe()
    {
        Start();
        List<User> friends = Friends();
        string fl = friends.Count == 0 ? "none"
            : string.Join(", ", friends.Select(f => f.Lobby != 0 ? $"{f.Name} (lobby {f.Lobby})" : f.Name));
        string lobby = "no lobby";
        if (_myLobbies.Count > 0)
        {
            ulong id = _myLobbies[^1];
            lobby = MyLobby(id) is { } l
                ? $"lobby {id} ({l.Members.Count}/{l.Max}: {string.Join(", ", l.Members.Select(NameOf))}; owner {NameOf(l.Owner)})"
                : $"lobby {id} (gone)";
        }
        return $"[Steam] {MyName} ({MyId}), app {AppId}; friends online: {fl}; {lobby}";
    }
}
