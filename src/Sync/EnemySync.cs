using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Managers;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using BonkCoop.Net;

namespace BonkCoop.Sync;

// Host-authoritative enemies.
//   Host: owns EnemyManager; spawns, damages and kills for everyone, and tells peers about it.
//   Client: the manager's own waves are switched off. Each enemy the host announces is
//   spawned as a local copy, moved along the host's reported states, and local hits on
//   it are summed and sent back to the host.
public static partial class EnemySync
{
    private const float StateInterval = 1f / 15f;  // 15 Hz state updates
    private const float NearRange = 75f;
    private const int MaxPerPeer = 220;
    private const int PerPacket = 48;
    private const float InterpDelay = 0.1f;         // render this far in the past so there are snapshots to interpolate
    private const float RetargetInterval = 0.5f;

    private static readonly Dictionary<uint, Enemy> _known = new();        // host: id → real
    private static readonly HashSet<ulong> _readyPeers = new();            // host: peers who were caught up for this stage
    private static readonly Dictionary<ulong, byte> _helloStage = new();    // host: each peer's stage (0 = not sent)
    private static int _lastStage = -1;
    private static readonly MemoryStream _ms = new(1400);
    private static readonly BinaryWriter _w = new(_ms);
    private static ITransport? _net;
    public static bool Active => _net != null;
    public static bool IsHost => Steam.SteamLobby.IsHost;
    public static bool IsClient => Active && !Steam.SteamLobby.IsHost;

    // Stage byte: tags every enemy packet so packets from a previous stage are dropped
    // instead of landing on a recycled enemy id.
    private static byte StageByte()
    {
        // Only the low 8 bits are kept, so stages 256 apart share a tag.
        try { return (byte)(MapController.GetStageIndex() & 0xFF); } catch { return 0; }
    }

    public static bool SpawningCopy;   // true while a copy of a host enemy is being spawned
    public static bool NetKill;        // Kill() is being forced by a host-announced death (not counted as local death)

    /// <summary>
    /// Pointer lookup matches only the copies registered in OnSpawn and not yet forgotten.
    /// </summary>
    public static bool IsCopy(Enemy e) => e != null && _copyByPtr.ContainsKey(e.Pointer);
    // A copy only swings at us when the host's enemy is targeting us.
    public static bool CopyMayAttack(Enemy e) =>
        !_copyByPtr.TryGetValue(e.Pointer, out var c) || c.TargetsMe;
    // A non-host in a lobby with other members doesn't spawn enemies of its own.
    public static bool BlockLocalSpawns =>
        Steam.SteamLobby.InLobby && !Steam.SteamLobby.IsHost && Steam.SteamLobby.Members.Count > 1;

    public static void Tick(ITransport transport, MyPlayer player)
    {
        // Only the Steam transport is co-op. In solo test mode _net stays null, so the game's
        // own enemies are left as they are.
        var net = transport is SteamTransport ? transport : null;
        if (!ReferenceEquals(net, _net))
        {
            Reset();   // another session: nothing from the old one carries over
            _net = net;
        }
        if (_net == null) return;

        // A new manager (new run scene), a new stage or a changed host role starts the stage's
        // state over. _helloStage is kept, so peers who said hello for this stage are caught up.
        var em = EnemyManager.Instance;
        IntPtr mgr = em != null ? em.Pointer : IntPtr.Zero;
        int stage = StageByte();
        if (mgr != _lastManager || stage != _lastStage || IsHost != _wasHost)
        {
            _lastManager = mgr; _lastStage = stage; _wasHost = IsHost;
            ResetStage();
        }
        // Outside a run (no player or no manager) there is nothing to share.
        if (player == null || em == null) return;
        try
        {
            if (IsHost) HostTick(player);
            else ClientTick();
        }
        catch (Exception ex) { LogOnce.Error(IsHost ? "EnemySync host" : "EnemySync client", ex); }
    }

    public static void LateTick()   // after every Update — overrides the game's own motion
    {
        if (!IsClient) return;
        try { PlaceCopies(); } catch (Exception ex) { LogOnce.Error("EnemySync place", ex); }
    }

    public static void Reset()
    {
        _net = null; _helloStage.Clear();
        _lastManager = IntPtr.Zero; _lastStage = -1;
        ResetStage();
    }

