/*
 * Tests guild-based portal access against two membership sources: a skill-tree plug-in with a
 * roster and a guilds plug-in with an own-guild list. Sources picks which plug-ins are registered
 * and wipes the static caches of the bridge and the access evaluator, so no earlier answer carries
 * over. Roster and OwnGuild then fill in the membership data. Every test starts with no source,
 * and Dispose clears the membership and the sources again before the base teardown.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using CaptainSkillTree;
using CaptainSkillTree.MMO_System;
using Guilds;
using UnityEngine;
using Xunit;

namespace PortalMap.Tests;

/// <summary>Registered under the CaptainSkillTree id, but its assembly has no guild manager.</summary>
[BepInPlugin("CaptainSkillTree.SkillTreeMod", "BareSkillTree", "0.1.0")]
public class BareSkillTree : BaseUnityPlugin { }

public class GuildTests : GameTest
{
    public GuildTests(World world) : base(world) => Sources();

    /// <summary>
    /// Registers the guild plug-ins that are present and forgets what the plug-in cached about
    /// them, as a fresh start would.
    /// </summary>
    private static void Sources(System.Type skillTree = null, bool guilds = false)
    {
        foreach (var guid in new[] { "CaptainSkillTree.SkillTreeMod", GuildsPlugin.GUID })
            if (Chainloader.PluginInfos.Remove(guid, out var info)) Object.Destroy(info.Instance.gameObject);
        if (skillTree != null) Chainloader.LoadPlugin(skillTree);
        if (guilds) Chainloader.LoadPlugin(typeof(GuildsPlugin));
        var bridge = typeof(PortalAccessEvaluator).Assembly.GetType("PortalMap.CaptainSkillTreeGuildBridge");
        // Every static field on both types that is neither const nor readonly is reset: bool
        // fields to false and all others to null.
        foreach (var field in bridge.GetFields(BindingFlags.NonPublic | BindingFlags.Static)
                     .Concat(typeof(PortalAccessEvaluator).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
                     .Where(f => !f.IsLiteral && !f.IsInitOnly))
            field.SetValue(null, field.FieldType == typeof(bool) ? false : null);
        Step();
    }

    private static void Roster(params string[] accountIds)
    {
        GuildManager.Roster.Clear();
        GuildManager.Roster.AddRange(accountIds.Select(id => new GuildMemberInfo { AccountId = id }));
    }

    private static void OwnGuild(params string[] ids)
    {
        API.OwnGuild = new Guild();
        foreach (var id in ids) API.OwnGuild.Members[new PlayerReference { id = id }] = new GuildMember();
    }

    [Fact]
    public void A_guild_mate_may_see_use_and_cycle_the_owners_guild_portal()
    {
        var entry = Place("portal_wood", Vector3.zero);
        Sources(typeof(SkillTreeMod));
        Roster("Steam_222\u001DOther", "76561\u001DTester");
        var hall = Place("portal_wood", new Vector3(100f, 0f, 0f), "Hall", PortalMode.Guild, W.Other);
        Assert.NotNull(PinOf(hall));
        Assert.True(Teleports(entry, hall));
        PressUse(hall);
        // Cycling from Guild moves on to Public, so the guild mate was allowed to manage the
        // owner's portal.
        Assert.Equal(PortalMode.Public, PortalZdoFields.GetMode(Zdo(hall)));

        Sources(guilds: true);
        // The guilds source now supplies membership, and the other owner's id and the local
        // player's id share one guild.
        OwnGuild("Steam_222", "Steam_76561");
        var keep = Place("portal_wood", new Vector3(200f, 0f, 0f), "Keep", PortalMode.Guild, W.Other);
        Assert.True(Teleports(entry, keep));

        // With the other owner out of the guild, access ends. The teleport is refused with the
        // no-access message, and just over two seconds later the pin is gone.
        OwnGuild("Steam_76561");
        Step();
        Assert.False(Teleports(entry, keep));
        Assert.Equal(NoAccess, Me.m_lastMessage);
        Frames.Run(2.1f);
        Assert.Null(PinOf(keep));
    }

    [Fact]
    public void With_a_guild_source_the_cycle_goes_through_Guild()
    {
        Sources(guilds: true);
        OwnGuild("Steam_76561");
        var portal = Place("portal_wood", new Vector3(40f, 0f, 0f));
        var modes = Enumerable.Range(0, 3).Select(_ =>
        {
            PressUse(portal);
            Frames.Run(0.6f);
            return PortalZdoFields.GetMode(Zdo(portal));
        });
        // Starting from Public, three presses spaced past the cooldown give Private, then Guild,
        // then Public.
        Assert.Equal(new[] { PortalMode.Private, PortalMode.Guild, PortalMode.Public }, modes);
    }

    [Fact]
    public void Guild_sources_fall_back_in_order_and_a_broken_one_counts_as_absent()
    {
        var entry = Place("portal_wood", Vector3.zero);
        var others = Place("portal_wood", new Vector3(100f, 0f, 0f), "Others", PortalMode.Guild, W.Other);
        var mine = Place("portal_wood", new Vector3(200f, 0f, 0f), "Mine", PortalMode.Guild);

        Sources(typeof(SkillTreeMod), guilds: true);
        // With both sources loaded and an empty roster, access to the other player's guild portal
        // comes from the guilds plug-in's membership.
        Roster();
        OwnGuild("Steam_222", "Steam_76561");
        Frames.Run(2.1f);
        Assert.True(Teleports(entry, others));

        // With no source, the other player's guild portal is closed, while the owner can still use
        // their own guild portal.
        Sources();
        Assert.False(Teleports(entry, others));
        Assert.True(Teleports(entry, mine));

        // A plug-in under the skill-tree id whose assembly lacks the guild manager is logged by
        // the bridge and treated as no source. Cycling a Private portal therefore skips Guild and
        // lands on Public.
        Sources(typeof(BareSkillTree));
        Assert.False(Teleports(entry, others));
        Assert.Contains("[CaptainSkillTreeGuildBridge]", W.Log.ToString());
        var cycled = Place("portal_wood", new Vector3(300f, 0f, 0f), mode: PortalMode.Private);
        PressUse(cycled);
        Assert.Equal(PortalMode.Public, PortalZdoFields.GetMode(Zdo(cycled)));
    }

    public override void Dispose()
    {
        Roster();
        API.OwnGuild = null;
        Sources();
        base.Dispose();
    }
}
