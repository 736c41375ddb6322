using Assets.Scripts._Data.MapsAndStages;
using Assets.Scripts.Game.Other;
using Assets.Scripts.Managers;
using BonkCoop.Steam;
using BonkCoop.UI;
using HarmonyLib;
using UnityEngine;

namespace BonkCoop.Run;

/// <summary>
/// Starts a lobby run for everyone: the host shares its map pick and a seed on the
/// Steam lobby, and every client starts the same map (and the same stage sequence) from that.
/// </summary>
public static class RunStarter
{
    /// <summary>The host's current seed, used while a shared run is going.</summary>
    public static int SharedSeed { get; private set; }
    public static bool UseSharedSeed { get; private set; }

    #region Host

    /// <summary>Host: about to start a run - publish its parameters and keep the rest of the sequence identical.</summary>
    public static void HostStarting(RunConfig rc)
    {
        // A nonzero debug value fixes the seed; the random range never produces 0, which is not a
        // valid seed.
        int seed = Plugin.DebugSharedSeed.Value != 0
            ? Plugin.DebugSharedSeed.Value
            : UnityEngine.Random.Range(1, int.MaxValue);

        // Enum and asset names are sent as strings, so a client resolves them against its own
        // data.
        string map = rc.mapData != null ? rc.mapData.eMap.ToString() : "";
        string challenge = rc.challenge != null ? rc.challenge.name : "";
        // First field is a per-run runId so the client always recognizes a fresh run,
        // even if the rest of the payload would otherwise match the previous one.
        string runId = System.DateTime.UtcNow.Ticks.ToString();
        // The field order must match what ClientStart parses; no field may contain '|'.
        string data = $"{runId}|{map}|{rc.mapTierIndex}|{challenge}|{seed}|{rc.musicTrackIndex}";
        SetSeed(seed);
        // Marks the payload as seen, so the host's own refresh does not treat it as a new start.
        _lastStartSeen = data; // Whatever lobby update the next refresh sees is just this
        SteamLobby.BroadcastStart(data);
        SteamLobby.SetReady(false); // Rearm the lobby for its next start prompt
        MultiplayerScreen.CloseForRun();
        
        Plugin.Log.LogInfo($"Host starting run: {data}");
    }
    #endregion

    #region Client
    /// <summary>Called when the player joins a lobby: a run already in progress (late join) counts as seen, so we don't start a stale one.</summary>
    public static void OnJoinedLobby(string currentStart)
    {
        // Null becomes empty, so any later nonempty start counts as new.
        _lastStartSeen = currentStart ?? "";
    }

    private static string _lastStartSeen = "";

    /// <summary>Called on every lobby refresh: a new run-start payload means start it, if we're a client.</summary>
    public static void CheckStart(string startData)
    {
        // A payload is acted on only once; the runId prefix makes each new run differ from the
        // last one seen.
        if (string.IsNullOrEmpty(startData) || startData == _lastStartSeen) return;
        _lastStartSeen = startData;
        // Checked after recording, so a host that leaves and rejoins as a client ignores the old
        // run.
        if (SteamLobby.IsHost) return; // The host's run started in HostStarting

        try { ClientStart(startData); }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Couldn't start the host's run: {e}");
            SteamLobby.Error = "Couldn't start the host's run. Check the log.";
        }
    }

    private static void ClientStart(string data)
    {
        // Payload: runId|map|tier|challenge|seed|musicTrack.
        string[] p = data.Split('|');
        // Extra fields are tolerated and ignored, but fewer than six are rejected.
        if (p.Length < 6) throw new System.FormatException($"bad start data '{data}'");

        // Throws if this client's game lacks the map name; CheckStart catches it and reports it.
        EMap map = (EMap)System.Enum.Parse(typeof(EMap), p[1]);
        int tier = int.Parse(p[2]);
        string challenge = p[3];
        int seed = int.Parse(p[4]);
        int musicTrack = int.Parse(p[5]);

        MapData mapData = DataManager.Instance.GetMap(map);
        if (mapData == null) throw new System.Exception($"map {map} not found");

        RunConfig rc = new()
        {
            mapData = mapData,
            stageData = mapData.stages != null && mapData.stages.Length > 0 ? mapData.stages[0] : null,
            mapTierIndex = tier,
            musicTrackIndex = musicTrack,
            challenge = FindChallenge(challenge),
        };

        // Play the character I picked in the lobby.
        if (System.Enum.TryParse(SteamLobby.MyCharacter, out ECharacter ch))
            SaveManager.Instance.config.preferences.selectedCharacter = ch;

        // Set before the run starts so the first map uses the shared seed.
        SetSeed(seed);
        SteamLobby.SetReady(false);
        MultiplayerScreen.CloseForRun();

        Plugin.Log.LogInfo($"Joining host's run: map {map}, tier {tier}, challenge '{challenge}', seed {seed}");
        MapController.StartNewMap(rc);
    }

    private static ChallengeData FindChallenge(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (ChallengeData c in Resources.FindObjectsOfTypeAll<ChallengeData>())
            if (c != null && c.name == name) return c;
        Plugin.Log.LogWarning($"Challenge '{name}' not found, starting without it");
        return null;
    }
    #endregion

    #region Seed sequence
    /// <summary>
    /// Both counters reset with each new seed, so every client walks the same sequence from the
    /// start of the run.
    /// </summary>
    private static int _mapsGenerated, _extraGenerated;

    private static void SetSeed(int seed)
    {
        SharedSeed = seed;
        UseSharedSeed = true;
        _mapsGenerated = 0;
        _extraGenerated = 0;
    }

    /// <summary>Seed for the next procedurally generated map (= the next stage), same sequence on every client.</summary>
    public static int NextStageSeed()
    {
        if (!UseSharedSeed) return 0;
        // The nth stage uses SharedSeed + 7919*n, with wrapping int arithmetic; for example seed
        // 1000 gives 1000, 8919, 16838.
        int seed = SharedSeed + 7919 * _mapsGenerated;
        _mapsGenerated++;
        // Zero is replaced by 1, which the callers apparently treat as meaning no seed.
        return seed != 0 ? seed : 1;
    }

    /// <summary>A deterministic seed for any other random piece of a multiplayer map - same on every client for a given run.</summary>
    public static int ExtraSeed(int salt)
    {
        // It does not check UseSharedSeed, and calls must happen in the same order on every client
        // or the counter drifts.
        int seed = SharedSeed * 31 + salt * 104729 + 15485863 * _extraGenerated;
        _extraGenerated++;
        return seed != 0 ? seed : 1;
    }

    /// <summary>End of a multiplayer run: normal single-player random order from now on.</summary>
    public static void ClearSeed()
    {
        // The seed value and counters are left as they are; SetSeed resets them on the next run.
        UseSharedSeed = false;
    }
    #endregion
}