    private static void ResetStage()
    {
        // Copies are only forgotten here, not killed; the stage's objects are left to the game.
        _known.Clear(); _readyPeers.Clear(); _copies.Clear(); _copyByPtr.Clear();
        _pendingHits.Clear();
        _nextHello = 0; _helloUntil = 0; _gotSpawnThisStage = false;
    }

    // ---- host ----

    private static void HostTick(MyPlayer player)
    {
        var em = EnemyManager.Instance;
        if (em == null) return;
        if (Time.unscaledTime < _nextScan) return;
        _nextScan = Time.unscaledTime + ScanInterval;

        // Peers that said hello for the stage we're on but weren't caught up yet get
        // all current enemies now.
        var stage = StageByte();
        // Runs on every scan (20 Hz), so a peer whose hello arrived before the host reached that
        // stage is caught up later.
        foreach (var (pid, st) in _helloStage)
            if (st == stage && !_readyPeers.Contains(pid)) OnHello(pid);

        var current = new HashSet<uint>();
        foreach (var kv in em.enemies)
        {
            var e = kv.Value;
            // Dead or dying enemies count as gone; their death is sent in the sweep below.
            if (e == null || e.IsDeadOrDyingNextFrame()) continue;
            current.Add(kv.Key);
            if (_known.ContainsKey(kv.Key)) continue;
            _known[kv.Key] = e;
            byte[] msg;
            try { msg = WriteSpawn(kv.Key, e); }
            catch (Exception ex) { LogOnce.Error("EnemySync spawn message", ex); continue; }
            // Reliable sends only. A peer that becomes ready later gets this enemy from OnHello
            // instead.
            foreach (var pid in _readyPeers) _net!.SendTo(pid, msg, true);
            // No ready peer yet: the enemy is tracked here, and OnHello catches them up.
        }
        // Anything we knew that is no longer alive in the manager has died.
        var gone = new List<uint>();
        foreach (var id in _known.Keys) if (!current.Contains(id)) gone.Add(id);
        foreach (var id in gone)
        {
            _known.Remove(id);
            // Broadcast to all peers, not only ready ones. Clients without that copy ignore the
            // id.
            if (_readyPeers.Count > 0) _net!.Send(WriteDeath(id), true);
        }

        if (Time.unscaledTime >= _nextRetarget)
        {
            _nextRetarget = Time.unscaledTime + RetargetInterval;
            Retarget(player);
        }

        if (Time.unscaledTime >= _nextState && _readyPeers.Count > 0)
        {
            _nextState = Time.unscaledTime + StateInterval;
            // From each player's own position — everyone gets the enemies around themselves.
            foreach (var rp in CoopManager.Remotes) if (_readyPeers.Contains(rp.PeerId)) SendStatesTo(rp.PeerId, rp.CurrentPosition, rp.Body);
        }
    }

    // Each known enemy goes after the nearest player's body: the local player's rigidbody or a
    // remote player's kinematic Body. SendStatesTo tells each peer which enemies target them.
    private static void Retarget(MyPlayer player)
    {
        var mine = player.playerMovement != null ? player.playerMovement.rb : null;
        foreach (var e in _known.Values)
        {
            if (e == null || e.IsDeadOrDyingNextFrame()) continue;
            var p = e.transform.position;
            Rigidbody best = mine;
            float bestDist = mine != null ? (mine.position - p).sqrMagnitude : float.MaxValue;
            foreach (var rp in CoopManager.Remotes)
            {
                if (rp.Body == null) continue;
                float d = (rp.CurrentPosition - p).sqrMagnitude;
                if (d < bestDist) { bestDist = d; best = rp.Body; }
            }
            if (best != null && e.target != best) e.target = best;
        }
    }

