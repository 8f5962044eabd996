using BepInEx.Configuration;

namespace PortalMap
{
    public static class PortalFuel
    {
        public static ConfigEntry<bool> Enabled = null!;
        public static ConfigEntry<string> ItemPrefab = null!;
        public static ConfigEntry<int> Cost = null!;

        public static void Init(ConfigFile config)
        {
            Enabled = PortalMapConfig.Bind(config, "3 - Portal Fuel", "Enable portal fuel cost", false,
                "If on, teleporting through a portal consumes an item from your inventory. Off by default.");
            ItemPrefab = PortalMapConfig.Bind(config, "3 - Portal Fuel", "Fuel item prefab name", "GreydwarfEye",
                "Prefab name (not display name) of the item consumed per teleport. Default is Greydwarf eye.");
            Cost = PortalMapConfig.Bind(config, "3 - Portal Fuel", "Fuel cost per use", 1,
                "Number of the fuel item consumed per teleport.");
        }

        public static bool TryConsume(Player player)
        {
            if (!Enabled.Value || Cost.Value <= 0) return true;
            Inventory inventory = player.GetInventory();
            int needed = Cost.Value;
            if (inventory.CountItems(ItemPrefab.Value) < needed)
            {
                player.Message(MessageHud.MessageType.Center, $"Not enough {ItemPrefab.Value} ({needed} required).");
                return false;
            }

            inventory.RemoveItem(ItemPrefab.Value, needed);
            return true;
        }
    }
}
