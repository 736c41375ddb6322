using System.IO;
using UnityEngine;

namespace BonkCoop.Net;

/// <summary>Where a player is and how they're doing: position, facing, health and
/// state flags.</summary>
public struct PlayerStatePacket
{
    public uint Seq;
    public Vector3 Position;
    public float Yaw;
    public short Hp, MaxHp;
    public byte Flags;

    /// <summary>
    /// 24 bytes: type 1, Seq 4, position 12, yaw 4, hp and max hp 2 each, flags 1.
    /// </summary>
    public byte[] Write()
    {
        using var ms = new MemoryStream(24);
        using var w = new BinaryWriter(ms);
        w.Write((byte)PacketType.PlayerState);
        w.Write(Seq);
        w.Write(Position.x); w.Write(Position.y); w.Write(Position.z);
        w.Write(Yaw);
        w.Write(Hp); w.Write(MaxHp);
        w.Write(Flags);
        w.Flush();
        // Field order here must match Read exactly.
        return ms.ToArray();
    }

    /// <summary>Everything after the type byte, as Write wrote it.</summary>
    public static PlayerStatePacket Read(BinaryReader r) => new()
    {
        Seq = r.ReadUInt32(),
        Position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
        Yaw = r.ReadSingle(),
        Hp = r.ReadInt16(), MaxHp = r.ReadInt16(),
        // a packet without this byte reads as no flags set
        Flags = r.BaseStream.Position < r.BaseStream.Length ? r.ReadByte() : (byte)0,
    };
}
