using System;
using System.Collections.Generic;

namespace BonkCoop.Net;

/// <summary>Logs each distinct failure only once, so a handler that fails every packet
/// doesn't flood the log.</summary>
public static class LogOnce
{
    static readonly HashSet<string> _seen = new();

    public static void Error(string where, Exception e)
    {
        // The key takes in the message, so failures with changing messages each log once.
        string key = where + ":" + e.GetType().Name + ":" + e.Message;
        // Past 500 keys the set is cleared, capping memory; messages may then log again.
        if (_seen.Count > 500) _seen.Clear();
        if (_seen.Add(key)) Plugin.Log.LogError($"{where}: {e}");
    }

    /// <summary>A warning, printed the first time this message is seen.</summary>
    public static void Warn(string message)
    {
        if (_seen.Count > 500) _seen.Clear();
        if (_seen.Add(message)) Plugin.Log.LogWarning(message);
    }
}
