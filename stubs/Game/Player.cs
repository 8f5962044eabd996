// Stand-in for the game's player and items, not the game: players with an id, a name, an
// inventory and the messages they are shown; E ("Use") interacts with what the player hovers;
// items and the object database by prefab name.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public long m_playerID;
    public string m_playerName = "";
    public GameObject m_hovering;
    /// <summary>The last centre or corner message shown to this player.</summary>
    public string m_lastMessage;

    private void Awake() => s_players.Add(this);
    private void OnDestroy() => s_players.Remove(this);

    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public void Message(MessageHud.MessageType type, string msg) => m_lastMessage = msg;

    public bool IsTeleportable(bool allowAllItems) => allowAllItems || m_inventory.IsTeleportable();

    /// <summary>
    /// Moves the player at once and always succeeds; the game's TeleportTo starts a delayed
    /// teleport and returns false while one is already under way.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
        => s_players.Where(p => Vector3.Distance(p.transform.position, point) <= maxRange)
            .OrderBy(p => Vector3.Distance(p.transform.position, point)).FirstOrDefault();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (this != m_localPlayer || m_hovering == null || !ZInput.GetButtonDown("Use")) return;
        m_hovering.GetComponentInParent<Interactable>()?.Interact(this, false, false);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// Always adds a new stack, with no merging into existing stacks and no capacity limit, unlike
    /// the game's inventory.
    /// </summary>
    public void AddItem(GameObject prefab, int amount)
    {
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        m_inventory.Add(new ItemDrop.ItemData { m_shared = shared, m_stack = amount });
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            var taken = System.Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }

    public bool IsTeleportable() => m_inventory.All(i => i.m_shared.m_teleportable);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public bool m_teleportable = true;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
    }

    public ItemData m_itemData = new ItemData();
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public readonly List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}
