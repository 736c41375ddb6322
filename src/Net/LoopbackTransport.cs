using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace BonkCoop.Net;

/// <summary>A second player that is also you.
///
/// Unreliable packets come straight back from a fixed fake peer, held in a queue for the
/// configured latency and optionally dropped, so a run played alone can exercise the
/// co-op code.</summary>
public class LoopbackTransport : ITransport
{
    /// <summary>
    /// Everything received appears to come from this one peer.
    /// </summary>
    public const ulong FakePeerId = 1;

    public string Name => "Solo test";

    /// <summary>Optional: both of these default to making no difference.</summary>
    public int LatencyMs { get; set; }
    public int LossPercent { get; set; }

    readonly Stopwatch _clock = Stopwatch.StartNew();

    /// <summary>Due at, then what was sent.</summary>
    readonly Queue<(double due, byte[] data)> _inFlight = new();
    readonly Random _rng = new();

    public void SendTo(ulong peer, byte[] data, bool reliable = false) => Send(data, reliable);

    public void Send(byte[] data, bool reliable = false)
    {
        // Reliable packets never come back, so only unreliable traffic is exercised.
        if (reliable) return;
        // With LossPercent 25, Next(100) returns 0 to 24 a quarter of the time, and the packet is
        // dropped.
        if (LossPercent > 0 && _rng.Next(100) < LossPercent) return;
        // Cloned so the caller can reuse its buffer before delivery.
        var copy = (byte[])data.Clone();
        _inFlight.Enqueue((_clock.Elapsed.TotalMilliseconds + LatencyMs, copy));
    }

    public bool TryReceive(out ulong fromPeer, out byte[] data)
    {
        fromPeer = FakePeerId;
        data = null;
        if (_inFlight.Count == 0) return false;
        // With a fixed latency, packets fall due in send order, so checking only the head is
        // enough.
        if (_inFlight.Peek().due > _clock.Elapsed.TotalMilliseconds) return false;
        data = _inFlight.Dequeue().data;
        return true;
    }

    public void Tick() { } // nothing to poll

    public void Dispose() { _inFlight.Clear(); }
}
