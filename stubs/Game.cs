// Stand-in for the game's own classes that the plug-in reads, since the game can't be had here. Their
// state lives in public fields that a host sets; the methods that the plug-in calls read them back.
using System.Collections.Generic;
using UnityEngine;

public sealed class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    public long m_playerID;
    public bool m_dead;
    public bool m_teleporting;
    public bool m_intro;
    public bool m_cutscene;
    public bool m_riding;
    public bool m_swimming;
    public bool m_debugFlying;
    public bool m_attached;
    public bool m_onGround = true;
    public bool m_running;
    public Ship m_controlledShip;
    public Ship m_standingOnShip;
    // Move input: length 1 at full stick or keys, zero with none.
    public Vector3 m_moveDir;

    public long GetPlayerID()
    {
        return m_playerID;
    }

    public bool IsDead()
    {
        return m_dead;
    }

    public bool IsTeleporting()
    {
        return m_teleporting;
    }

    public bool InIntro()
    {
        return m_intro;
    }

    public bool InCutscene()
    {
        return m_cutscene;
    }

    public bool IsRiding()
    {
        return m_riding;
    }

    public bool IsSwimming()
    {
        return m_swimming;
    }

    public bool IsDebugFlying()
    {
        return m_debugFlying;
    }

    public bool IsAttached()
    {
        return m_attached;
    }

    public bool IsOnGround()
    {
        return m_onGround;
    }

    public bool IsRunning()
    {
        return m_running;
    }

    public Ship GetControlledShip()
    {
        return m_controlledShip;
    }

    public Ship GetStandingOnShip()
    {
        return m_standingOnShip;
    }

    public Vector3 GetMoveDir()
    {
        return m_moveDir;
    }
}

public sealed class PlayerProfile
{
    public long m_playerID;

    public long GetPlayerID()
    {
        return m_playerID;
    }
}

public sealed class Game
{
    public static Game instance;

    public PlayerProfile m_playerProfile;
    public bool m_shuttingDown;
    public bool m_waitingForRespawn;

    public PlayerProfile GetPlayerProfile()
    {
        return m_playerProfile;
    }

    public bool IsShuttingDown()
    {
        return m_shuttingDown;
    }

    public bool WaitingForRespawn()
    {
        return m_waitingForRespawn;
    }
}

public sealed class Ship : MonoBehaviour
{
    public static Ship m_localShip;

    public readonly List<Player> m_players = new List<Player>();

    public static Ship GetLocalShip()
    {
        return m_localShip;
    }

    public bool IsPlayerInBoat(Player player)
    {
        return m_players.Contains(player);
    }
}

public sealed class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public TMPro.TMP_Text m_hoverName;
    public TMPro.TMP_Text m_gpName;
    public bool m_visible = true;

    public bool IsVisible()
    {
        return m_visible;
    }
}

public static class Menu
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}
