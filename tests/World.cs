// The shared host: loads the plug-in once as the loader does (Harmony patches are process-wide),
// boots the stand-in game as a listen server and acts as the game and the player would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace PortalMap.Tests;

/// <summary>
/// xUnit builds one instance of this fixture and shares it with every test class in the "Game"
/// collection, so its plugin, players and config directory persist from test to test.
/// </summary>
public sealed class World
{
    /// <summary>
    /// Peer id given to the second player at spawn, kept public so tests can address that peer.
    /// </summary>
    public const long OtherPeer = 5005L;
    public readonly StringWriter Log = new();
    /// <summary>
    /// A fresh temp directory for each run; it becomes Paths.ConfigPath before the plugin loads, so
    /// the plugin reads its config from here.
    /// </summary>
    public readonly string ConfigDir = Directory.CreateTempSubdirectory("portalmap").FullName;
    public readonly BaseUnityPlugin Plugin;
    public readonly Player Me;
    public readonly Player Other;
    /// <summary>
    /// Every synced config entry paired with its value right after startup; GameTest.Dispose writes
    /// these back so a setting changed in one test does not carry into the next.
    /// </summary>
    public readonly List<(ConfigEntryBase entry, object value)> Defaults;

    public World()
    {
        // Console output goes into Log, where tests can inspect it.
        System.Console.SetOut(Log);
        Paths.ConfigPath = ConfigDir;
        // A user of an older version: favourites still in the old setting, no favourites file yet.
        File.WriteAllText(Path.Combine(ConfigDir, PortalMapPlugin.ModGuid + ".cfg"),
            "[1 - General]\nFavorite portals (internal) = 9000:0:9000\u001f9001:0:9001\n");
        // This must come after the .cfg file is written, or the plugin would not see the old
        // setting when it loads.
        Plugin = Chainloader.LoadPlugin(typeof(PortalMapPlugin));
        Me = Game.Boot("Tester", 1001L, "Steam_76561");
        Other = Game.SpawnPlayer("Other", 2002L, "Steam_222", OtherPeer, new Vector3(5000f, 0f, 5000f));
        // One frame runs after both players exist, before the startup values are captured as
        // Defaults.
        Frames.Step();
        Defaults = PortalMapConfig.ConfigSync.Entries.Select(e => (e.BaseConfig, e.BaseConfig.BoxedValue)).ToList();
    }
}

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<World> { }

[Collection("Game")]
public abstract class GameTest : IDisposable
{
    protected readonly World W;
    private readonly List<GameObject> _built = new();
    protected Player Me => W.Me;

    protected GameTest(World world)
    {
        W = world;
        // World is shared, so each test resets the player to the origin and clears the last
        // message first.
        Me.transform.position = Vector3.zero;
        Me.m_lastMessage = null;
    }

    /// <summary>Instantiates a portal prefab as the game does: fields first, then Awake.</summary>
    protected GameObject Build(string prefab, Vector3 pos, float yaw = 0f, ZDO existing = null)
    {
        var go = new GameObject(prefab + "(Clone)");
        // The object stays inactive while it is set up, so each component's Awake runs only at
        // SetActive(true), once fields, children and the ZDO slot are in place.
        go.SetActive(false);
        go.transform.position = pos;
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>();
        var portal = go.AddComponent<TeleportWorld>();
        portal.m_proximityRoot = go.transform;
        portal.m_allowAllItems = prefab == "portal_stone";
        portal.m_target_found = new GameObject("TargetFound");
        portal.m_target_found.transform.SetParent(go.transform);
        portal.m_target_found.SetActive(false);
        new GameObject("Trigger").transform.SetParent(go.transform);
        go.transform.Find("Trigger").gameObject.AddComponent<TeleportWorldTrigger>();
        // Static slot that ZNetView reads as it wakes; it has to be set immediately before
        // activation.
        ZNetView.m_initZDO = existing;
        go.SetActive(true);
        // Recorded so that Dispose can destroy it.
        _built.Add(go);
        return go;
    }

