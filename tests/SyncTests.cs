/*
 * Tests how the server pushes portal ZDOs to peers, and the proximity glow. Connect registers a
 * peer and returns its force-send set, which the tests inspect to see which portals were queued on
 * connect, on placement and on the five-second cycle. Clients, and non-vanilla prefabs under the
 * limit, queue nothing. A portal glows only when it is in range and the player may teleport
 * through it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PortalMap.Tests;

public class SyncTests : GameTest
{
    public SyncTests(World world) : base(world) { }

    private static HashSet<ZDOID> Connect(long uid)
    {
        ZDOMan.instance.AddPeer(new ZNetPeer { m_uid = uid });
        // The new peer is last in the list, and its force-send set is the queue under test.
        return ZDOMan.instance.m_peers.Last().m_forceSend;
    }

    [Fact]
    public void The_server_queues_every_portal_on_connect_on_registration_and_every_five_seconds()
    {
        var before = Place("portal_wood", new Vector3(40f, 0f, 0f));
        var queue = Connect(7001L);
        Assert.Contains(Zdo(before).m_uid, queue);

        queue.Clear();
        var after = Place("portal_stone", new Vector3(80f, 0f, 0f));
        // A newly registered portal is queued on its own.
        Assert.Equal(new[] { Zdo(after).m_uid }, queue);

        queue.Clear();
        Frames.Run(5.1f);
        Assert.Contains(Zdo(before).m_uid, queue);
        Assert.Contains(Zdo(after).m_uid, queue);
    }

    [Fact]
    public void A_client_queues_nothing_and_non_vanilla_portals_stay_out_under_the_limit()
    {
        // The custom prefab counts as a portal, so only the vanilla limit keeps it out of the
        // queue.
        ZDOMan.PortalPrefabs.Add("portal_custom".GetStableHashCode());
        PortalMapGeneralConfig.LimitToVanillaPortals.Value = true;
        var custom = Place("portal_custom", new Vector3(40f, 0f, 0f));
        var queue = Connect(7002L);
        Frames.Run(5.1f);
        Assert.DoesNotContain(Zdo(custom).m_uid, queue);
        PortalMapGeneralConfig.LimitToVanillaPortals.Value = false;
        // A non-portal object is not queued, even with the limit off.
        var barrel = new GameObject("barrel(Clone)").AddComponent<ZNetView>();
        Assert.DoesNotContain(barrel.GetZDO().m_uid, queue);
        ZNetScene.instance.Destroy(barrel.gameObject);

        // Acts as a client here; the finally block restores server mode so later tests still run
        // as the server.
        ZNet.instance.m_isServer = false;
        try
        {
            queue.Clear();
            Place("portal_wood", new Vector3(80f, 0f, 0f));
            Frames.Run(5.1f);
            Assert.Empty(queue);
            Assert.Empty(Connect(7003L));
        }
        finally
        {
            ZNet.instance.m_isServer = true;
        }
    }

    [Fact]
    public void A_portal_glows_for_a_player_in_range_who_may_teleport_through_it()
    {
        var wood = Place("portal_wood", Vector3.zero);
        Step();
        Assert.True(Tw(wood).m_target_found.activeSelf);

        Me.GetInventory().AddItem(Item("CopperOre", "$item_copperore", teleportable: false), 5);
        // While carrying ore, a stone portal in range still glows.
        var stone = Place("portal_stone", new Vector3(1f, 0f, 0f));
        Step();
        Assert.True(Tw(stone).m_target_found.activeSelf);
    }

    [Fact]
    public void No_glow_for_ore_by_wood_out_of_range_or_with_the_setting_off()
    {
        var wood = Place("portal_wood", Vector3.zero);
        var far = Place("portal_wood", new Vector3(40f, 0f, 0f));
        Me.GetInventory().AddItem(Item("CopperOre", "$item_copperore", teleportable: false), 5);
        Step();
        // Carrying ore, the wood portal at the player's feet stays dark.
        Assert.False(Tw(wood).m_target_found.activeSelf);

        Me.GetInventory().RemoveItem("$item_copperore", 5);
        PortalProximityVfx.Enabled.Value = false;
        Step();
        Assert.False(Tw(wood).m_target_found.activeSelf);
        PortalProximityVfx.Enabled.Value = true;
        Step();
        Assert.True(Tw(wood).m_target_found.activeSelf);
        // The portal 40 units away is out of range and stays dark.
        Assert.False(Tw(far).m_target_found.activeSelf);
    }
}
