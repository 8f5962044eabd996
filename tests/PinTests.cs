/*
 * Tests the map pins that mirror portals: which portals get one, their colours, and how they
 * follow renames and removal. Also covers the periodic sync that follows access changes and the
 * spreading of pins for close portals. It ends with the rules for portal names and tags set by
 * text or by RPC.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PortalMap.Tests;

public class PinTests : GameTest
{
    /// <summary>
    /// Expected colour for both the name text and the icon of the stone portal's pin.
    /// </summary>
    private static readonly Color Grey = new(0.55f, 0.55f, 0.55f);

    public PinTests(World world) : base(world) { }

    private static Minimap.PinData Pin(string name) => Minimap.instance.m_pins.SingleOrDefault(p => p.m_name == name);

    [Fact]
    public void Usable_portals_have_coloured_pins_that_follow_renames_and_destruction()
    {
        var gate = Place("portal_wood", new Vector3(40f, 0f, 0f), "Gate");
        Place("portal_wood", new Vector3(80f, 0f, 0f), mode: PortalMode.Private);
        var secret = Place("portal_wood", new Vector3(120f, 0f, 0f), "Secret", PortalMode.Private, W.Other);
        Place("portal_stone", new Vector3(160f, 0f, 0f), "Rock");

        // The unnamed portal's pin uses the default name "Portal". The other player's private
        // portal gets no pin.
        Assert.NotNull(Pin("Portal"));
        Assert.Null(PinOf(secret));
        Assert.Equal(32, Pin("Gate").m_icon.texture.width);

        Tw(gate).SetText("Arch");
        // The old pin goes at once, and the renamed pin only appears after the next step.
        Assert.Null(Pin("Gate"));
        Step();
        // Public pins get (1, 0.282, 1), the hue written #FF48FF in the hover text. Private pins
        // get (0.35, 0.65, 1), written #59A6FF.
        Assert.Equal(new Color(1f, 0.28235295f, 1f), Pin("Arch").m_NamePinData.PinNameText.color);
        Assert.Equal(new Color(0.35f, 0.65f, 1f), Pin("Portal").m_NamePinData.PinNameText.color);
        Assert.Equal(Color.white, Pin("Arch").m_iconElement.color);
        Assert.Equal((Grey, Grey), (Pin("Rock").m_NamePinData.PinNameText.color, Pin("Rock").m_iconElement.color));

        var pin = Pin("Arch");
        ZNetScene.instance.Destroy(gate);
        Assert.DoesNotContain(pin, Minimap.instance.m_pins);
    }

    [Fact]
    public void The_periodic_sync_follows_access_and_the_portal_list_and_pins_spread_when_decluttered()
    {
        var door = Place("portal_wood", new Vector3(40f, 0f, 0f), "Door");
        var gone = Place("portal_wood", new Vector3(80f, 0f, 0f), "Gone");
        PortalZdoFields.SetOwner(Zdo(door), W.Other.GetPlayerID(), "Other", "222");
        PortalZdoFields.SetMode(Zdo(door), PortalMode.Private);
        ZDOMan.instance.DestroyZDO(Zdo(gone));
        // Owner, mode and the ZDO itself are changed directly, so only the periodic sync, run here
        // for just over two seconds, can drop the pins.
        Frames.Run(2.1f);
        Assert.Null(Pin("Door"));
        Assert.Null(Pin("Gone"));
        PortalZdoFields.SetMode(Zdo(door), PortalMode.Public);
        Frames.Run(2.1f);
        Assert.NotNull(Pin("Door"));

        Place("portal_wood", new Vector3(300f, 0f, 300f), "A");
        Step();
        var b = Place("portal_wood", new Vector3(305f, 0f, 300f), "B");
        // B stands 5 units from A, yet its pin lands 10 units from B's own position (to three
        // decimals) because decluttering spreads the pins apart.
        Assert.Equal(10f, Vector3.Distance(Pin("B").m_pos, Zdo(b).GetPosition()), 3);

        PortalMapGeneralConfig.DeclutterPortalPins.Value = false;
        Place("portal_wood", new Vector3(500f, 0f, 500f), "C");
        Step();
        var d = Place("portal_wood", new Vector3(505f, 0f, 500f), "D");
        // With decluttering off, the pin sits exactly on the portal.
        Assert.Equal(Zdo(d).GetPosition(), Pin("D").m_pos);
    }

    [Fact]
    public void Portal_names_are_unique_in_any_letter_case_and_only_managers_may_set_them()
    {
        Place("portal_wood", new Vector3(40f, 0f, 0f), "Alpha");
        var second = Place("portal_wood", new Vector3(80f, 0f, 0f));
        Tw(second).SetText("ALPHA");
        // Names are compared without regard to letter case, so "ALPHA" clashes with "Alpha", and
        // the refusal is shown in the current language.
        Assert.Equal("Portal name already in use: \"ALPHA\" — please choose a different name.", Me.m_lastMessage);
        Localization.instance.SetLanguage("Korean");
        Tw(second).SetText("alpha");
        Assert.Equal("이미 사용 중인 포탈 이름입니다: \"alpha\" — 다른 이름을 입력해주세요.", Me.m_lastMessage);
        // A rejected name leaves the portal's text empty.
        Assert.Equal("", Tw(second).GetText());
        Tw(second).SetText("Beta");
        Assert.Equal("Beta", Tw(second).GetText());

        var mine = Place("portal_wood", new Vector3(120f, 0f, 0f), "Mine", PortalMode.Private);
        Tw(mine).RPC_SetTag(World.OtherPeer, "Taken");
        // Neither the other peer nor the unknown sender 999 may rename the local player's private
        // portal.
        Tw(mine).RPC_SetTag(999L, "Taken");
        Assert.Equal("Mine", Tw(mine).GetText());
    }

    [Fact]
    public void The_owner_sets_portal_tags_once_per_cooldown()
    {
        var portal = Place("portal_wood", new Vector3(40f, 0f, 0f));
        PortalTagsRpc.Send(Zdo(portal).m_uid, "red\u001fnorth");
        Assert.Equal(new[] { "red", "north" }, PortalZdoFields.GetTags(Zdo(portal)));

        ZRoutedRpc.instance.Deliver(World.OtherPeer, "PortalMap SetTags", Zdo(portal).m_uid, "other");
        PortalTagsRpc.Send(Zdo(portal).m_uid, "blue");
        // The other peer's request is ignored, and the owner's second send inside the cooldown is
        // dropped.
        Assert.Equal(new[] { "red", "north" }, PortalZdoFields.GetTags(Zdo(portal)));
        Frames.Run(1.1f);
        PortalTagsRpc.Send(Zdo(portal).m_uid, "blue");
        Assert.Equal(new[] { "blue" }, PortalZdoFields.GetTags(Zdo(portal)));
    }
}
