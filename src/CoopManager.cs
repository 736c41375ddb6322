/*
 * Runs the co-op session once per frame. It picks and owns the transport: Steam when the lobby
 * holds more than one member, a loopback echo in solo test mode, or none otherwise. It sends the
 * local player's state at most every 0.05 seconds and drains incoming packets, offering each to
 * the sync modules before treating it as player state. It keeps one RemotePlayer per sending peer
 * id. Update runs the UI ticks, keys, transport choice, sending, receiving, pruning and sync ticks
 * in that order, while LateUpdate and OnGUI handle late ticks, name tags and the status box.
 */
using System.IO;
using System;
using System.Collections.Generic;
using Assets.Scripts.Actors.Player;
using Assets.Scripts.Inventory__Items__Pickups;
using BepInEx.Logging;
using BonkCoop.Net;
using BonkCoop.Patches;
using BonkCoop.Run;
using BonkCoop.Steam;
using BonkCoop.Sync;
using BonkCoop.UI;
using UnityEngine;

namespace BonkCoop
{
    /// <summary>
    /// Added to the plugin's object by Plugin.Load, so Unity calls Update, LateUpdate and OnGUI on
    /// it.
    /// </summary>
    public class CoopManager : MonoBehaviour
    {
        /// <summary>
        /// Seconds between state packets. Timing uses unscaled time, so this is up to 20 per second
        /// whatever the frame rate or time scale.
        /// </summary>
        private const float SendInterval = 0.05f;
        /// <summary>
        /// Set on each Update rather than at construction. Until the first Update, ToggleSoloTest
        /// does nothing and Remotes is empty.
        /// </summary>
        private static CoopManager _instance;
        /// <summary>
        /// Null when there is neither an active lobby nor solo mode. EnsureTransport creates it and
        /// ShutdownTransport disposes of it.
        /// </summary>
        private ITransport _transport;
        /// <summary>
        /// Keyed by the sender id that TryReceive reports.
        /// </summary>
        private readonly Dictionary<ulong, RemotePlayer> _remotes = new Dictionary<ulong, RemotePlayer>();
        private float _nextSend;
        /// <summary>
        /// Pre-incremented on each send, so the first packet carries 1. The receiver passes it to
        /// RemotePlayer.AddState.
        /// </summary>
        private uint _seq;
        private int _sent;
        /// <summary>
        /// Counts every dequeued message, empty ones included. It is only shown in the overlay.
        /// </summary>
        private int _received;
        /// <summary>
        /// Stops the same exception from being logged every frame. The overlay also shows it.
        /// </summary>
        private string _lastError;
        /// <summary>
        /// Null means nothing is saved. Otherwise it holds the runInBackground value from before
        /// co-op started.
        /// </summary>
        private bool? _bgBefore;
        /// <summary>
        /// Built on the first OnGUI call because GUI.skin is only usable inside OnGUI.
        /// </summary>
        private GUIStyle _tagStyle;

        /// <summary>
        /// Pointer constructor that the IL2CPP runtime uses when it wraps the native object.
        /// </summary>
        public CoopManager(IntPtr ptr) : base(ptr) { }

        /// <summary>
        /// Turns the one-player test session on or off.
        /// </summary>
        public static void ToggleSoloTest()
        {
            _instance?.SetSoloTest(!Plugin.SoloTestMode.Value);
        }

        /// <summary>
        /// The other players we can see right now.
        /// </summary>
        public static IEnumerable<RemotePlayer> Remotes =>
            _instance != null ? _instance._remotes.Values : Array.Empty<RemotePlayer>();

