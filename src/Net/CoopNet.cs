using BonkCoop.Steam;

namespace BonkCoop.Net;

/// <summary>How one player's game reaches the other's.
/// Every sender goes through here, whichever transport is in use.</summary>
public static class CoopNet
{
    public static ITransport Transport;

    /// <summary>
    /// Only the Steam transport counts as co-op; the loopback test doesn't.
    /// </summary>
    public static bool InCoop => Transport is SteamTransport;

    /// <summary>Whether this player hosts the lobby.</summary>
    public static bool IsHost => SteamLobby.IsHost;

    /// <summary>
    /// Sends are dropped silently while no transport is set.
    /// </summary>
    public static void Send(byte[] data, bool reliable = true) => Transport?.Send(data, reliable);
    public static void SendTo(ulong peer, byte[] data, bool reliable = true) => Transport?.SendTo(peer, data, reliable);
}