    /// <summary>
    /// Layout: type, stage, count byte, then per enemy id u32, xyz, yaw byte (0..255 over 360°),
    /// hp float, targets-you byte. OnStates reads exactly this order, so both must change together.
    /// </summary>
    private static void SendStatesTo(ulong peer, Vector3 position, Rigidbody body)
    {
        // Nearest first, so when MaxPerPeer cuts the list the far ones are the ones left out.
        var near = new List<(float d, uint id, Enemy e)>();
        foreach (var kv in _known)
        {
            var e = kv.Value;
            if (e == null || e.IsDeadOrDyingNextFrame()) continue;
            float d = (e.transform.position - position).sqrMagnitude;
            if (d <= NearRange * NearRange) near.Add((d, kv.Key, e));
        }
        near.Sort((a, b) => a.d.CompareTo(b.d));
        int total = Math.Min(near.Count, MaxPerPeer);
        var stage = StageByte();
        for (int start = 0; start < total; start += PerPacket)
        {
            int n = Math.Min(PerPacket, total - start);
            // 3 header bytes + 22 bytes per enemy: 48 enemies fill 1059 bytes, under one 1400 packet.
            _ms.Position = 0; _ms.SetLength(0);
            _w.Write((byte)PacketType.EnemyStates);
            _w.Write(stage);
            _w.Write((byte)n);
            for (int i = start; i < start + n; i++)
            {
                var (_, id, e) = near[i];
                var p = e.transform.position;
                _w.Write(id);
                _w.Write(p.x); _w.Write(p.y); _w.Write(p.z);
                // 360° maps to 255; the & wraps a slightly negative angle onto the top of the range.
                _w.Write((byte)(Mathf.RoundToInt(e.transform.eulerAngles.y / 360f * 255f) & 0xFF));
                _w.Write(e.hp);
                _w.Write((byte)(body != null && e.target == body ? 1 : 0));
            }
            _w.Flush();
            // Unreliable: a lost state is replaced by the next one.
            _net!.SendTo(peer, _ms.ToArray(), false);
        }
    }

    /// <summary>
    /// Layout: type, stage, id u32, name i32, flag i32, wave i32, boss bool, xyz, yaw, scale,
    /// maxHp, hp (floats). OnSpawn reads exactly this order, so both must change together.
    /// </summary>
    private static byte[] WriteSpawn(uint id, Enemy e)
    {
        using var ms = new MemoryStream(64);
        using var w = new BinaryWriter(ms);
        var p = e.transform.position;
        w.Write((byte)PacketType.EnemySpawn);
        w.Write(StageByte());
        w.Write(id);
        w.Write((int)e.enemyData.enemyName);  // picks the prefab
        w.Write((int)e.enemyFlag);
        w.Write(e.waveNumber);
        w.Write(e.IsBoss());
        w.Write(p.x); w.Write(p.y); w.Write(p.z);
        w.Write(e.transform.eulerAngles.y);
        w.Write(e.transform.localScale.x);
        w.Write(e.maxHp); w.Write(e.hp);
        w.Flush();
        return ms.ToArray();
    }

    private static byte[] WriteDeath(uint id)
    {
        // 1 type byte + 1 stage byte + 4-byte id = 6 bytes.
        var b = new byte[6];
        b[0] = (byte)PacketType.EnemyDeath;
        b[1] = StageByte();
        // BitConverter uses machine byte order. OnDeath reads it back with BinaryReader, which is
        // little-endian.
        BitConverter.GetBytes(id).CopyTo(b, 2);
        return b;
    }

    private static void OnHello(ulong peer)
    {
        _readyPeers.Add(peer);
        int sent = 0;
        foreach (var kv in _known) if (kv.Value != null)
        {
            try { _net!.SendTo(peer, WriteSpawn(kv.Key, kv.Value), true); sent++; }
            catch (Exception ex) { LogOnce.Error("EnemySync hello spawn", ex); }
        }
        Plugin.Log.LogInfo($"Player {peer} ready, sent {sent} existing enemies");
    }

    private static void OnDamage(BinaryReader r)
    {
        // The stage byte is read before the count, matching FlushHits' layout.
        if (r.ReadByte() != StageByte()) return;   // stale hit from another stage — there's no matching enemy
        int n = r.ReadUInt16();
        for (int i = 0; i < n; i++)
        {
            uint id = r.ReadUInt32();
            float dmg = r.ReadSingle();
            bool crit = r.ReadBoolean();
            // Hits on enemies the host no longer tracks, or already dying, are dropped rather than
            // applied twice.
            if (!_known.TryGetValue(id, out var e) || e == null || e.IsDeadOrDyingNextFrame()) continue;
            try
            {
                var dc = new DamageContainer(dmg, "BonkCoop teammate");
                dc.crit = crit;
                dc.enemy = e;
                e.Damage(dc);
            }
            catch (Exception ex) { LogOnce.Error("EnemySync apply hit", ex); }
        }
    }