        private void Update()
        {
            _instance = this;

            // Any exception skips the rest of this frame's work. It is logged only when its
            // message differs from the last one.
            try
            {
                MultiplayerMenu.Tick();
                SteamLobby.Tick();
                SeedWatch.Tick();
                MultiplayerScreen.Tick();
                UiKit.TickHover();
                HandleKeys();
                // Runs before anything reads _transport, so a lobby change or an F8 toggle takes
                // effect in the same frame.
                EnsureTransport();

                // With no transport, enemy and minimap state is cleared, but the downed state
                // still ticks for the local player.
                if (_transport == null)
                {
                    CoopNet.Transport = null;
                    EnemySync.Reset();
                    MinimapMarkers.Clear();
                    DownedSync.Tick(GetLocalPlayer());
                    return;
                }

                // Lets the transport do its own work for the frame before this frame's send and
                // receive.
                _transport.Tick();

                MyPlayer local = GetLocalPlayer();

                // Example: a send at 10.00 sets the next one to 10.05, so a frame at 10.03 sends
                // nothing and a frame at 10.06 sends.
                if (local != null && Time.unscaledTime >= _nextSend)
                {
                    // The next time is counted from now, not from the old due time, so after a
                    // long frame only one packet goes out, not a burst.
                    _nextSend = Time.unscaledTime + SendInterval;
                    SendLocalState(local);
                }

                // The queue is drained even outside a run so packets don't build up. inRun only
                // makes PlayerState packets be ignored.
                ReceiveAll(local != null);

                if (local == null)
                {
                    // Outside a run every ghost is destroyed. They are recreated when state
                    // packets arrive again in a run.
                    ClearRemotes();
                }
                else
                {
                    // Pruning first means removed players are not updated.
                    PruneRemotes();

                    foreach (RemotePlayer remote in _remotes.Values)
                    {
                        remote.Update();
                    }
                }

                MinimapMarkers.Tick(local);

                DownedSync.Tick(local);
                StageSync.Tick(local);
                PartyHud.Tick(local);
                EnemySync.Tick(_transport, local);
            }
            catch (Exception e)
            {
                if (_lastError != e.Message)
                {
                    _lastError = e.Message;
                    Plugin.Log.LogError($"CoopManager error: {e}");
                }
            }
        }

        private void HandleKeys()
        {
            if (Input.GetKeyDown(KeyCode.F8))
            {
                SetSoloTest(!Plugin.SoloTestMode.Value);
            }
            if (Input.GetKeyDown(KeyCode.F7))
            {
                Plugin.ShowOverlay.Value = !Plugin.ShowOverlay.Value;
            }
        }

        /// <summary>
        /// Only drops the transport. The next EnsureTransport picks the matching one from the new
        /// setting.
        /// </summary>
        private void SetSoloTest(bool on)
        {
            Plugin.SoloTestMode.Value = on;
            Plugin.Log.LogInfo($"Solo test mode: {(on ? "ON" : "OFF")}");
            ShutdownTransport();
        }

        private void EnsureTransport()
        {
            // A lobby containing only yourself counts as inactive.
            bool lobbyActive = SteamLobby.InLobby && SteamLobby.Members.Count > 1;
            // An active lobby wins over solo mode.
            bool wantSolo = !lobbyActive && Plugin.SoloTestMode.Value;

            bool wrongTransport =
                (_transport is SteamTransport && !lobbyActive) ||
                (_transport is LoopbackTransport && !wantSolo);

            // Handles a lobby dropping to one member or solo mode turning off while that transport
            // is still running.
            if (wrongTransport)
            {
                ShutdownTransport();
            }

            if (_transport == null)
            {
                if (lobbyActive)
                {
                    _transport = new SteamTransport();
                    Plugin.Log.LogInfo("Started Steam transport");
                }
                else if (wantSolo)
                {
                    _transport = new LoopbackTransport();
                    Plugin.Log.LogInfo("Started solo test transport");
                }
            }

            // Set every frame, including to null, so other code sees the current transport.
            CoopNet.Transport = _transport;

            // Only a Steam lobby keeps the game running in the background. Solo mode does not.
            KeepRunningInBackground(lobbyActive);

            if (_transport is LoopbackTransport loop)
            {
                // Negative latency becomes 0, and loss is held to 0–90, so a setting of 150
                // becomes 90.
                loop.LatencyMs = Math.Max(0, Plugin.FakeLatencyMs.Value);
                loop.LossPercent = Math.Clamp(Plugin.FakePacketLossPercent.Value, 0, 90);
            }
        }

