using UnityEngine;

namespace PortalMap
{
    /// <summary>
    /// 외부 API(Guilds)가 돌려주는 형식 그대로의 플레이어 ID를 비교 가능하게 정규화하는 단일 규칙.
    /// 예: Steam ID는 "Steam_" 프리픽스가 붙은 형태로 오는데, 이 Steam_ 프리픽스를 지우면
    /// PlayerProfile(dataPath) 쪽과 같은 숫자 식별자가 된다.
    /// </summary>
    public static class PlayerIdentity
    {
        public static string Normalize(object platformUserId)
        {
            return platformUserId?.ToString().Replace("Steam_", "") ?? "";
        }

        public static string GetMyNormalizedId()
        {
            return Normalize(UserInfo.GetLocalUser().UserId);
        }

        /// <summary>서버에서만 유효 - 해당 peer id의 현재 온라인 ZNet.PlayerInfo에서 플레이어 ID/이름을 찾는다.</summary>
        public static bool TryGetOnlinePlayerIdentity(long senderPeerId, out long playerId, out string name)
        {
            playerId = 0;
            name = "";
            if (ZNet.instance == null) return false;
            foreach (ZNet.PlayerInfo player in ZNet.instance.m_players)
            {
                if (player.m_characterID.UserID != senderPeerId) continue;
                ZDO charZdo = ZDOMan.instance.GetZDO(player.m_characterID);
                if (charZdo == null) return false;
                playerId = charZdo.GetLong(ZDOVars.s_playerID);
                name = player.m_name;
                return true;
            }
            return false;
        }

        /// <summary>서버에서만 유효 - 해당 peer id의 현재 온라인 ZNet.PlayerInfo에서 정규화된 계정 ID를 찾는다.</summary>
        public static bool TryGetOnlineNormalizedId(long senderPeerId, out string normalizedId)
        {
            normalizedId = "";
            if (ZNet.instance == null) return false;
            foreach (ZNet.PlayerInfo player in ZNet.instance.m_players)
            {
                if (player.m_characterID.UserID != senderPeerId) continue;
                normalizedId = Normalize(player.m_userInfo.m_id);
                return true;
            }
            return false;
        }
    }
}
