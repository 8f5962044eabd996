using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace PortalMap
{
    /// <summary>
    /// SkillTreeMod(MMO 시스템)의 GuildManager 캐시를 리플렉션으로 읽어 나의 길드원 집합을 제공하는 fallback.
    /// SkillTreeMod가 없으면 어떤 메서드도 예외 없이 null을 반환해 Guilds.API fallback으로 자연스럽게 넘어간다 (soft dependency).
    /// </summary>
    internal static class CaptainSkillTreeGuildBridge
    {
        private const string PluginGuid = "CaptainSkillTree.SkillTreeMod";
        private const char AccountIdSeparator = '\u001D';

        // null = 아직 확인 안 함, true/false = 한 번 확인한 결과를 캐시 (BepInEx에서 플러그인 로드 전환은 없으므로 재확인 불필요)
        private static bool? _pluginPresent;
        private static bool _reflectionAttempted;
        private static PropertyInfo _isInGuildProp;       // GuildManager.IsInGuild
        private static MethodInfo _getRosterMethod;       // GuildManager.GetRosterSnapshot()
        private static FieldInfo _accountIdField;         // GuildMemberInfo.AccountId

        public static bool IsAccessible()
        {
            bool present = _pluginPresent ?? (_pluginPresent = IsPluginPresent()).Value;
            return present && TryResolveReflection();
        }

        private static bool IsPluginPresent() => Chainloader.PluginInfos.ContainsKey(PluginGuid);

        private static bool TryResolveReflection()
        {
            if (_reflectionAttempted) return _isInGuildProp != null;
            _reflectionAttempted = true;
            try
            {
                PluginInfo info = Chainloader.PluginInfos[PluginGuid];
                Assembly asm = info.Instance.GetType().Assembly;
                Type guildManagerType = asm.GetType("CaptainSkillTree.MMO_System.GuildManager") ?? throw new InvalidOperationException("GuildManager 타입을 찾지 못함");
                Type guildMemberInfoType = asm.GetType("CaptainSkillTree.MMO_System.GuildMemberInfo") ?? throw new InvalidOperationException("GuildMemberInfo 타입을 찾지 못함");
                _isInGuildProp = guildManagerType.GetProperty("IsInGuild", BindingFlags.Public | BindingFlags.Static) ?? throw new InvalidOperationException("IsInGuild 프로퍼티를 찾지 못함");
                _getRosterMethod = guildManagerType.GetMethod("GetRosterSnapshot", BindingFlags.Public | BindingFlags.Static) ?? throw new InvalidOperationException("GetRosterSnapshot 메서드를 찾지 못함");
                _accountIdField = guildMemberInfoType.GetField("AccountId", BindingFlags.Public | BindingFlags.Instance) ?? throw new InvalidOperationException("AccountId 필드를 찾지 못함");
                return true;
            }
            catch (Exception e)
            {
                PortalMapPlugin.Log.LogWarning("[CaptainSkillTreeGuildBridge] 리플렉션 해석 실패, 길드 연동 비활성화: " + e.Message);
                _isInGuildProp = null;
                _getRosterMethod = null;
                _accountIdField = null;
                return false;
            }
        }

        public static HashSet<string> SnapshotMyGuildMemberIds()
        {
            if (!IsAccessible()) return null;
            try
            {
                bool isInGuild = (bool)_isInGuildProp.GetValue(null);
                if (!isInGuild) return null;
                var roster = (System.Collections.IEnumerable)_getRosterMethod.Invoke(null, null);
                var set = new HashSet<string>();
                foreach (object member in roster)
                {
                    string accountId = (string)_accountIdField.GetValue(member);
                    int sepIndex = accountId.IndexOf(AccountIdSeparator);
                    string nativeUserId = sepIndex >= 0 ? accountId.Substring(0, sepIndex) : accountId; // 구버전 데이터(비복합문자열) 호환
                    set.Add(PlayerIdentity.Normalize(nativeUserId));
                }
                return set;
            }
            catch (Exception e)
            {
                PortalMapPlugin.Log.LogWarning("[CaptainSkillTreeGuildBridge] 로스터 조회 실패: " + e.Message);
                return null;
            }
        }
    }
}
