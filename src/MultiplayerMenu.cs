using System;
using BonkCoop.Steam;
using BonkCoop.UI;
using UnityEngine;
using UnityEngine.UI;

namespace BonkCoop
{
    /// <summary>
    /// Puts a "Multiplayer" button on the main menu.
    /// </summary>
    public static partial class MultiplayerMenu
    {
        private static IntPtr _injectedInto;
        private static float _nextCheck;
        private static MainMenu _menu;

        /// <summary>
        /// When true, coming back to the main menu won't reopen the lobby screen.
        /// </summary>
        public static bool SuppressAutoOpen;

        /// <summary>
        /// Called every frame from CoopManager.Update. The costly menu search runs at most twice a
        /// second.
        /// </summary>
        public static void Tick()
        {
            // Reopens the lobby screen on the main menu while a lobby is active.
            if (_menu != null && !SuppressAutoOpen && !MultiplayerScreen.IsOpen && SteamLobby.State != SteamLobby.LobbyState.None)
            {
                MultiplayerScreen.Open(_menu);
            }

            if (Time.unscaledTime < _nextCheck)
            {
                return;
            }
            _nextCheck = Time.unscaledTime + 0.5f;

            // The menu object is rebuilt each time the main menu loads. Comparing native pointers
            // spots a new instance, and the button is added to it once.
            MainMenu menu = UnityEngine.Object.FindObjectOfType<MainMenu>();
            if (menu == null)
            {
                return;
            }

            if (menu.Pointer == _injectedInto)
            {
                return;
            }

            // The button is added only after the Play and Unlocks buttons exist. Until then, the
            // check is tried again on the next pass.
            if (menu.btnPlay == null || menu.btnUnlocks == null)
            {
                return;
            }

            _injectedInto = menu.Pointer;
            _menu = menu;
            // A new menu clears the suppression, so the lobby screen can open again automatically.
            SuppressAutoOpen = false;

            try
            {
                UiKit.Capture(menu);
                AddButton(menu);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Couldn't add Multiplayer button: {e}");
            }
        }

        /// <summary>
        /// Copies the Unlocks button into the same column, so the new button looks like the game's
        /// own. The copy loses the game's scripts, and its click opens the Multiplayer screen.
        /// </summary>
        private static void AddButton(MainMenu menu)
        {
            Transform source = menu.btnUnlocks.transform;
            GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, source.parent, false);
            copy.name = "btnMultiplayer";
            UiKit.StripGameScripts(copy);
            UiKit.SetText(copy, "Multiplayer");

            // One step below Unlocks, at the same spacing as Play to Unlocks.
            copy.transform.SetSiblingIndex(source.GetSiblingIndex() + 1);
            RectTransform rect = copy.GetComponent<RectTransform>();
            rect.anchoredPosition += source.GetComponent<RectTransform>().anchoredPosition - menu.btnPlay.GetComponent<RectTransform>().anchoredPosition;

            // A new event drops the Unlocks click the copy carried over.
            Button button = copy.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener((Action)(() => MultiplayerScreen.Open(menu)));
            Plugin.Log.LogInfo("Multiplayer button added");
        }
    }
}
