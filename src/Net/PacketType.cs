using UnityEngine;

namespace BonkCoop.Net;

/// <summary>The wire format. The first byte is the type, and the rest of the packet is
/// whatever that type carries.</summary>
public enum PacketType : byte
{
    /// <summary>
    /// Numbers are on the wire; changing one breaks play between builds.
    /// </summary>
    PlayerState     = 1,

    /// <summary>
    /// Gaps are left between groups, so new types can be added without renumbering.
    /// </summary>
    Hello           = 9,

    // an enemy created by the host
    EnemySpawn      = 10,

    // enemy positions and state
    EnemyStates     = 11,

    // an enemy destroyed
    EnemyDeath      = 12,

    // a player hit an enemy
    EnemyDamage     = 13,

    // the next stage is starting
    NextStage       = 20,

    // asks the host to start the next stage
    RequestNextStage = 21,

    // an interactable was used
    InteractUsed    = 22,

    // asks for an interactable to be used
    InteractRequest = 23,

    // a downed player is back up
    Revive          = 25,

    GameOver        = 26,

    StageCountdown   = 27,

    PortalOpened     = 28,
}
