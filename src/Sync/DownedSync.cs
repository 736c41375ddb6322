using System;
using System.Collections.Generic;
using Assets.Scripts.Actors.Player;
using BonkCoop.Net;
using BonkCoop.Steam;
using BonkCoop.UI;
using UnityEngine;

namespace BonkCoop.Sync;

/// <summary>
/// Downed system: nobody can die while at least one teammate is in the run.
/// When your own game-over would trigger, you "go down" instead: frozen,
/// lying on your side, and a teammate revives you by standing next to you for
/// a few seconds. If the whole party is down the game really ends.
/// </summary>
public static class DownedSync
{
    public static bool Downed { get; private set; }
    /// <summary>
    /// Set only by Die, and cleared when the player is gone. While true, the game-over is let
    /// through.
    /// </summary>
    public static bool AllowRealDeath;

    private const float ReviveRange = 3f;
    private const float ReviveTime = 3f;
    private const float ReviveHealth = 0.5f; // fraction of max hp
    private const float AloneGrace = 10f;

    private static int _stageAtDown = -1;
    private static float _protectedUntil;
    private static Vector3 _downPos;
    private static float _downYaw;

    public static bool Protected => Time.unscaledTime < _protectedUntil;
    private static float _aloneSince = -1f;
    private static readonly Dictionary<ulong, float> _reviveProgress = new();
    private static readonly Dictionary<ulong, float> _reviveSentAt = new();
    private static float _allDownSince = -1f;
    private static Quaternion _modelRot;
    private static Vector3 _modelPos;
    private static bool _lying;

    /// <summary>
    /// Counts every remote in the list, whatever its downed state.
    /// </summary>
    private static int TeammatesInRun()
    {
        var n = 0;
        foreach (var rp in CoopManager.Remotes)
        {
            n++;
        }

        return n;
    }

    /// <summary>
    /// Interception needs co-op, no forced death, and at least one remote present.
    /// </summary>
    public static bool ShouldIntercept => CoopNet.InCoop && !AllowRealDeath && TeammatesInRun() > 0;

    // ---------------------------------------------------------------- my side

    public static void GoDown(MyPlayer player)
    {
        if (Downed)
        {
            return;
        }

        Downed = true;
        // The stage is recorded so that a changed stage index in Tick revives you.
        _stageAtDown = SafeStage();
        _aloneSince = -1f;
        try
        {
            var tr = player.playerRenderer != null ? player.playerRenderer.transform : player.transform;
            _downPos = tr.position;
            _downYaw = tr.eulerAngles.y;
        }
        catch
        {
        }

        Hold(player);
        LieDown(player, true);
        Plugin.Log.LogInfo("Went down (teammates still alive)");
    }

