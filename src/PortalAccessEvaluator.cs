/*
 * Decides whether the local player may use or manage a portal, based on the access mode stored on
 * its ZDO. Public portals are always allowed and Private portals match the owner's character ID.
 * Guild portals need both the owner and the player in one guild member set. That set comes first
 * from the CaptainSkillTree bridge, then from the Guilds plugin, or is null when neither is
 * available. Callers that check many portals can take one snapshot and pass it to the two-argument
 * HasAccess.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace PortalMap;

public static class PortalAccessEvaluator
{
    private const string GuildsPluginGuid = "org.bepinex.plugins.guilds";
    private static bool? _guildsPluginPresent;

    /// <summary>
    /// Takes a fresh roster snapshot on every call.
    /// </summary>
    public static bool HasAccess(ZDO zdo)
        => HasAccess(zdo, SnapshotMyGuildMemberIds());

    public static bool HasAccess(ZDO zdo, HashSet<string> myGuildMemberIds)
    {
        if (Player.m_localPlayer == null) return false;

        return PortalZdoFields.GetMode(zdo) switch
        {
            PortalMode.Public => true,
            PortalMode.Private => PortalZdoFields.GetOwnerCharId(zdo) == Player.m_localPlayer.GetPlayerID(),
            PortalMode.Guild => HasGuildAccess(zdo, Player.m_localPlayer.GetPlayerID(), myGuildMemberIds),
            _ => false
        };
    }
    
    public static bool IsGuildAccessible()
        => CaptainSkillTreeGuildBridge.IsAccessible() || IsGuildsPluginAccessible();

    private static bool IsGuildsPluginAccessible()
    {
        // Plugin presence is checked once and then cached; whether the API is loaded is still
        // asked on every call.
        bool present = _guildsPluginPresent ?? (_guildsPluginPresent = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(GuildsPluginGuid)).Value;
        return present && IsGuildsApiLoadedSafe();
    }

    /// <summary>
    /// Not inlined, so the JIT only resolves Guilds types when this method actually runs, which
    /// happens only after the plugin's presence is confirmed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsGuildsApiLoadedSafe()
        => Guilds.API.IsLoaded();

    /// <summary>
    /// A CaptainSkillTree guild takes priority. The Guilds plugin is consulted only when the local
    /// player has no CaptainSkillTree guild or that bridge is unavailable.
    /// </summary>
    public static HashSet<string> SnapshotMyGuildMemberIds()
        => CaptainSkillTreeGuildBridge.SnapshotMyGuildMemberIds()
           ?? (IsGuildsPluginAccessible() ? SnapshotMyGuildMemberIdsInternal() : null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static HashSet<string> SnapshotMyGuildMemberIdsInternal()
    {
        var myGuild = Guilds.API.GetOwnGuild();
        if (myGuild == null) return null;
        return new HashSet<string>(
            myGuild.Members.Keys.Select(m => PlayerIdentity.Normalize(m.id))
        );
    }
    
    private static bool HasGuildAccess(ZDO zdo, long playerId, HashSet<string> myGuildMemberIds)
        => HasGuildAccessFor(zdo, playerId, PlayerIdentity.GetMyNormalizedId(), myGuildMemberIds);

    private static bool HasGuildAccessFor(ZDO zdo, long playerId, string normalizedId, HashSet<string> myGuildMemberIds)
    {
        // With no guild information, a Guild portal behaves like a Private one: only the owning
        // character may use it.
        if (myGuildMemberIds == null)
        {
            return PortalZdoFields.GetOwnerCharId(zdo) == playerId;
        }

        string ownerId = PortalZdoFields.GetOwnerIdNormalized(zdo);
        // When the caller owns the portal by character ID, their own normalized ID replaces the
        // stored owner ID. An owner who is in the guild therefore matches even if the stored ID is
        // empty or in another form.
        if (PortalZdoFields.GetOwnerCharId(zdo) == playerId) ownerId = normalizedId;
        if (!myGuildMemberIds.Contains(ownerId)) return false;
        return myGuildMemberIds.Contains(normalizedId);
    }

    /// <summary>
    /// The member set is always the local player's own guild, so passing another player's IDs only
    /// changes the owner comparison.
    /// </summary>
    public static bool CanManage(ZDO zdo, long playerId, string normalizedId)
    {
        return PortalZdoFields.GetMode(zdo) switch
        {
            PortalMode.Public => true,
            PortalMode.Private => PortalZdoFields.GetOwnerCharId(zdo) == playerId,
            PortalMode.Guild => HasGuildAccessFor(zdo, playerId, normalizedId, SnapshotMyGuildMemberIds()),
            _ => false
        };
    }
}
