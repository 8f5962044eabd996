// Stand-in for the game's GUI, input and main object, not the game: message types, the selected
// language, chat, console and inventory windows the host opens and closes, buttons and the pointer
// the host sets for the current frame, and the Game object that starts the world.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Localization
{
    public static Localization instance = new Localization();
    private string m_language = "English";
    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    /// <summary>Host: the chat input has focus.</summary>
    public bool m_hasFocus;
    private void Awake() => instance = this;
    public bool HasFocus() => m_hasFocus;
}

public class Console : MonoBehaviour
{
    public static Console instance;
    /// <summary>Host: the console is open.</summary>
    public bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private bool m_visible;
    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Show() => m_visible = true;
    public void Hide() => m_visible = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }
}

public static class ZInput
{
    private static readonly HashSet<string> Down = new HashSet<string>();
    /// <summary>Host: the pointer's screen position.</summary>
    public static Vector3 pointerPosition;
    /// <summary>Host: the player uses a gamepad and nothing else.</summary>
    public static bool UsingGamepad;

    /// <summary>Host: a button pressed for the next frame step.</summary>
    public static void Press(string name) => Down.Add(name);
    public static bool GetButtonDown(string name) => Down.Contains(name);
    public static void ResetButtonStatus(string name) => Down.Remove(name);
    public static bool IsGamepadActive() => UsingGamepad;
    public static bool IsExclusiveGamepadActive() => UsingGamepad;
    internal static void EndFrame() => Down.Clear();
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    /// <summary>
    /// Host: builds the scene the plug-in talks to as a listen server, with one local player
    /// signed in under the given platform id. The world starts at the next frame step.
    /// </summary>
    public static Player Boot(string playerName, long playerId, string platformId)
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<Game>();
        main.AddComponent<InventoryGui>();
        main.AddComponent<Chat>();
        main.AddComponent<Console>();
        new GameObject("Minimap").AddComponent<Minimap>();
        UserInfo.LocalUser = new UserInfo { Name = playerName, UserId = new PlatformUserID(platformId) };
        return Player.m_localPlayer = SpawnPlayer(playerName, playerId, platformId, ZNet.GetUID(), Vector3.zero);
    }

    /// <summary>Host: a player of the given peer joins and is listed in ZNet's players.</summary>
    public static Player SpawnPlayer(string playerName, long playerId, string platformId, long peerUid, Vector3 position)
    {
        ZNetView.m_initZDO = ZDOMan.instance.CreateNewZDO(new ZDOID(peerUid, (uint)playerId), position, "Player".GetStableHashCode());
        var go = new GameObject("Player(Clone)");
        go.transform.position = position;
        go.AddComponent<Collider>();
        var zdo = go.AddComponent<ZNetView>().GetZDO();
        zdo.Set(ZDOVars.s_playerID, playerId);
        var player = go.AddComponent<Player>();
        player.m_playerID = playerId;
        player.m_playerName = playerName;
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo
        {
            m_name = playerName,
            m_characterID = zdo.m_uid,
            m_userInfo = new CrossNetworkUserInfo { m_id = new PlatformUserID(platformId), m_displayName = playerName },
        });
        return player;
    }
}