    // ---- client ----

    private static void ClientTick()
    {
        var em = EnemyManager.Instance;
        if (em == null) return;
        // Always: the client's own waves must not run, enemies come from the host.
        if (em.enabledWaves) em.enabledWaves = false;

        // Hello every 2s until the first spawn of this stage arrives, giving up after 20s.
        if (!MapGenerationController.isGenerating && Time.unscaledTime >= _nextHello)
        {
            // The 20s give-up window starts at the first hello after ResetStage zeroes
            // _helloUntil.
            if (_helloUntil == 0) _helloUntil = Time.unscaledTime + 20f;
            if (!_gotSpawnThisStage && Time.unscaledTime < _helloUntil)
            {
                // Trailing stage byte: the host only catches us up for the stage we're on.
                _net!.Send(new[] { (byte)PacketType.Hello, StageByte() }, true);
                Plugin.Log.LogInfo($"Sent hello to host (stage {StageByte()})");
            }
            _nextHello = Time.unscaledTime + 2.0f;
        }

        // Drop copies that were destroyed, or went inactive after their first 2 seconds.
        List<uint> drop = null;
        foreach (var kv in _copies)
        {
            var e = kv.Value.E;
            // The 2s grace covers a copy that is still inactive right after spawning. Without it,
            // fresh copies would be forgotten straight away.
            if (e == null || e.gameObject.activeInHierarchy == false && Time.time - kv.Value.SpawnedAt > 2f) (drop ??= new()).Add(kv.Key);
        }
        if (drop != null) foreach (var id in drop) Forget(id);
        FlushHits();
    }

    private static void FlushHits()
    {
        if (_pendingHits.Count == 0 || Time.unscaledTime < _nextHitFlush) return;
        _nextHitFlush = Time.unscaledTime + ScanInterval;
        // Each hit takes 9 bytes: a 4-byte id, a 4-byte damage and a 1-byte crit.
        using var ms = new MemoryStream(8 + _pendingHits.Count * 9);
        using var w = new BinaryWriter(ms);
        w.Write((byte)PacketType.EnemyDamage);
        w.Write(StageByte());
        // The count is a ushort, so more than 65535 distinct enemies in one flush would wrap.
        w.Write((ushort)_pendingHits.Count);
        foreach (var kv in _pendingHits) { w.Write(kv.Key); w.Write(kv.Value.dmg); w.Write(kv.Value.crit); }
        w.Flush();
        _pendingHits.Clear();
        _net?.Send(ms.ToArray(), true);
    }

    private static void OnSpawn(BinaryReader r)
    {
        if (r.ReadByte() != StageByte()) return;   // from another stage — ignore
        _gotSpawnThisStage = true;   // the host has caught us up, stop sending Hello
        uint id = r.ReadUInt32();
        var name = (Actors.Enemies.EEnemy)r.ReadInt32();
        var flag = (EEnemyFlag)r.ReadInt32();
        int wave = r.ReadInt32();
        bool boss = r.ReadBoolean();
        var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        float yaw = r.ReadSingle();
        float scale = r.ReadSingle();
        float maxHp = r.ReadSingle(), hp = r.ReadSingle();
        // The whole record is read before the duplicate check. A duplicate spawn, such as a
        // repeated catch-up, is then ignored.
        if (_copies.ContainsKey(id)) return;
        var em = EnemyManager.Instance;
        if (em == null) return;
        // SpawningCopy marks this spawn as a copy, so it passes the local spawn block.
        Enemy spawned = null;
        // Reset in finally so a throwing spawn can't leave local spawning unblocked.
        SpawningCopy = true;
        try
        {
            if (boss)
            {
                spawned = em.SpawnBoss(name, 0, flag, pos, 0f);
            }
            else if (DataManager.Instance.GetEnemyData(name) is { } data)
            {
                spawned = em.SpawnEnemy(data, pos, wave, true, flag, false, 0f);
            }
        }
        finally { SpawningCopy = false; }
        if (spawned == null) { LogOnce.Warn($"Couldn't spawn copy of {name}"); return; }

        // The position is set again after spawning, in case the spawn call placed the enemy
        // elsewhere.
        spawned.transform.position = pos;
        spawned.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        // Scales of 0.01 or less are ignored so a copy is never shrunk to nothing.
        if (scale > 0.01f) spawned.transform.localScale = Vector3.one * scale;
        spawned.maxHp = maxHp;
        spawned.hp = hp;
        var c = new Copy { E = spawned, HostId = id, HostHp = hp, SpawnedAt = Time.time };
        c.Snaps.Add((Time.time, pos, yaw));
        _copies[id] = c;
        // The pointer index lets game-side hooks (IsCopy, OnLocalHit) find the copy from the
        // native object.
        _copyByPtr[spawned.Pointer] = c;
    }