        /// <summary>
        /// Keeps the game running while its window is in the background during co-op,
        /// and puts the old setting back once co-op ends.
        /// </summary>
        private void KeepRunningInBackground(bool coop)
        {
            try
            {
                // Saves the old value only on the first co-op frame, so later frames don't save
                // the forced true.
                if (coop && _bgBefore == null)
                {
                    _bgBefore = Application.runInBackground;
                    Application.runInBackground = true;
                }
                else if (!coop && _bgBefore != null)
                {
                    Application.runInBackground = _bgBefore.Value;
                    _bgBefore = null;
                }
            }
            catch (Exception e)
            {
                LogOnce.Warn($"runInBackground: {e.Message}");
            }
        }

        private void ShutdownTransport()
        {
            // Remotes are cleared too, because their ids belong to the old transport.
            _transport?.Dispose();
            _transport = null;
            ClearRemotes();
        }

        private static MyPlayer GetLocalPlayer()
        {
            MyPlayer player = MyPlayer.Instance;

            // A player exists in the title screen too, but there's no playerRenderer
            // until a run starts, so this is what tells us we're in a run.
            if (player == null || player.playerRenderer == null)
            {
                return null;
            }

            return player;
        }

        private void SendLocalState(MyPlayer player)
        {
            // Sends the visible model's transform, not the player object's transform.
            Transform visual = player.playerRenderer.transform;

            int hp = 0;
            int maxHp = 0;

            // If health can't be read, hp and maxHp stay 0 and the exception is dropped, so the
            // packet still goes out.
            try
            {
                PlayerHealth health = player.inventory != null ? player.inventory.playerHealth : null;
                if (health != null)
                {
                    hp = health.hp;
                    maxHp = health.maxHp;
                }
            }
            catch
            {
            }

            // Health is clamped into a short, so 40000 is sent as 32767 and a negative value as 0.
            // Bit 0 of Flags marks downed.
            var packet = new PlayerStatePacket
            {
                Seq = ++_seq,
                Position = visual.position,
                Yaw = visual.eulerAngles.y,
                Hp = (short)Math.Clamp(hp, 0, short.MaxValue),
                MaxHp = (short)Math.Clamp(maxHp, 0, short.MaxValue),
                Flags = (byte)(DownedSync.Downed ? 1 : 0),
            };

            // Sent unreliable because each newer state replaces the last one.
            _transport.Send(packet.Write(), reliable: false);
            _sent++;
        }

        private void ReceiveAll(bool inRun)
        {
            // At most 400 messages per frame are read. Any left over wait for the next frame.
            int safety = 400;

            while (safety-- > 0 && _transport.TryReceive(out ulong from, out byte[] data))
            {
                _received++;

                if (data == null || data.Length == 0)
                {
                    continue;
                }

                try
                {
                    HandlePacket(from, data, inRun);
                }
                catch (Exception e)
                {
                    // Logs the message's first byte, which is its type, so errors are grouped by
                    // packet kind.
                    LogOnce.Error($"Message {(data.Length > 0 ? (int)data[0] : 0)}", e);
                }
            }
        }

        private void HandlePacket(ulong from, byte[] data, bool inRun)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                // Each handler gets the reader just past this type byte. The first one that
                // returns true consumes the packet.
                PacketType type = (PacketType)reader.ReadByte();

                if (EnemySync.Handle(type, reader, from))
                {
                    return;
                }

                if (StageSync.Handle(type, reader, from))
                {
                    return;
                }

                if (InteractSync.Handle(type, reader, from))
                {
                    return;
                }

                if (DownedSync.Handle(type, reader, from))
                {
                    return;
                }

                if (type != PacketType.PlayerState)
                {
                    return;
                }

