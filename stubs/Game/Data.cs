// Stand-in for the game's data: characters, skins, maps with stages, challenges (ScriptableObject
// assets found with Resources.FindObjectsOfTypeAll), the run's settings (RunConfig), DataManager
// and the save file's preferences (SaveManager). GameStandIn.Boot creates the assets.
using System.Collections.Generic;
using UnityEngine;
using Assets.Scripts._Data.MapsAndStages;

public enum ECharacter
{
    Fox,
    Bear,
    Rabbit,
    Owl,
    Wolf,
}

/// <summary>A playable character: its enum, portrait, colour, skins, and whether it is unlocked.</summary>
public class CharacterData : ScriptableObject
{
    public ECharacter eCharacter;
    public Texture2D icon;
    public Color color = Color.white;
    public bool unlocked = true;
    public List<SkinData> skins = new();
}

/// <summary>A character's skin: the colour its model wears, and whether this player owns it.</summary>
public class SkinData : ScriptableObject
{
    public ECharacter character;
    public Color color = Color.white;
    public bool owned = true;
}

namespace Assets.Scripts._Data.MapsAndStages
{
    public enum EMap
    {
        Forest,
        Desert,
    }

    /// <summary>A map: its stages in order, then its final stage.</summary>
    public class MapData : ScriptableObject
    {
        public EMap eMap;
        public StageData[] stages;
        public StageData finalStage;
    }

    /// <summary>One stage: the half-width of its square play area and how many props it gets.</summary>
    public class StageData : ScriptableObject
    {
        public float size = 30f;
        public int props = 6;
        public bool isFinal;
    }

    /// <summary>A run modifier picked on map selection.</summary>
    public class ChallengeData : ScriptableObject
    {
        public string description = "";
    }
}

namespace Assets.Scripts.Game.Other
{
    /// <summary>What map selection hands to MapController.StartNewMap.</summary>
    public class RunConfig
    {
        public MapData mapData;
        public StageData stageData;
        public int mapTierIndex;
        public int musicTrackIndex;
        public ChallengeData challenge;
    }
}

namespace Assets.Scripts.Managers
{
    /// <summary>The game's data tables (GetEnemyData is in the enemies' part).</summary>
    public partial class DataManager
    {
        public static DataManager Instance;
        public List<MapData> maps = new();
        public List<CharacterData> characters = new();
        public List<ChallengeData> challenges = new();

        public MapData GetMap(EMap map) => maps.Find(m => m != null && m.eMap == map);

        public CharacterData GetCharacter(ECharacter c) => characters.Find(d => d != null && d.eCharacter == c);
    }

    /// <summary>The save file: here only the preferences the menus and the run read.</summary>
    public class SaveManager
    {
        public static SaveManager Instance = new();
        public SaveConfig config = new();
    }

    public class SaveConfig
    {
        public Preferences preferences = new();
    }

    public class Preferences
    {
        public ECharacter selectedCharacter = ECharacter.Fox;
        public string selectedSkin = "";
    }
}
