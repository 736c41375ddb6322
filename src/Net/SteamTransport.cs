using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Steamworks;
using BonkCoop.Steam;

namespace BonkCoop.Net;

/// <summary>P2P over the lobby. Steam relays it, so no player has to type an
/// address.</summary>
public class SteamTransport : ITransport
{
    const int Channel = 0; // one channel for everything

    Il2CppStructArray<byte> _buf = new(2048);

    public string Name => "Steam";

    // an unreliable send that's lost isn't resent

    public void Send(byte[] data, bool reliable = false)
    {
        // Each other member gets its own send; alone in a lobby, nothing is sent.
        foreach (var m in SteamLobby.Members) if (!m.IsMe) SendTo(m.Id, data, reliable);
    }

    public void SendTo(ulong peer, byte[] data, bool reliable = false)
    {
        EP2PSend type = reliable ? EP2PSend.k_EP2PSendReliable : EP2PSend.k_EP2PSendUnreliableNoDelay;
        SteamNetworking.SendP2PPacket(new CSteamID(peer), data, (uint)data.Length, type, Channel);
    }

    public bool TryReceive(out ulong fromPeer, out byte[] data)
    {
        fromPeer = 0; data = null;
        // An empty packet counts as nothing to read.
        if (!SteamNetworking.IsP2PPacketAvailable(out uint size, Channel) || size == 0) return false;
        // The buffer only grows; a larger packet replaces it for all later reads.
        if (_buf.Length < size) _buf = new Il2CppStructArray<byte>(size);
        uint read = 0;
        CSteamID from = default;
        if (!SteamNetworking.ReadP2PPacket(_buf, size, ref read, ref from, Channel)) return false;
        // Only the bytes read are copied, not the whole buffer.
        data = new byte[read];
        for (int i = 0; i < (int)read; i++) data[i] = _buf[i];
        fromPeer = from.m_SteamID;
        return true;
    }

    public void Tick() { } // packets are read in TryReceive

    public void Dispose() { }
}