    private static void OnStates(BinaryReader r)
    {
        if (r.ReadByte() != StageByte()) return;   // late packets from an abandoned stage
        int count = r.ReadByte();
        float t = Time.time;
        for (int i = 0; i < count; i++)
        {
            uint id = r.ReadUInt32();
            var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            // Yaw comes as one byte, 0..255 mapped onto 0..360 degrees, so a step is about 1.4
            // degrees.
            float yaw = r.ReadByte() / 255f * 360f;
            float hp = r.ReadSingle();
            bool targets = r.ReadByte() == 1;
            if (!_copies.TryGetValue(id, out var c)) continue;
            c.TargetsMe = targets;
            c.Snaps.Add((t, pos, yaw));
            // Keeps the newest 12 snapshots, about 0.8s at 15 Hz, which is well beyond the 0.1s
            // interpolation delay.
            if (c.Snaps.Count > 12) c.Snaps.RemoveAt(0);
            c.HostHp = hp;
        }
    }

    private static void OnDeath(BinaryReader r)
    {
        if (r.ReadByte() != StageByte()) return;
        // Forget comes before the kill, so the enemy is no longer a copy while it dies.
        uint id = r.ReadUInt32();
        if (!_copies.TryGetValue(id, out var c)) return;
        Forget(id);
        if (c.E == null || c.E.IsDead()) return;

        // EnemyDied(): the game's own kill path (drops, counters, corpse)
        NetKill = true;
        var e = c.E;
        // More damage than the copy has left, so the death path sees a killing blow.
        var dc = new DamageContainer(Mathf.Max(e.hp, 1f) + 1f, "BonkCoop");
        dc.enemy = e;
        string how = null;
        try
        {
            e.hp = 0f;
            e.EnemyDied(dc);
            how = "died";
        }
        catch (Exception ex) { LogOnce.Warn("Copy death: " + ex.Message); }
        try
        {
            // Falls back to Kill and manual drop rolls when EnemyDied threw or left the enemy
            // alive.
            if (how == null || !e.IsDeadOrDyingNextFrame())
            {
                e.Kill("BonkCoop");
                var pm = PickupManager.Instance;
                if (pm != null) pm.OnEnemyDied(e, dc);   // drop rolls
                how = "killed + drops";
            }
        }
        catch (Exception ex) { LogOnce.Warn("Copy kill fallback: " + ex.Message); }
        finally { NetKill = false; }
        if (!_loggedDeathPath)
        {
            _loggedDeathPath = true;
            Plugin.Log.LogInfo("Copies die by: " + (how ?? "FAILED"));
        }
    }

    private static void Forget(uint id)
    {
        if (_copies.TryGetValue(id, out var c))
        {
            _copies.Remove(id);
            // Plain reference test: a destroyed copy compares equal to null in Unity, but its
            // pointer entry must go too.
            if (c.E is not null) _copyByPtr.Remove(c.E.Pointer);
        }
    }

