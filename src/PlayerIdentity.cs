/*
 * Turns platform user IDs into one comparable form by dropping the "Steam_" text. On the server,
 * it also maps a sending peer to that player's character ID and name, or to the player's
 * normalized platform ID. Both lookups scan ZNet.instance.m_players for the entry whose character
 * ID belongs to the peer.
 */
using System;

namespace PortalMap;

public static class PlayerIdentity
{
    /// <summary>
    /// 플랫폼 ID에서 "Steam_" 접두사를 제거해 정규화합니다.
    /// </summary>
    public static string Normalize(object platformUserId)
    {
        // Replace removes every occurrence, not only a leading one. Example: "Steam_7656" becomes
        // "7656", and a null ID becomes "".
        return platformUserId?.ToString().Replace("Steam_", "") ?? "";
    }
    
    public static string GetMyNormalizedId() => Normalize(UserInfo.GetLocalUser().UserId);
    
    /// <summary>
    /// 서버에서 발신자(senderPeerId)의 실제 캐릭터 ID(playerId)와 닉네임(name)을 확인합니다.
    /// </summary>
    public static bool TryGetOnlinePlayerIdentity(long senderPeerId, out long playerId, out string name)
    {
        playerId = 0;
        name = "";
        if (ZNet.instance == null) return false;

        foreach (var playerInfo in ZNet.instance.m_players)
        {
            if (playerInfo.m_characterID.UserID != senderPeerId) continue;
            
            ZDO playerZDO = ZDOMan.instance.GetZDO(playerInfo.m_characterID);
            // Stops at the first matching peer: if that peer's character ZDO isn't loaded, the
            // search fails instead of checking other entries.
            if (playerZDO == null) return false;

            playerId = playerZDO.GetLong(ZDOVars.s_playerID);
            name = playerInfo.m_name;
            return true;
        }
        return false;
    }

    /// <summary>
    /// 서버에서 발신자(senderPeerId)의 정규화된 플랫폼 ID를 찾습니다.
    /// </summary>
    public static bool TryGetOnlineNormalizedId(long senderPeerId, out string normalizedId)
    {
        normalizedId = "";
        if (ZNet.instance == null) return false;

        foreach (var playerInfo in ZNet.instance.m_players)
        {
            if (playerInfo.m_characterID.UserID != senderPeerId) continue;
            
            // Uses the connection's user info rather than the character ZDO, so this works even
            // when the character ZDO is unavailable.
            normalizedId = Normalize(playerInfo.m_userInfo.m_id);
            return true;
        }
        return false;
    }
}
