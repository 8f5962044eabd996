using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Guilds;

namespace PortalMap
{
    /// <summary>
    /// 포탈 접근 권한 판정의 단일 기준점(single source of truth).
    /// 포탈 모드(ZDO)와 외부 길드 시스템(SkillTreeMod, Guilds mod)의 API를 이 클래스로만 모은다.
    /// </summary>
    public static class PortalAccessEvaluator
    {
        private const string GuildsPluginGuid = "org.bepinex.plugins.guilds";
        // Cached so we don't query plugin presence on every teleport attempt - the answer can't change mid-session.
        private static bool? _guildsPluginPresent;

        /// <summary>내 길드원 집합을 새로 스냅샷해 로컬 플레이어의 접근 권한을 판정한다.</summary>
        public static bool HasAccess(ZDO zdo)
        {
            return HasAccess(zdo, SnapshotMyGuildMemberIds());
        }

        /// <summary>
        /// 내 길드원 집합을 한 번만 스냅샷하고 싶을 때 쓰는 오버로드 (여러 포탈을 연달아 판정할 때
        /// 판정마다 스냅샷을 다시 만들지 않도록).
        /// myGuildMemberIds == null이면 Guild 모드는 소유자만 허용한다.
        /// </summary>
        public static bool HasAccess(ZDO zdo, HashSet<string> myGuildMemberIds)
        {
            if (Player.m_localPlayer == null) return false;

            switch (PortalZdoFields.GetMode(zdo))
            {
                case PortalMode.Public:
                    return true;
                case PortalMode.Private:
                    return PortalZdoFields.GetOwnerCharId(zdo) == Player.m_localPlayer.GetPlayerID();
                case PortalMode.Guild:
                    return HasGuildAccess(zdo, Player.m_localPlayer.GetPlayerID(), myGuildMemberIds);
                default:
                    return false;
            }
        }

        /// <summary>
        /// SkillTreeMod의 길드(MMO_System) 또는 Guilds mod 중 하나라도 연동 가능한지.
        /// </summary>
        public static bool IsGuildAccessible() => CaptainSkillTreeGuildBridge.IsAccessible() || IsGuildsPluginAccessible();

        private static bool IsGuildsPluginAccessible()
        {
            bool present = _guildsPluginPresent ?? (_guildsPluginPresent = Chainloader.PluginInfos.ContainsKey(GuildsPluginGuid)).Value;
            return present && IsGuildsApiLoadedSafe();
        }

        /// <summary>
        /// 'Guilds' 어셈블리에 대한 직접 참조가 플러그인 존재 확인 전에 해석되지 않도록 별도 메서드로 분리.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static bool IsGuildsApiLoadedSafe() => API.IsLoaded();

        /// <summary>
        /// SkillTreeMod가 있으면 그쪽 스냅샷, 없으면 Guilds mod로 fallback, 둘 다 없거나 각각 실패하면 null.
        /// null = "길드 연동 불가".
        /// </summary>
        public static HashSet<string> SnapshotMyGuildMemberIds()
        {
            return CaptainSkillTreeGuildBridge.SnapshotMyGuildMemberIds()
                   ?? (IsGuildsPluginAccessible() ? SnapshotMyGuildMemberIdsInternal() : null);
        }

        /// <summary>
        /// 'Guilds' 어셈블리 타입이 플러그인 존재 확인 전에 해석되지 않도록,
        /// API.GetOwnGuild().Members 직접 사용을 이 메서드로 분리.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static HashSet<string> SnapshotMyGuildMemberIdsInternal()
        {
            Guild myGuild = API.GetOwnGuild();
            if (myGuild == null) return null;
            return new HashSet<string>(myGuild.Members.Keys.Select(m => PlayerIdentity.Normalize(m.id)));
        }

        private static bool HasGuildAccess(ZDO zdo, long playerId, HashSet<string> myGuildMemberIds) =>
            HasGuildAccessFor(zdo, playerId, PlayerIdentity.GetMyNormalizedId(), myGuildMemberIds);

        private static bool HasGuildAccessFor(ZDO zdo, long playerId, string normalizedId, HashSet<string> myGuildMemberIds)
        {
            if (myGuildMemberIds == null)
            {
                // 길드 시스템 연동 불가 - 소유자만 허용 (Private처럼 평가)
                return PortalZdoFields.GetOwnerCharId(zdo) == playerId;
            }

            string ownerId = PortalZdoFields.GetOwnerIdNormalized(zdo);
            // 구버전 포탈은 OwnerIdNormalized가 없을 수 있음 - 캐릭터 ID로 나를 식별
            if (PortalZdoFields.GetOwnerCharId(zdo) == playerId) ownerId = normalizedId;
            if (!myGuildMemberIds.Contains(ownerId)) return false;
            return myGuildMemberIds.Contains(normalizedId);
        }

        /// <summary>관리 권한 판정. Player.m_localPlayer에 의존하지 않도록
        /// 평가에 필요한 값을 명시적으로 전달받는다.</summary>
        public static bool CanManage(ZDO zdo, long playerId, string normalizedId)
        {
            switch (PortalZdoFields.GetMode(zdo))
            {
                case PortalMode.Public:
                    return true;
                case PortalMode.Private:
                    return PortalZdoFields.GetOwnerCharId(zdo) == playerId;
                case PortalMode.Guild:
                    return HasGuildAccessFor(zdo, playerId, normalizedId, SnapshotMyGuildMemberIds());
                default:
                    return false;
            }
        }
    }
}