    private static void PlaceCopies()
    {
        var rt = Time.time - InterpDelay;
        foreach (var c in _copies.Values)
        {
            var e = c.E;
            if (e == null || c.Snaps.Count == 0) continue;
            Vector3 pos; float yaw;
            var s = c.Snaps;
            int i = s.Count - 1;
            while (i > 0 && s[i - 1].t > rt) i--;
            // i == 0 means every snapshot is newer than the render time, which happens when there
            // is only one or all arrived within the last 0.1s. s[i].t <= rt means all are older.
            // Neither case can be interpolated.
            if (i == 0 || s[i].t <= rt)
            {
                pos = s[^1].pos; yaw = s[^1].yaw;   // ran out — hold the newest
            }
            else
            {
                // Fraction of the way from s[i-1] to s[i]. Example: snaps at 1.00 and 1.066, rt
                // 1.033, which gives about 0.5.
                float span = Mathf.InverseLerp(s[i - 1].t, s[i].t, rt);
                pos = Vector3.Lerp(s[i - 1].pos, s[i].pos, span);
                yaw = Mathf.LerpAngle(s[i - 1].yaw, s[i].yaw, span);
            }
            // Move the rigidbody too, so physics doesn't pull the copy back.
            var rb = e.rb;
            if (rb != null) { rb.position = pos; rb.velocity = Vector3.zero; }
            e.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
            // Host hp, or lower right after a local hit; never below 1 so the copy
            // only dies when the host announces it.
            float hp = Time.time - c.LastLocalHit < 0.5f ? Mathf.Min(e.hp, c.HostHp) : c.HostHp;
            // Kept at 1 or more so local damage never reaches zero, since the local death path
            // would run without the host.
            e.hp = Mathf.Max(hp, 1f);
        }
    }

    // ---- dispatch ----

    // Client-side copies by host id, and by the copy's native pointer.
    private static readonly Dictionary<uint, Copy> _copies = new();
    private static readonly Dictionary<nint, Copy> _copyByPtr = new();
    // Hits to send the host: summed per enemy, flushed in FlushHits at 20Hz
    private static readonly Dictionary<uint, (float dmg, bool crit)> _pendingHits = new();

    private class Copy
    {
        public Enemy E;
        public uint HostId;
        public float HostHp;
        public float LastLocalHit;
        public float SpawnedAt;
        public bool TargetsMe; // latest state bit — the host's enemy is targeting this peer
        public readonly List<(float t, Vector3 pos, float yaw)> Snaps = new();
    }

    public static void OnLocalHit(Enemy e, DamageContainer dc)
    {
        if (!_copyByPtr.TryGetValue(e.Pointer, out var c)) return;
        c.LastLocalHit = Time.time;
        _pendingHits.TryGetValue(c.HostId, out var p);
        // Damage is summed per host id between flushes. Crit is set if any of those hits was
        // critical.
        _pendingHits[c.HostId] = (p.dmg + dc.damage, p.crit || dc.crit);
    }

    public static bool Handle(PacketType type, BinaryReader r, ulong from)
    {
        if (type == PacketType.Hello)
        {
            // Trailing stage byte; peers that don't send it count as stage 0.
            byte st = r.BaseStream.Position < r.BaseStream.Length ? r.ReadByte() : (byte)0;
            // Host only: remember each peer's stage.
            if (IsHost)
            {
                bool wasReady = _readyPeers.Contains(from);
                _helloStage.TryGetValue(from, out byte old);
                _helloStage[from] = st;
                // The peer moved to another stage: it needs catching up again.
                if (wasReady && old != st) _readyPeers.Remove(from);
            }
            return true;
        }
        // Before a transport exists, enemy packets are still reported as handled, so they are
        // consumed and not passed to other handlers.
        if (_net == null) return type >= PacketType.EnemySpawn && type <= PacketType.EnemyDamage;
        try
        {
            switch (type)
            {
                case PacketType.EnemyDamage: if (IsHost) OnDamage(r); break;
                case PacketType.EnemySpawn: if (!IsHost) OnSpawn(r); break;
                case PacketType.EnemyStates: if (!IsHost) OnStates(r); break;
                case PacketType.EnemyDeath: if (!IsHost) OnDeath(r); break;
                default: return false;
            }
        }
        catch (Exception ex) { LogOnce.Error($"EnemySync {type}", ex); }
        return true;
    }

    private static IntPtr _lastManager;
    private static bool _wasHost;
    private static float _nextState, _nextRetarget, _nextScan;
    private const float ScanInterval = 0.05f;
    private static float _nextHello, _helloUntil;     // client re-sends Hello until the host catches it up
    private static bool _gotSpawnThisStage;           // a spawn arrived for the current stage
    private static float _nextHitFlush;
    private static bool _loggedDeathPath;
}
