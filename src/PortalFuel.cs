/*
 * Charges an optional item cost for teleporting. Init binds the switch, the item prefab name and
 * the amount. TryConsume returns true when the teleport may go ahead, taking the items if a cost
 * applies. It returns false after showing a centre-screen message when the item is unknown or the
 * player doesn't have enough.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PortalMap;

/// <summary>
/// Optional fuel cost for using a teleport portal. Off by default.
/// </summary>
public static class PortalFuel
{
    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<string> ItemPrefab;
    public static ConfigEntry<int> Cost;

    public static void Init(ConfigFile config)
    {
        Enabled = PortalMapConfig.Bind(config, "3 - Portal Fuel", "Enable portal fuel cost", false,
            "If on, teleporting through a portal consumes an item from your inventory. Off by default.");
        ItemPrefab = PortalMapConfig.Bind(config, "3 - Portal Fuel", "Fuel item prefab name", "GreydwarfEye",
            "Prefab name (not display name) of the item consumed per teleport. Default is Greydwarf eye.",
            synchronized: true);
        Cost = PortalMapConfig.Bind(config, "3 - Portal Fuel", "Fuel cost per use", 1,
            "Number of the fuel item consumed per teleport.");
    }

    /// <summary>
    /// 연료 아이템 prefab 이름으로 ObjectDB에서 아이템을 찾아 인벤토리 비교에 쓰는 공용 이름(m_shared.m_name)을 돌려줍니다.
    /// 못 찾으면 null을 돌려줍니다.
    /// </summary>
    private static string ResolveSharedName(string prefabName)
    {
        // Returns null while ObjectDB isn't ready, or when the prefab has no ItemDrop, and
        // TryConsume then refuses the teleport.
        var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        return prefab != null && prefab.TryGetComponent<ItemDrop>(out var drop)
            ? drop.m_itemData.m_shared.m_name
            : null;
    }

    public static bool TryConsume(Player player)
    {
        // When the feature is off or the cost is zero or negative, teleporting is free and the
        // inventory is never touched.
        if (!Enabled.Value || Cost.Value <= 0) return true;

        var name = ResolveSharedName(ItemPrefab.Value);
        if (name == null)
        {
            player.Message(MessageHud.MessageType.Center, "Fuel item prefab not found: " + ItemPrefab.Value);
            return false;
        }

        var inv = player.GetInventory();
        // Counts by shared item name across the whole inventory. Example: with a cost of 3 and
        // only 2 items, the player gets a message and nothing is removed.
        if (inv.CountItems(name) < Cost.Value)
        {
            player.Message(MessageHud.MessageType.Center, $"Not enough {name} ({Cost.Value} required).");
            return false;
        }

        inv.RemoveItem(name, Cost.Value);
        return true;
    }
}
