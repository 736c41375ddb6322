/*
 * Tests how enemy packets from the other player are handled, by feeding hand-written packet bytes
 * straight into EnemySync.Handle and then checking the game's enemies. The client test spawns a
 * copy through a spawn packet, moves and heals it with state packets, and kills it with a death
 * packet. It checks that each packet tagged with another stage index is ignored. The host test
 * applies damage packets to a real enemy and checks the change in hp.
 */
using System;
using System.IO;
using System.Linq;
using Actors.Enemies;
using Assets.Scripts.Actors;
using Assets.Scripts.Actors.Enemies;
using Assets.Scripts.Managers;
using BonkCoop.Net;
using BonkCoop.Sync;
using Example;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>The rules host-owned enemies rest on, with packets as the other player's plugin sends them.</summary>
public class EnemyRulesTests
{
    /// <summary>
    /// Builds one packet body in memory and passes it to EnemySync.Handle, with 1002 as the sender.
    /// Its result is returned, but both tests ignore it.
    /// </summary>
    static bool Handle(PacketType type, Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        body(w);
        w.Flush();
        // Rewinds the stream so the reader starts at the first byte written; without this it would
        // read from the end.
        ms.Position = 0;
        return EnemySync.Handle(type, new BinaryReader(ms), 1002);
    }

    /// <summary>
    /// Current stage index as the one-byte tag that packets carry, so Stage + 1 is always a
    /// different stage.
    /// </summary>
    static byte Stage => (byte)MapController.GetStageIndex();

    // On a client: spawns, states and deaths from another stage are dropped; this stage's are
    // applied, laid out as the host writes them; local hits never kill a copy.
    [Fact]
    public void ClientAppliesOnlyThisStagesPackets()
    {
        using var bob = Game.JoinBobsRun();
        const uint id = 900001;
        void States(byte stage, float x, float hp, byte targetsMe) => Handle(PacketType.EnemyStates, w =>
        {
            // Stage, then a count of one entry, then that entry: id, x, y, z, a byte that must
            // come out as a 90 degree yaw, hp, and the targets-me flag.
            w.Write(stage); w.Write((byte)1);
            w.Write(id); w.Write(x); w.Write(0f); w.Write(25f); w.Write((byte)64); w.Write(hp); w.Write(targetsMe);
        });
        void Spawn(byte stage) => Handle(PacketType.EnemySpawn, w =>
        {
            w.Write(stage); w.Write(id); w.Write((int)EEnemy.Slime); w.Write((int)EEnemyFlag.None); w.Write(1); w.Write(false);
            // The first three floats place the copy at x 20, z 25; the x is checked later.
            w.Write(20f); w.Write(0f); w.Write(25f); w.Write(0f); w.Write(1f); w.Write(30f); w.Write(30f);
        });
        // Finds the copy by its z of 25, which marks the spawned enemy; returns null when no such
        // enemy exists.
        Enemy Copy() => EnemyManager.Instance.enemies.Values.FirstOrDefault(e => e != null && Mathf.Abs(e.transform.position.z - 25f) < 0.01f);

        Spawn((byte)(Stage + 1));
        Host.Wait(0.1f);
        Assert.Null(Copy());
        Spawn(Stage);
        Enemy copy = Copy();
        Assert.NotNull(copy);
        Assert.True(EnemySync.IsCopy(copy));

        States((byte)(Stage + 1), 40f, 5f, 1);
        Host.Wait(0.3f);
        // The other stage's state was dropped, so x is still the 20 from the spawn packet.
        Assert.Equal(20f, copy.transform.position.x, 2);
        Assert.False(EnemySync.CopyMayAttack(copy));
        States(Stage, 30f, 12f, 1);
        Host.Wait(0.3f);
        Assert.Equal(30f, copy.transform.position.x, 2);
        Assert.Equal(90f, copy.transform.eulerAngles.y, 0);
        Assert.Equal(12f, copy.hp);
        Assert.True(EnemySync.CopyMayAttack(copy));

        // A hit of 500 is far above the 12 hp, but the copy must survive with at least 1 hp.
        copy.Damage(new DamageContainer(500f, "test"));
        Host.Wait(0.1f);
        Assert.False(copy.IsDead());
        Assert.True(copy.hp >= 1f);

        Handle(PacketType.EnemyDeath, w => { w.Write((byte)(Stage + 1)); w.Write(id); });
        Host.Wait(0.1f);
        Assert.False(copy.IsDead());
        Handle(PacketType.EnemyDeath, w => { w.Write(Stage); w.Write(id); });
        Host.Wait(0.1f);
        // After a death packet the copy may already be destroyed, which makes the Unity reference
        // compare equal to null.
        Assert.True(copy == null || copy.IsDeadOrDyingNextFrame());
        Game.ToMenu();
    }

    // On the host: a client's hits from another stage are dropped; this stage's lower the
    // enemy's hp by the sum the client sent.
    [Fact]
    public void HostAppliesOnlyThisStagesHits()
    {
        using var bob = Game.RunTogether();
        // Empties the local weapons so only the sent hits change the enemy's hp.
        MyPlayer().inventory.weaponInventory.weapons.Clear();
        Assert.True(Game.Until(() => EnemyManager.Instance.enemies.Count > 0, 20f));
        Host.Wait(0.2f);
        // The dictionary key is the enemy id that the damage packet names.
        var (id, enemy) = EnemyManager.Instance.enemies.First(kv => kv.Value != null);
        float hp = enemy.hp;
        void Hit(byte stage, float dmg) => Handle(PacketType.EnemyDamage, w =>
        {
            // Stage, a ushort count of one hit, then id, damage and a flag.
            w.Write(stage); w.Write((ushort)1); w.Write(id); w.Write(dmg); w.Write(false);
        });
        Hit((byte)(Stage + 1), 5f);
        // Handle applies hits at once, so no wait is needed before checking.
        Assert.Equal(hp, enemy.hp);
        Hit(Stage, 7f);
        Assert.Equal(hp - 7f, enemy.hp);
        Game.ToMenu();
    }

    static Assets.Scripts.Actors.Player.MyPlayer MyPlayer() => Assets.Scripts.Actors.Player.MyPlayer.Instance;
}