                // Between runs, state is dropped so that no ghosts are created.
                if (!inRun)
                {
                    return;
                }

                PlayerStatePacket state = PlayerStatePacket.Read(reader);

                Vector3 position = state.Position;

                // One-player test mode: you can't see a ghost that's standing on top of you,
                // so the echoed ghost gets shifted to the side a little.
                if (_transport is LoopbackTransport)
                {
                    // Example: a state at (10, 0, 5) is drawn at (12.5, 0, 5).
                    position += SoloGhostOffset;
                }

                RemotePlayer remote = GetRemote(from);

                // Fills in character and skin later if the lobby had no entry for this peer when
                // the ghost was created. Loopback already uses your own choices.
                if (string.IsNullOrEmpty(remote.Character) && !(_transport is LoopbackTransport))
                {
                    remote.Character = CharacterOf(from);
                    remote.Skin = SkinOf(from);
                }
                remote.AddState(state.Seq, position, state.Yaw);
                remote.Hp = state.Hp;
                remote.MaxHp = state.MaxHp;
                remote.Downed = (state.Flags & 1) != 0;
            }
        }

        private void PruneRemotes()
        {
            List<ulong> gone = null;
            bool steam = _transport is SteamTransport;

            foreach (var kv in _remotes)
            {
                // Only a Steam session checks lobby membership.
                bool deliberatelyLeft =
                    steam && !SteamLobby.Members.Exists(m => m.Id == kv.Key);

                // Example: last heard at 7.0 and now 10.1 is 3.1 seconds, so the player is
                // removed.
                bool stale = Time.unscaledTime - kv.Value.LastHeard > 3f;

                // Ids are collected and removed after the loop because changing a Dictionary while
                // enumerating it throws. The list is created only when needed.
                if (deliberatelyLeft || stale)
                {
                    (gone ?? (gone = new List<ulong>())).Add(kv.Key);
                }
            }

            if (gone == null)
            {
                return;
            }

            foreach (ulong peer in gone)
            {
                Plugin.Log.LogInfo($"Player {_remotes[peer].DisplayName} left the run");
                _remotes[peer].Destroy();
                _remotes.Remove(peer);
            }
        }

        private RemotePlayer GetRemote(ulong peer)
        {
            if (!_remotes.TryGetValue(peer, out RemotePlayer remote))
            {
                // Called only from HandlePacket, so a ghost exists only after its first state
                // packet.
                string name = _transport is LoopbackTransport
                    ? "Ghost (you)"
                    : SteamLobby.NameOf(peer);

                remote = new RemotePlayer(peer, name);

                // In the test mode the "remote" player is me, so use my own choices.
                remote.Character = _transport is LoopbackTransport ? SteamLobby.MyCharacter : CharacterOf(peer);
                remote.Skin = _transport is LoopbackTransport ? SteamLobby.MySkin : SkinOf(peer);

                _remotes[peer] = remote;

                Plugin.Log.LogInfo($"New remote player: {name}");
            }

            return remote;
        }

        private static string SkinOf(ulong peer)
        {
            // Returns "" when the peer isn't in the lobby list, which leaves Skin empty.
            foreach (SteamLobby.Member member in SteamLobby.Members)
            {
                if (member.Id == peer)
                {
                    return member.SkinName;
                }
            }
            return "";
        }

        private static string CharacterOf(ulong peer)
        {
            // Returns "" when the peer isn't in the lobby list. The empty Character makes
            // HandlePacket look it up again on later packets.
            foreach (SteamLobby.Member member in SteamLobby.Members)
            {
                if (member.Id == peer)
                {
                    return member.Character;
                }
            }
            return "";
        }

        private void ClearRemotes()
        {
            foreach (RemotePlayer remote in _remotes.Values)
            {
                remote.Destroy();
            }
            _remotes.Clear();
        }

        private void OnGUI()
        {
            // Name tags are drawn even when the status box is hidden.
            DrawNameTags();

            if (!Plugin.ShowOverlay.Value)
            {
                return;
            }

            string mode = _transport?.Name ?? (SteamLobby.InLobby ? "Lobby (waiting for players)" : "Offline");
            string lag = _transport is LoopbackTransport
                ? $"  |  fake lag {Plugin.FakeLatencyMs.Value}ms, loss {Plugin.FakePacketLossPercent.Value}%"
                : "";

            string text =
                $"BonkCoop {Plugin.Version}  |  {mode}{lag}\n" +
                $"players: {_remotes.Count}  sent: {_sent}  recv: {_received}\n" +
                "F8 solo test on/off   F7 hide this";

            if (_lastError != null)
            {
                text += "\nERROR: " + _lastError;
            }

            // The box is taller when it has the extra error line.
            float height = _lastError != null ? 82f : 64f;
            // Anchors the box to the bottom-left with a 10-pixel margin.
            float top = Screen.height - height - 10f;

            GUI.Box(new Rect(10, top, 430, height), "");
            GUI.Label(new Rect(18, top + 4, 420, 80), text);
        }

        /// <summary>
        /// Draws each remote player's name above them, with a dark shadow behind it.
        /// The text colour is changed on the shared style and put back afterwards.
        /// </summary>
        private void DrawNameTags()
        {
            if (_remotes.Count == 0)
            {
                return;
            }

            Camera cam = Camera.main;
            if (cam == null)
            {
                return;
            }

            if (_tagStyle == null)
            {
                _tagStyle = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.MiddleCenter,
                    fontSize = 16,
                };
                _tagStyle.normal.textColor = Color.white;
            }

            foreach (RemotePlayer remote in _remotes.Values)
            {
                // Puts the tag 2.4 units above the ghost's current position.
                Vector3 bodyTop = remote.CurrentPosition + Vector3.up * 2.4f;
                Vector3 screen = cam.WorldToScreenPoint(bodyTop);

                // A point at or behind the camera has z ≤ 0 and would appear mirrored, so it is
                // skipped.
                if (screen.z <= 0f)
                {
                    continue;
                }

                string text = remote.Downed ? $"{remote.DisplayName} (DOWN)" : remote.DisplayName;

                // GUI y runs down while screen y runs up. Example: screen (640, 500) at height 720
                // gives a 200×24 box at (540, 208).
                var rect = new Rect(screen.x - 100f, Screen.height - screen.y - 12f, 200f, 24f);

                // The shadow is drawn first, one pixel down and right, so the main text sits on
                // top.
                var shadow = new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height);
                Color oldColor = _tagStyle.normal.textColor;

                _tagStyle.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
                GUI.Label(shadow, text, _tagStyle);

                _tagStyle.normal.textColor = remote.Downed ? new Color(1f, 0.4f, 0.35f) : oldColor;
                GUI.Label(rect, text, _tagStyle);

                _tagStyle.normal.textColor = oldColor;
            }
        }

        /// <summary>
        /// Each step has its own try, so one failing late tick doesn't stop the ghosts or the
        /// downed state from updating.
        /// </summary>
        private void LateUpdate()
        {
            try
            {
                MultiplayerScreen.LateTick();
            }
            catch (Exception e)
            {
                LogOnce.Error("Lobby screen", e);
            }
            EnemySync.LateTick();
            foreach (RemotePlayer remote in _remotes.Values)
            {
                try
                {
                    remote.LateUpdate();
                }
                catch (Exception e)
                {
                    LogOnce.Error("Remote late", e);
                }
            }

            try
            {
                DownedSync.LateTick(GetLocalPlayer());
            }
            catch (Exception e)
            {
                LogOnce.Error("Downed late", e);
            }
        }

        private void OnDestroy()
        {
            ShutdownTransport();
        }

        /// <summary>
        /// Sideways shift used in solo test mode so the echoed ghost stands beside you.
        /// </summary>
        private static readonly Vector3 SoloGhostOffset = new Vector3(2.5f, 0f, 0f);
    }
}
