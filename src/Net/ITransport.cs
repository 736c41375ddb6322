using System;

namespace BonkCoop.Net;

/// <summary>What the co-op code sends everything through.</summary>
public interface ITransport : IDisposable
{
    string Name { get; }
    void Send(byte[] data, bool reliable = false);
    void SendTo(ulong peer, byte[] data, bool reliable = false);
    /// <summary>
    /// False when nothing is waiting; callers loop until it fails.
    /// </summary>
    bool TryReceive(out ulong fromPeer, out byte[] data);
    /// <summary>
    /// Polling goes here; both shown transports leave it empty.
    /// </summary>
    void Tick();
}