    /// <summary>A portal as the world save holds it: its ZDO is loaded before the object wakes.</summary>
    protected GameObject Place(string prefab, Vector3 pos, string tag = "", PortalMode mode = PortalMode.Public,
        Player owner = null, float yaw = 0f)
    {
        owner ??= Me;
        var zdo = ZDOMan.instance.CreateNewZDO(pos, prefab.GetStableHashCode());
        zdo.SetRotation(Quaternion.Euler(0f, yaw, 0f));
        zdo.Set(ZDOVars.s_creator, owner.GetPlayerID());
        zdo.Set(ZDOVars.s_tag, tag);
        // The last argument is "76561" for Me and "222" for any other owner, the digits of the ids
        // those players booted with.
        PortalZdoFields.SetOwner(zdo, owner.GetPlayerID(), owner.GetPlayerName(), owner == Me ? "76561" : "222");
        PortalZdoFields.SetMode(zdo, mode);
        return Build(prefab, pos, yaw, zdo);
    }

    protected const string NoAccess = "이 포탈은 이용 권한이 없습니다.";

    /// <summary>Walks into the entry portal, clicks the target's spot, returns whether the player moved.</summary>
    protected bool Teleports(GameObject entry, GameObject target)
    {
        // Starting from the origin makes any change in position mean a teleport happened; a
        // teleport that lands exactly on the origin would read as false.
        Me.transform.position = Vector3.zero;
        Enter(entry);
        ClickMap(Zdo(target).GetPosition());
        // The large map is closed again so later steps start from the small map.
        Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        return Me.transform.position != Vector3.zero;
    }

    protected static ZDO Zdo(GameObject portal) => portal.GetComponent<ZNetView>().GetZDO();
    protected static TeleportWorld Tw(GameObject portal) => portal.GetComponent<TeleportWorld>();
    protected static void Step(int frames = 1) { for (var i = 0; i < frames; i++) Frames.Step(); }

    protected void Enter(GameObject portal, Player who = null)
        => portal.transform.Find("Trigger").gameObject.SendMessage("OnTriggerEnter", (who ?? Me).GetComponent<Collider>());

    /// <summary>The player clicks the large map at a world point.</summary>
    protected static void ClickMap(Vector3 world)
    {
        // The pointer's x and y carry the world x and z, which the map click takes as the chosen
        // spot.
        ZInput.pointerPosition = new Vector3(world.x, world.z, 0f);
        Minimap.instance.OnMapLeftClick();
    }

    /// <summary>The player looks at the portal and presses E, holding the mode modifier or not.</summary>
    protected void PressUse(GameObject portal, bool modifier = true)
    {
        Me.m_hovering = portal;
        if (modifier) Input.Press(KeyCode.LeftShift);
        ZInput.Press("Use");
        Step();
        // Shift is released after the frame whether it was pressed or not; releasing an unpressed
        // key is harmless here.
        Input.Release(KeyCode.LeftShift);
    }

    protected static Minimap.PinData PinOf(GameObject portal)
        => Minimap.instance.m_pins.FirstOrDefault(p => Vector3.Distance(p.m_pos, Zdo(portal).GetPosition()) < 0.01f);

    protected static GameObject Item(string prefab, string sharedName, bool teleportable = true)
    {
        // An item already registered under this prefab is returned as is, and the sharedName and
        // teleportable arguments are then ignored.
        var existing = ObjectDB.instance.GetItemPrefab(prefab);
        if (existing != null) return existing;
        var go = new GameObject(prefab);
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = sharedName;
        drop.m_itemData.m_shared.m_teleportable = teleportable;
        ObjectDB.instance.m_items.Add(go);
        return go;
    }

    public virtual void Dispose()
    {
        // Switches to the small map only when another mode is showing.
        if (Minimap.instance.m_mode != Minimap.MapMode.Small) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
        // Objects that were already destroyed compare equal to null in Unity and are skipped.
        foreach (var go in _built.Where(g => g != null)) ZNetScene.instance.Destroy(go);
        foreach (var (entry, value) in W.Defaults) entry.BoxedValue = value;
        // Removes up to 1000 of every registered item from the player's inventory, clearing
        // anything a test handed out.
        foreach (var item in ObjectDB.instance.m_items) Me.GetInventory().RemoveItem(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name, 1000);
        ZInput.UsingGamepad = false;
        Localization.instance.SetLanguage("English");
        Me.m_hovering = null;
        // A final frame lets the destroys and resets take effect before the next test begins.
        Step();
    }
}
