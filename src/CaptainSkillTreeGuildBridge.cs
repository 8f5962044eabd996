/*
 * Resolves, by reflection and without a compile-time reference, the guild API of the plugin
 * registered under PluginGuid, and turns its roster into a set of normalized platform IDs.
 * IsAccessible checks plugin presence once and resolves the reflection handles once, then caches
 * both results for the rest of the process. SnapshotMyGuildMemberIds depends on those cached
 * handles: it reads the static IsInGuild property, invokes GetRosterSnapshot, and reads AccountId
 * from each roster entry. Any failure during resolution or lookup is logged and reported as null
 * or false, so callers can fall back to another guild source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace PortalMap;

/// <summary>
/// CaptainSkillTree(SkillTreeMod)의 GuildManager를 리플렉션으로 참조하는 얇은 브리지.
/// Assembly 참조/컴파일 의존성을 걸지 않아 그 플러그인이 없어도 PotalMap이 정상 로드됨.
/// 우리가 필요한 건 로컬 guildId(IsInGuild)와 멤버 식별자(GetRosterSnapshot)뿐이므로
/// 그 이상의 CST 내부 API는 일부러 노출받지 않음.
/// </summary>
internal static class CaptainSkillTreeGuildBridge
{
    /// <summary>
    /// Key into Chainloader.PluginInfos, used both for the presence check and to reach the plugin
    /// instance's assembly.
    /// </summary>
    private const string PluginGuid = "CaptainSkillTree.SkillTreeMod";

    /// <summary>
    /// Marks the end of the platform ID inside AccountId; text after the first occurrence is
    /// ignored.
    /// </summary>
    private const char AccountIdSeparator = '\x1D';

    /// <summary>
    /// Null until IsAccessible first runs; after that it holds the presence result for the rest of
    /// the process.
    /// </summary>
    private static bool? _pluginPresent;
    /// <summary>
    /// Set before resolution starts, so a failed attempt is never retried; later calls answer only
    /// from whether _isInGuildProp stayed non-null.
    /// </summary>
    private static bool _reflectionAttempted;
    private static PropertyInfo _isInGuildProp;
    private static MethodInfo _getRosterMethod;
    private static FieldInfo _accountIdField;

    public static bool IsAccessible()
    {
        bool present = _pluginPresent ?? (_pluginPresent = IsPluginPresent()).Value;
        return present && TryResolveReflection();
    }

    private static bool IsPluginPresent()
        => Chainloader.PluginInfos.ContainsKey(PluginGuid);

    private static bool TryResolveReflection()
    {
        if (_reflectionAttempted) return _isInGuildProp != null;
        _reflectionAttempted = true;

        try
        {
            var info = Chainloader.PluginInfos[PluginGuid];
            var assembly = info.Instance.GetType().Assembly;

            var guildManagerType = assembly.GetType("CaptainSkillTree.MMO_System.GuildManager")
                ?? throw new InvalidOperationException("GuildManager 타입을 찾지 못함");
            var memberInfoType = assembly.GetType("CaptainSkillTree.MMO_System.GuildMemberInfo")
                ?? throw new InvalidOperationException("GuildMemberInfo 타입을 찾지 못함");

            _isInGuildProp = guildManagerType.GetProperty("IsInGuild", BindingFlags.Public | BindingFlags.Static)
                ?? throw new InvalidOperationException("IsInGuild 프로퍼티를 찾지 못함");
            _getRosterMethod = guildManagerType.GetMethod("GetRosterSnapshot", BindingFlags.Public | BindingFlags.Static)
                ?? throw new InvalidOperationException("GetRosterSnapshot 메서드를 찾지 못함");
            _accountIdField = memberInfoType.GetField("AccountId", BindingFlags.Public | BindingFlags.Instance)
                ?? throw new InvalidOperationException("AccountId 필드를 찾지 못함");

            return true;
        }
        catch (Exception ex)
        {
            // Clearing all three handles makes the early return in TryResolveReflection report
            // false from now on, even if only one later lookup failed.
            PortalMapPlugin.Log.LogWarning($"[CaptainSkillTreeGuildBridge] 리플렉션 해석 실패, 길드 연동 비활성화: {ex.Message}");
            _isInGuildProp = null;
            _getRosterMethod = null;
            _accountIdField = null;
            return false;
        }
    }

    /// <summary>
    /// 내가 CST 길드 소속일 때만 로스터 멤버의 정규화된 ID 집합을 반환.
    /// 소속이 아니면 null — 호출부가 CST 경로를 건너뛰고 Guilds 경로로 넘어가게 하기 위함.
    /// AccountId는 플랫폼 ID + '\x1D' + 이름 형식이라 구분자 앞부분만 정규화해서 뽑아야 함.
    /// </summary>
    public static HashSet<string> SnapshotMyGuildMemberIds()
    {
        if (!IsAccessible()) return null;

        try
        {
            // The property and the method are both static, so the target passed here and to Invoke
            // below is null.
            bool inGuild = (bool)_isInGuildProp.GetValue(null);
            if (!inGuild) return null;

            var roster = (IEnumerable)_getRosterMethod.Invoke(null, null);
            var ids = new HashSet<string>();
            foreach (object member in roster)
            {
                var accountId = (string)_accountIdField.GetValue(member);
                // Example: an AccountId of "123\x1DAlice" gives "123", and one with no separator
                // is used whole before normalization.
                int sep = accountId.IndexOf(AccountIdSeparator);
                string platformUserId = sep >= 0 ? accountId.Substring(0, sep) : accountId;
                ids.Add(PlayerIdentity.Normalize(platformUserId));
            }
            return ids;
        }
        catch (Exception ex)
        {
            PortalMapPlugin.Log.LogWarning($"[CaptainSkillTreeGuildBridge] 로스터 조회 실패: {ex.Message}");
            return null;
        }
    }
}