    private static void Hold(MyPlayer player)
    {
        try
        {
            var rb = player.playerMovement != null ? player.playerMovement.rb : null;
            if (rb == null)
            {
                return;
            }

            rb.velocity = Vector3.zero;
            // Snaps back only past 2 cm (0.0004 = 0.02²), so tiny drift does not cause a rigidbody
            // teleport every tick.
            if ((rb.position - _downPos).sqrMagnitude > 0.0004f)
            {
                rb.position = _downPos;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Downed characters lie on their side. The model stands up again when
    /// you're back.
    /// </summary>
    private static void LieDown(MyPlayer player, bool down)
    {
        try
        {
            var pr = player != null ? player.playerRenderer : null;
            // Only the model (rendererObject), never the renderer's own transform.
            var model = pr != null && pr.rendererObject != null ? pr.rendererObject.transform : null;
            if (model == null)
            {
                return;
            }

            // The _lying guard keeps a second call from overwriting the saved upright pose with
            // the lying one.
            if (down && !_lying)
            {
                _modelRot = model.localRotation;
                _modelPos = model.localPosition;
                // Turn the renderer off too: otherwise its next update turns
                // the model upright again. Re-enabling lets it stand back up.
                pr.enabled = false;
                _lying = true;
            }
            else if (!down && _lying)
            {
                pr.enabled = true;
                model.localRotation = _modelRot;
                model.localPosition = _modelPos;
                _lying = false;
            }
        }
        catch (Exception e)
        {
            LogOnce.Warn("Downed pose: " + e.Message);
        }
    }

    /// <summary>
    /// Keeps the downed model lying down exactly where we froze the player;
    /// the pose has to be applied again every frame until it's gone.
    /// </summary>
    public static void LateTick(MyPlayer player)
    {
        if (!Downed || !_lying || player == null)
        {
            return;
        }

        try
        {
            var model = player.playerRenderer.rendererObject.transform;
            // Yaw first, then -90° pitch, lays the model on its back, facing the way it faced when
            // going down.
            model.rotation = Quaternion.Euler(0, _downYaw, 0) * Quaternion.Euler(-90, 0, 0);
            // Lifted 0.25 up so the lying model does not sink into the floor.
            model.position = _downPos + Vector3.up * 0.25f;
        }
        catch
        {
        }
    }

    public static void Revive(MyPlayer player, string by)
    {
        if (!Downed)
        {
            return;
        }

        // Cleared before healing so that a failed heal still leaves you up.
        Downed = false;
        LieDown(player, false);
        _protectedUntil = Time.unscaledTime + 2.5f; // no insta-regoing down mid-revive
        try
        {
            var hp = player != null && player.inventory != null ? player.inventory.playerHealth : null;
            if (hp != null)
            {
                // Half max hp, at least 1. With 75 max hp, 37.5 rounds to 38.
                var heal = Mathf.Max(1, Mathf.RoundToInt(hp.maxHp * ReviveHealth));
                try
                {
                    hp.Heal(heal, false);
                }
                catch
                {
                }

                // If Heal threw or was capped, hp is forced to at least the revive amount.
                if (hp.hp < heal)
                {
                    hp.hp = heal;
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Revive heal failed: {e.Message}");
        }

        PartyHud.Notice(by != null ? $"Revived by {by}!" : "You're back up!");
        Plugin.Log.LogInfo($"Revived ({by ?? "stage change"})");
    }

    /// <summary>Current stage index, or -1 outside a game.</summary>
    private static int SafeStage()
    {
        try
        {
            return Assets.Scripts.Managers.MapController.GetStageIndex();
        }
        catch
        {
            return -1;
        }
    }

    // --------------------------------------------------------------- per tick

    public static void Tick(MyPlayer player)
    {
        // Cleared every tick; each branch below sets it again if it has something to show.
        PartyHud.CenterText = null;
        if (player == null)
        {
            // No player means out of a run: all downed state is reset for the next one.
            Downed = false;
            _lying = false;
            AllowRealDeath = false;
            _reviveProgress.Clear();
            return;
        }

        // A player who is down when co-op ends still gets the checks below, so the alone
        // timeout lets the death through.
        if (!CoopNet.InCoop && !Downed)
        {
            return;
        }

        try
        {
            if (Downed)
            {
                PartyHud.CenterText = "You're down!\nA teammate can revive you by standing next to you.";
                Hold(player); // stay frozen where you went down
                // A stage change revives you.
                if (SafeStage() != _stageAtDown)
                {
                    // The code goes on after Revive; the alone check below then runs with Downed
                    // already false.
                    Revive(player, null);
                }

                // If your teammates leave while you're down, don't hang there forever.
                if (TeammatesInRun() == 0)
                {
                    if (_aloneSince < 0)
                    {
                        _aloneSince = Time.unscaledTime;
                    }
                    else if (Time.unscaledTime - _aloneSince > AloneGrace)
                    {
                        // After 10 s with no teammates left, the death is let through.
                        Die(player);
                    }
                }
                else
                {
                    _aloneSince = -1;
                }
            }
            else
            {
                PartyHud.CenterText = TickReviving(player);
            }

            // host watches for a total wipe
            if (CoopNet.IsHost)
            {
                CheckEveryoneDown(player);
            }
        }
        catch (Exception e)
        {
            LogOnce.Error("DownedSync", e);
        }
    }

    /// <summary>Revive channeling: stand next to a downed teammate for 3s.</summary>
    private static string TickReviving(MyPlayer player)
    {
        string notice = null;
        var me = player.playerRenderer != null
            ? player.playerRenderer.transform.position
            : player.transform.position;
        foreach (var rp in CoopManager.Remotes)
        {
            if (!rp.Downed)
            {
                _reviveProgress.Remove(rp.PeerId);
                continue;
            }

            // For 2 s after sending, progress on that peer is frozen. The host's revive reply may
            // lag, so this keeps a second packet from being sent.
            if (_reviveSentAt.TryGetValue(rp.PeerId, out var sentAt) && (Time.unscaledTime - sentAt) < 2f)
            {
                continue; // cooldown after a successful revive
            }

            var close = (rp.CurrentPosition - me).sqrMagnitude < ReviveRange * ReviveRange;
            _reviveProgress.TryGetValue(rp.PeerId, out var p);
            // Progress fills while in range and drains at the same rate when out of range, never
            // below 0.
            p = close ? p + Time.unscaledDeltaTime : Mathf.Max(0, p - Time.unscaledDeltaTime);
            _reviveProgress[rp.PeerId] = p;
            if (close)
            {
                // With several downed teammates in range, the last one in the list wins the text.
                notice = $"Reviving {rp.DisplayName}... {Mathf.RoundToInt(p / ReviveTime * 100)}%";
            }

            if (p >= ReviveTime)
            {
                _reviveProgress[rp.PeerId] = 0;
                _reviveSentAt[rp.PeerId] = Time.unscaledTime;
                // ask the host (who owns their real state) to revive them
                var pkt = new byte[9];
                pkt[0] = (byte)PacketType.Revive;
                BitConverter.GetBytes(rp.PeerId).CopyTo(pkt, 1);
                CoopNet.Send(pkt, true);
                PartyHud.Notice($"You revived {rp.DisplayName}!");
            }
        }

        return notice;
    }

    /// <summary>Host-only: when the entire party is down, the run really ends.</summary>
    private static void CheckEveryoneDown(MyPlayer player)
    {
        // Host alone can't count as a wipe: with no remotes it is never "everyone down".
        var allDown = Downed && TeammatesInRun() > 0;
        foreach (var rp in CoopManager.Remotes)
        {
            if (!rp.Downed)
            {
                allDown = false;
            }
        }

        if (!allDown)
        {
            _allDownSince = -1;
            return;
        }

        // Everyone must stay down for a full second before game over, so short overlaps with a
        // revive don't end the run.
        if (_allDownSince < 0)
        {
            _allDownSince = Time.unscaledTime;
            return;
        }

        if (Time.unscaledTime - _allDownSince < 1.0f)
        {
            return;
        }

        Plugin.Log.LogInfo("Everyone is down: game over");
        // Clients get GameOver before the host dies, so they die through Handle too.
        CoopNet.Send(new[] { (byte)PacketType.GameOver }, true);
        Die(player);
    }

    private static void Die(MyPlayer player)
    {
        // Set before PlayerDied so the death is not intercepted again.
        AllowRealDeath = true;
        Downed = false;
        LieDown(player, false);
        try
        {
            var hp = player.inventory != null ? player.inventory.playerHealth : null;
            hp?.PlayerDied();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Game over failed: {e.Message}");
        }
    }

    // ------------------------------------------------------------- packets

    public static bool Handle(PacketType type, System.IO.BinaryReader r, ulong from)
    {
        var player = MyPlayer.Instance;
        switch (type)
        {
            case PacketType.Revive:
            {
                var target = r.ReadUInt64();
                // Revive packets carry the target's id; other peers just consume them. A revive
                // from the host shows the sender's name.
                if (target == SteamLobby.MyId && player != null)
                {
                    Revive(player, SteamLobby.NameOf(from));
                }

                return true;
            }
            case PacketType.GameOver:
            {
                if (player != null)
                {
                    Plugin.Log.LogInfo("Host says everyone is down");
                    Die(player);
                }

                return true;
            }
        }

        return false;
    }
}
