using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Assets.Scripts.Managers;
using BonkCoop.Net;
using BonkCoop.Steam;
using BonkCoop;
using BonkCoop.Sync;
using Example;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The rules and error paths the co-op jobs rest on.</summary>
public class RulesTests
{
    static BinaryReader Packet(Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        body(w);
        w.Flush();
        ms.Position = 0;
        return new BinaryReader(ms);
    }

    // A player state reads back as written; a packet from a build without the flags byte reads
    // as not downed.
    [Fact]
    public void PlayerStateRoundTrips()
    {
        var sent = new PlayerStatePacket { Seq = 7, Position = new Vector3(1f, 2f, 3f), Yaw = 90f, Hp = 40, MaxHp = 100, Flags = 1 };
        byte[] bytes = sent.Write();
        Assert.Equal((byte)PacketType.PlayerState, bytes[0]);
        var got = PlayerStatePacket.Read(new BinaryReader(new MemoryStream(bytes, 1, bytes.Length - 1)));
        Assert.Equal((sent.Seq, sent.Position, sent.Yaw, sent.Hp, sent.MaxHp, sent.Flags), (got.Seq, got.Position, got.Yaw, got.Hp, got.MaxHp, got.Flags));
        Assert.Equal(0, PlayerStatePacket.Read(new BinaryReader(new MemoryStream(bytes, 1, bytes.Length - 2))).Flags);
    }

    // Solo test mode echoes unreliable packets after the latency and never reliable ones.
    [Fact]
    public void LoopbackEchoesOnlyUnreliableAfterLatency()
    {
        using var loop = new LoopbackTransport { LatencyMs = 150 };
        loop.Send(new byte[] { 1 }, reliable: true);
        loop.Send(new byte[] { 2 }, reliable: false);
        Assert.False(loop.TryReceive(out _, out _));
        System.Threading.Thread.Sleep(200);
        Assert.True(loop.TryReceive(out ulong from, out byte[] data));
        Assert.Equal((LoopbackTransport.FakePeerId, 2), (from, data[0]));
        Assert.False(loop.TryReceive(out _, out _));
    }

    // Job 7: a start the client can't read shows an error on its lobby screen instead of a run.
    [Fact]
    public void ClientRefusesABadStart()
    {
        using var bob = Game.HostWithBob(out ulong lobby);
        SteamMatchmaking.SetLobbyData(new CSteamID(lobby), "start", "1|NoSuchMap|0||5|0");
        Assert.True(bob.WaitFor("Couldn't start the host's run:"));
        Assert.True(bob.ScreenShows("Couldn't start the host's run. Check the log."));
        Game.ToMenu();
    }

    // Job 14: a client ignores a stage change or countdown for a stage it isn't on.
    [Fact]
    public void ClientIgnoresOtherStagesChanges()
    {
        using var bob = Game.JoinBobsRun();
        int stage = MapController.GetStageIndex();
        StageSync.Handle(PacketType.NextStage, Packet(w => { w.Write((byte)0); w.Write(stage + 3); }), 1002);
        Assert.Contains($"Ignoring stage change from {stage + 3}, I'm on {stage}", Game.Log);
        StageSync.Handle(PacketType.StageCountdown, Packet(w => { w.Write(false); w.Write(stage + 3); w.Write(10f); w.Write(1002UL); }), 1002);
        Host.Wait(0.5f);
        Assert.Equal(stage, MapController.GetStageIndex());
        Assert.DoesNotContain("Next stage in", Game.Screen());
        Game.ToMenu();
    }

    // Job 15: the host turns down a request from a player who isn't beside the object, for an
    // object that isn't there, and for one that can't be used any more.
    [Fact]
    public void HostChecksInteractRequests()
    {
        using var bob = Game.RunTogether();
        Vector3 spawner = GameObject.Find("BossSpawner").transform.position;
        BinaryReader Request(Vector3 at) => Packet(w => { w.Write("InteractableBossSpawner"); w.Write(at.x); w.Write(at.y); w.Write(at.z); });
        Vector3 away = -spawner.normalized;
        bob.Do($"walk {away.x.ToString(CultureInfo.InvariantCulture)} {away.z.ToString(CultureInfo.InvariantCulture)}");
        Assert.True(Game.Until(() => CoopManager.Remotes.Any(r => (r.CurrentPosition - spawner).magnitude > 15f), 20f));
        bob.Do("stop");
        int mark = Game.Mark();
        InteractSync.Handle(PacketType.InteractRequest, Request(spawner), 1002);
        Assert.Contains("Ignored request to use InteractableBossSpawner: that player isn't next to it", Game.Since(mark));
        InteractSync.Handle(PacketType.InteractRequest, Request(spawner + new Vector3(100f, 0f, 0f)), 1002);
        Assert.Contains("InteractRequest: no InteractableBossSpawner near", Game.Since(mark));

        Game.Do("goto BossSpawner");
        Game.Do("use BossSpawner");
        bob.Do("goto BossSpawner");
        Assert.True(Game.Until(() => CoopManager.Remotes.Any(r => (r.CurrentPosition - spawner).magnitude < 3f), 20f));
        InteractSync.Handle(PacketType.InteractRequest, Request(spawner), 1002);
        Assert.Contains("Ignored request to use InteractableBossSpawner: it can't be used right now", Game.Since(mark));
        Game.ToMenu();
    }
}
