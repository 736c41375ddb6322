/*
 * Checks a character confirmation and forwards it as the character's enum name plus a skin name,
 * which falls back to empty when it can't be read.
 */
using HarmonyLib;
using UnityEngine;
using BonkCoop.UI;

namespace BonkCoop.Patches;

/// <summary>Confirming a character. The pick, with its skin, goes to the multiplayer
/// screen, which shares it with the other player.</summary>
public static class CharacterPick
{
    public static void TryConfirm(MyButtonCharacter button)
    {
        try
        {
            var menu = Object.FindObjectOfType<CharacterMenu>();
            // A null argument falls back to the menu's current selection; if neither exists, the
            // next check logs and returns.
            if (button == null && menu != null) button = menu.selectedButton;
            if (button == null || button.characterData == null)
            {
                Plugin.Log.LogWarning("No character selected");
                return;
            }
            if (!button.canUseCharacter)
            {
                Plugin.Log.LogInfo($"Can't pick {button.characterData.eCharacter}: locked for this player");
                return;
            }

            // The skin stays empty when there is no skin list, the displayed skin isn't owned, or
            // the index is out of range.
            string skin = "";
            var display = Object.FindObjectOfType<CharacterDisplay>();
            var skins = menu != null ? menu.skinSelection : null;
            if (skins != null && skins.skins != null
                && (display == null || !display.usingNonOwnedSkin))
            {
                int i = skins.currentlySelected;
                if (i >= 0 && i < skins.skins.Count && skins.skins[i] != null)
                    skin = skins.skins[i].name;
            }

            // Any exception above is logged here instead of propagating to the caller.
            MultiplayerScreen.OnCharacterPicked(button.characterData.eCharacter.ToString(), skin);
        }
        catch (System.Exception e) { Plugin.Log.LogError($"Character pick failed: {e}"); }
    }
}
