/*
 * Covers how ownership and a mode get stamped on portals and how players change that mode. A
 * portal built by the local player, or a saved one it created and that now wakes, gets the owner's
 * id, name and normalized id plus the configured default mode. Other creators, and custom prefabs
 * under the vanilla limit, are skipped. Mode changes go to the server as a routed RPC that it
 * accepts only from someone allowed to manage the portal, and at most once per cooldown. The hover
 * text shows the coloured mode and the cycle shortcut for the current language and input device.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace PortalMap.Tests;

public class PortalModeTests : GameTest
{
    /// <summary>
    /// Routed RPC name, used to deliver mode requests to the server as if sent by a given peer.
    /// </summary>
    private const string ModeRpc = "PortalMap ChangePortalMode";

    public PortalModeTests(World world) : base(world) { }

    [Fact]
    public void A_placed_portal_gets_the_builder_as_owner_the_default_mode_and_a_pin()
    {
        PortalMapGeneralConfig.DefaultPortalMode.Value = PortalMode.Private;
        var portal = Build("portal_wood", new Vector3(40f, 0f, 0f));
        // Setting the creator is what initializes the portal: mode from the config, owner 1001,
        // name Tester, normalized id 76561, and a pin under the default name.
        portal.GetComponent<Piece>().SetCreator(Me.GetPlayerID());

        var zdo = Zdo(portal);
        Assert.Equal(PortalMode.Private, PortalZdoFields.GetMode(zdo));
        Assert.Equal(1001L, PortalZdoFields.GetOwnerCharId(zdo));
        Assert.Equal("Tester", PortalZdoFields.GetOwnerName(zdo));
        Assert.Equal("76561", PortalZdoFields.GetOwnerIdNormalized(zdo));
        Assert.Equal("Portal", PinOf(portal).m_name);
    }

    [Fact]
    public void Waking_a_portal_the_player_built_initializes_hands_back_and_backfills_it()
    {
        PortalMapGeneralConfig.DefaultPortalMode.Value = PortalMode.Private;
        // Creates a portal ZDO whose creator is the local player. When owner is non-zero, an owner
        // is already recorded on it.
        ZDO Saved(Vector3 pos, long owner, string ownerId)
        {
            var zdo = ZDOMan.instance.CreateNewZDO(pos, "portal_wood".GetStableHashCode());
            zdo.Set(ZDOVars.s_creator, Me.GetPlayerID());
            if (owner != 0) PortalZdoFields.SetOwner(zdo, owner, "Someone", ownerId);
            return zdo;
        }

        var fresh = Zdo(Build("portal_wood", new Vector3(40f, 0f, 0f), existing: Saved(new Vector3(40f, 0f, 0f), 0, "")));
        var taken = Zdo(Build("portal_wood", new Vector3(80f, 0f, 0f), existing: Saved(new Vector3(80f, 0f, 0f), 2002L, "222")));
        var stale = Zdo(Build("portal_wood", new Vector3(120f, 0f, 0f), existing: Saved(new Vector3(120f, 0f, 0f), 1001L, "old")));

        // With no owner yet, the portal gets the default mode and the creator as owner.
        Assert.Equal(PortalMode.Private, PortalZdoFields.GetMode(fresh));
        Assert.Equal(1001L, PortalZdoFields.GetOwnerCharId(fresh));
        // Owned by 2002, the portal is handed back to its creator: 1001, Tester, 76561.
        Assert.Equal((1001L, "Tester", "76561"), (PortalZdoFields.GetOwnerCharId(taken), PortalZdoFields.GetOwnerName(taken), PortalZdoFields.GetOwnerIdNormalized(taken)));
        // Same owner but an outdated id, so only the normalized id is backfilled to 76561.
        Assert.Equal("76561", PortalZdoFields.GetOwnerIdNormalized(stale));
    }

    [Fact]
    public void Portals_built_by_others_or_outside_the_vanilla_limit_are_left_alone()
    {
        var byOther = Build("portal_wood", new Vector3(40f, 0f, 0f));
        byOther.GetComponent<Piece>().SetCreator(2002L);
        // Creator 2002 is another player, so the portal is left uninitialized.
        Assert.False(PortalZdoFields.IsInitialized(Zdo(byOther)));

        PortalMapGeneralConfig.LimitToVanillaPortals.Value = true;
        var custom = Build("portal_custom", new Vector3(80f, 0f, 0f));
        custom.GetComponent<Piece>().SetCreator(Me.GetPlayerID());
        // Under the vanilla limit, a custom prefab is neither initialized nor pinned.
        Assert.False(PortalZdoFields.IsInitialized(Zdo(custom)));
        Assert.Null(PinOf(custom));
    }

    [Fact]
    public void Modifier_and_E_or_gamepad_Y_cycle_the_mode_skipping_Guild_without_a_guild_source()
    {
        var portal = Place("portal_wood", new Vector3(40f, 0f, 0f));

        // Without the modifier, E keeps the vanilla behaviour: it opens the name input and leaves
        // the mode alone.
        PressUse(portal, modifier: false);
        Assert.True(Tw(portal).m_nameInputShown);
        Assert.Equal(PortalMode.Public, PortalZdoFields.GetMode(Zdo(portal)));

        Tw(portal).m_nameInputShown = false;
        // With the modifier, the name input stays closed and Public advances to Private.
        PressUse(portal);
        Assert.False(Tw(portal).m_nameInputShown);
        Assert.Equal(PortalMode.Private, PortalZdoFields.GetMode(Zdo(portal)));

        // Waiting 0.6 s clears the cooldown. Gamepad Y on the hovered portal then goes from
        // Private to Public, skipping Guild because no guild source is loaded.
        Frames.Run(0.6f);
        Me.m_hovering = portal;
        ZInput.Press("JoyButtonY");
        Step();
        Assert.Equal(PortalMode.Public, PortalZdoFields.GetMode(Zdo(portal)));
    }

    [Fact]
    public void Gamepad_Y_does_nothing_while_chat_console_inventory_or_a_portal_session_is_open()
    {
        var portal = Place("portal_wood", new Vector3(40f, 0f, 0f));
        var entry = Place("portal_wood", new Vector3(80f, 0f, 0f));
        void PressY()
        {
            Me.m_hovering = portal;
            ZInput.Press("JoyButtonY");
            Step();
            Frames.Run(0.6f);
        }

        Chat.instance.m_hasFocus = true;
        PressY();
        Chat.instance.m_hasFocus = false;
        Console.instance.m_visible = true;
        PressY();
        Console.instance.m_visible = false;
        InventoryGui.instance.Show();
        PressY();
        InventoryGui.instance.Hide();
        Enter(entry);
        PressY();

        // Every press was ignored, so the mode is still the default Public.
        Assert.Equal(PortalMode.Public, PortalZdoFields.GetMode(Zdo(portal)));
    }

    [Fact]
    public void The_server_ignores_a_second_request_within_the_cooldown_and_unknown_senders()
    {
        var portal = Place("portal_wood", new Vector3(40f, 0f, 0f));
        PressUse(portal);
        // Of two back-to-back presses, only the first changes the mode.
        PressUse(portal);
        Assert.Equal(PortalMode.Private, PortalZdoFields.GetMode(Zdo(portal)));

        Frames.Run(0.6f);
        // Peer 999 is no known sender, so its request is dropped even after the cooldown.
        ZRoutedRpc.instance.Deliver(999L, ModeRpc, Zdo(portal).m_uid, (int)PortalMode.Public);
        Assert.Equal(PortalMode.Private, PortalZdoFields.GetMode(Zdo(portal)));
    }

    [Fact]
    public void A_player_who_may_not_manage_a_portal_keeps_its_mode_and_sees_no_hint()
    {
        var portal = Place("portal_wood", new Vector3(40f, 0f, 0f), mode: PortalMode.Private, owner: W.Other);
        PressUse(portal);
        Assert.Equal(PortalMode.Private, PortalZdoFields.GetMode(Zdo(portal)));
        Assert.DoesNotContain("Cycle mode", Tw(portal).GetHoverText());

        // The owner's request from the other peer is accepted; the local player's is not.
        var mine = Place("portal_wood", new Vector3(80f, 0f, 0f), mode: PortalMode.Private);
        ZRoutedRpc.instance.Deliver(World.OtherPeer, ModeRpc, Zdo(mine).m_uid, (int)PortalMode.Public);
        ZRoutedRpc.instance.Deliver(World.OtherPeer, ModeRpc, Zdo(portal).m_uid, (int)PortalMode.Public);
        Assert.Equal(PortalMode.Private, PortalZdoFields.GetMode(Zdo(mine)));
        Assert.Equal(PortalMode.Public, PortalZdoFields.GetMode(Zdo(portal)));
    }

    [Fact]
    public void With_non_public_portals_not_allowed_the_mode_stays_and_no_hint_shows()
    {
        PortalMapGeneralConfig.AllowNonPublicPortals.Value = false;
        var portal = Place("portal_wood", new Vector3(40f, 0f, 0f));
        PressUse(portal);
        Assert.Equal(PortalMode.Public, PortalZdoFields.GetMode(Zdo(portal)));
        Assert.DoesNotContain("Cycle mode", Tw(portal).GetHoverText());
    }

    [Fact]
    public void Hover_text_shows_the_coloured_mode_and_the_cycle_shortcut()
    {
        var portal = Place("portal_wood", new Vector3(40f, 0f, 0f), "Home");
        var text = Tw(portal).GetHoverText();
        Assert.StartsWith("Portal \"Home\"", text);
        // Public is coloured #FF48FF, and without a gamepad the shortcut shows the LeftShift
        // modifier together with E.
        Assert.EndsWith("\n[PortalMap] <color=#FF48FF>Public</color>\n[LeftShift+<color=yellow><b>E</b></color>] Cycle mode", text);

        var untouched = Build("portal_wood", new Vector3(80f, 0f, 0f));
        // A built portal with no creator is not initialized, so only the vanilla name and tag
        // lines appear.
        Assert.Equal("Portal \"\"\n[<color=yellow><b>E</b></color>] Set tag", Tw(untouched).GetHoverText());
        PortalMapGeneralConfig.LimitToVanillaPortals.Value = true;
        var custom = Place("portal_custom", new Vector3(120f, 0f, 0f));
        Assert.DoesNotContain("[PortalMap]", Tw(custom).GetHoverText());
    }

    [Fact]
    public void Hover_text_in_Korean_and_with_a_gamepad()
    {
        Localization.instance.SetLanguage("Korean");
        ZInput.UsingGamepad = true;
        var labels = new[] { PortalMode.Public, PortalMode.Private, PortalMode.Guild }.Select((mode, i) =>
        {
            var portal = Place("portal_wood", new Vector3(40f * (i + 1), 0f, 0f), mode: mode);
            // Skip(2) drops the name line and the Set tag line, leaving the mode label and then
            // the shortcut.
            return Tw(portal).GetHoverText().Split('\n').Skip(2).ToArray();
        }).ToList();

        Assert.Equal("[PortalMap] <color=#FF48FF>공개</color>", labels[0][0]);
        // With a gamepad, the shortcut is Y alone, with no modifier.
        Assert.Equal("[<color=yellow><b>Y</b></color>] 모드 변경", labels[0][1]);
        Assert.Equal("[PortalMap] <color=#59A6FF>개인</color>", labels[1][0]);
        Assert.Equal("[PortalMap] <color=#FFD926>길드</color>", labels[2][0]);
    }
}
