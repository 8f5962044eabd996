/*
 * Drives the portal-map session. Walking the local player into an eligible portal hides the
 * inventory, opens the large map and records the entry portal until Esc or leaving the trigger.
 * While the session is active, pin-editing map actions are blocked. Clicking near a portal pin
 * teleports the player in front of that portal, subject to the portal's access mode, the ore
 * setting for the entry and destination portal types, and the fuel cost when fuel is enabled.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PortalMap.Tests;

public class SessionTests : GameTest
{
    public SessionTests(World world) : base(world) { }

    [Fact]
    public void Walking_into_a_portal_opens_the_portal_map_until_Esc_or_walking_out()
    {
        var portal = Place("portal_wood", Vector3.zero);
        InventoryGui.instance.Show();
        Enter(portal);
        Assert.False(InventoryGui.IsVisible());
        Assert.Equal(Minimap.MapMode.Large, Minimap.instance.m_mode);
        Assert.True(PortalMapSession.Active);
        Assert.Equal(Zdo(portal).m_uid, PortalMapSession.EntryPortalId);
        // The session opens silently, without the vanilla not-connected message.
        Assert.Null(Me.m_lastMessage);

        Input.Press(KeyCode.Escape);
        Step();
        Input.Release(KeyCode.Escape);
        // Esc returns the map to Small and ends the session.
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
        Assert.False(PortalMapSession.Active);

        Enter(portal);
        // Leaving the portal's Trigger child ends the session and clears the entry id.
        portal.transform.Find("Trigger").gameObject.SendMessage("OnTriggerExit", Me.GetComponent<Collider>());
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
        Assert.Equal(ZDOID.None, PortalMapSession.EntryPortalId);
    }

    [Fact]
    public void Another_player_or_an_ineligible_portal_gets_the_vanilla_trigger()
    {
        var portal = Place("portal_wood", Vector3.zero);
        Enter(portal, W.Other);
        // Only the local player starts a session. Another player gets the vanilla not-connected
        // message, and the map stays small.
        Assert.Equal("$msg_portal_notconnected", W.Other.m_lastMessage);
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);

        PortalMapGeneralConfig.LimitToVanillaPortals.Value = true;
        // Under the vanilla limit, a custom portal falls back to the vanilla trigger.
        Enter(Place("portal_custom", new Vector3(40f, 0f, 0f)));
        Assert.Equal("$msg_portal_notconnected", Me.m_lastMessage);
        Assert.False(PortalMapSession.Active);
    }

    [Fact]
    public void Map_pin_actions_are_blocked_during_a_session_and_work_outside_it()
    {
        var portal = Place("portal_wood", Vector3.zero);
        var map = Minimap.instance;
        var saved = map.AddPin(new Vector3(500f, 0f, 500f), Minimap.PinType.Icon0, "Camp", true, false);
        // Fires every pin action at a point over the saved pin and returns the net change in the
        // pin count.
        int Act()
        {
            var before = map.m_pins.Count;
            ZInput.pointerPosition = new Vector3(500f, 500f, 0f);
            map.OnMapDblClick();
            map.OnMapMiddleClick();
            map.ShowPinNameInput(saved.m_pos);
            map.SelectIcon(Minimap.PinType.Icon3);
            map.RemovePinUnderPointer();
            return map.m_pins.Count - before;
        }

        Enter(portal);
        // During a session nothing changes: no pin is added or removed, no name input opens, and
        // the icon choice stays the same.
        Assert.Equal(0, Act());
        Assert.Contains(saved, map.m_pins);
        Assert.False(map.m_nameInputShown);
        Assert.Equal(Minimap.PinType.Icon0, map.m_selectedType);

        // Opening the large map directly, not through a portal, starts no session, so the actions
        // work: one more pin, the name input open and Icon3 selected.
        map.SetMapMode(Minimap.MapMode.Large);
        Assert.Equal(1, Act());
        Assert.True(map.m_nameInputShown);
        Assert.Equal(Minimap.PinType.Icon3, map.m_selectedType);
        // Removes the unnamed pins the actions created and resets the map state for later tests.
        foreach (var pin in map.m_pins.Where(p => p.m_name == "").ToList()) map.RemovePin(pin);
        map.m_nameInputShown = false;
        map.m_selectedType = Minimap.PinType.Icon0;
    }

    [Fact]
    public void Clicking_a_portal_pin_in_a_session_teleports_in_front_of_that_portal()
    {
        var entry = Place("portal_wood", Vector3.zero);
        Place("portal_wood", new Vector3(100f, 0f, 50f), "Target", yaw: 90f);

        // Outside a session, clicking a portal pin does nothing.
        ClickMap(new Vector3(100f, 0f, 50f));
        Assert.Equal(Vector3.zero, Me.transform.position);

        Enter(entry);
        // A click far from any portal pin neither moves the player nor ends the session.
        ClickMap(new Vector3(300f, 0f, 300f));
        Assert.Equal(Vector3.zero, Me.transform.position);
        Assert.True(PortalMapSession.Active);

        ClickMap(new Vector3(102f, 0f, 52f));
        // Target stands at (100, 0, 50) with yaw 90, facing +x, so the player lands one unit in
        // front and one unit up, at (101, 1, 50). The click at (102, 0, 52) only has to fall near
        // the pin, and the map closes back to Small afterwards.
        Assert.True(Vector3.Distance(new Vector3(101f, 1f, 50f), Me.transform.position) < 0.001f);
        Assert.Equal(Minimap.MapMode.Small, Minimap.instance.m_mode);
    }

    [Fact]
    public void A_portal_the_player_may_no_longer_use_refuses_the_teleport()
    {
        var entry = Place("portal_wood", Vector3.zero);
        var target = Place("portal_wood", new Vector3(100f, 0f, 0f));
        // The owner changes hands and turns private; the pin stays until the next sync.
        PortalZdoFields.SetOwner(Zdo(target), W.Other.GetPlayerID(), "Other", "222");
        PortalZdoFields.SetMode(Zdo(target), PortalMode.Private);

        Enter(entry);
        ClickMap(new Vector3(100f, 0f, 0f));
        // The pin is still shown, but the click checks access again and refuses.
        Assert.Equal(NoAccess, Me.m_lastMessage);
        Assert.Equal(Vector3.zero, Me.transform.position);
    }

    [Fact]
    public void A_player_carrying_ore_may_not_teleport_by_wood_portals()
    {
        // Five non-teleportable copper ore are enough to block wood portals.
        Me.GetInventory().AddItem(Item("CopperOre", "$item_copperore", teleportable: false), 5);
        Enter(Place("portal_wood", Vector3.zero));
        Place("portal_wood", new Vector3(100f, 0f, 0f));
        ClickMap(new Vector3(100f, 0f, 0f));
        Assert.Equal("$msg_noteleport", Me.m_lastMessage);
        Assert.Equal(Vector3.zero, Me.transform.position);
    }

    [Theory]
    [InlineData(StoneOreMode.Blocked, false, false, false, false)]
    [InlineData(StoneOreMode.StoneToStone, true, false, false, false)]
    [InlineData(StoneOreMode.StoneToAll, true, true, false, false)]
    [InlineData(StoneOreMode.All, true, true, true, true)]
    public void The_ore_setting_decides_by_entry_and_destination_portal(StoneOreMode mode,
        bool stoneToStone, bool stoneToWood, bool woodToStone, bool woodToWood)
    {
        PortalMapGeneralConfig.StoneOreTransport.Value = mode;
        Me.GetInventory().AddItem(Item("CopperOre", "$item_copperore", teleportable: false), 5);
        // Positions come from the prefab name length: portal_stone sits at x = 1200 and
        // portal_wood at x = 1100.
        var portals = new[] { "portal_stone", "portal_wood" }.ToDictionary(p => p, p => Place(p, new Vector3(p.Length * 100f, 0f, 0f)));
        // Shadows the base helper so that portals can be named by prefab.
        bool Teleports(string from, string to) => this.Teleports(portals[from], portals[to]);

        // Order is stone to stone, stone to wood, wood to stone, wood to wood, matching the
        // theory's columns.
        Assert.Equal(new[] { stoneToStone, stoneToWood, woodToStone, woodToWood },
            new[] { Teleports("portal_stone", "portal_stone"), Teleports("portal_stone", "portal_wood"),
                Teleports("portal_wood", "portal_stone"), Teleports("portal_wood", "portal_wood") });
    }

    [Fact]
    public void Fuel_is_taken_from_the_inventory_for_each_teleport()
    {
        PortalFuel.Enabled.Value = true;
        PortalFuel.Cost.Value = 2;
        Me.GetInventory().AddItem(Item("GreydwarfEye", "$item_greydwarfeye"), 3);
        Enter(Place("portal_wood", Vector3.zero));
        Place("portal_wood", new Vector3(100f, 0f, 0f));
        ClickMap(new Vector3(100f, 0f, 0f));
        Assert.NotEqual(Vector3.zero, Me.transform.position);
        // Three eyes minus a cost of two leaves one.
        Assert.Equal(1, Me.GetInventory().CountItems("$item_greydwarfeye"));
    }

    [Fact]
    public void Fuel_refusals_and_free_teleports()
    {
        Me.GetInventory().AddItem(Item("GreydwarfEye", "$item_greydwarfeye"), 1);
        var entry = Place("portal_wood", Vector3.zero);
        var target = Place("portal_wood", new Vector3(100f, 0f, 0f));
        string Try(bool enabled, int cost, string prefab)
        {
            (PortalFuel.Enabled.Value, PortalFuel.Cost.Value, PortalFuel.ItemPrefab.Value) = (enabled, cost, prefab);
            Me.m_lastMessage = null;
            // Returns "moved" on success, otherwise the message the refusal left.
            return Teleports(entry, target) ? "moved" : Me.m_lastMessage;
        }

        // One eye against a cost of two is refused, and the message states the required count.
        Assert.Equal("Not enough $item_greydwarfeye (2 required).", Try(true, 2, "GreydwarfEye"));
        Assert.Equal("Fuel item prefab not found: NoSuchItem", Try(true, 2, "NoSuchItem"));
        // With fuel turned off, or with a cost of zero, the teleport goes through and nothing is
        // taken: the single eye is still there afterwards.
        Assert.Equal("moved", Try(false, 2, "GreydwarfEye"));
        Assert.Equal("moved", Try(true, 0, "GreydwarfEye"));
        Assert.Equal(1, Me.GetInventory().CountItems("$item_greydwarfeye"));
    }
}
