using HarmonyLib;

namespace SelroDor;

/// <summary>Refuse to drop a favorited item or an item sitting in a favorited slot.</summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
internal static class FavoriteDropProtection
{
    [HarmonyPrefix]
    private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, ref bool __result)
    {
        var player = Player.m_localPlayer;
        // Drops by anyone but the local player, or of items without shared data, pass through
        // untouched.
        if (player == null || __instance != player || item == null || item.m_shared == null)
        {
            return true;
        }

        // Slot favorites only count in the player's own inventory.
        var favs = Favorites.For(player);
        // A null inventory is taken to mean the player's own.
        var owner = inventory ?? player.GetInventory();
        var byItem = favs.IsItemFavorited(item.m_shared);
        var bySlot = owner == player.GetInventory() && favs.IsSlotFavorited(item.m_gridPos);
        if (!byItem && !bySlot)
        {
            return true;
        }

        StackifyPlugin.Log.LogDebug("Stackify: blocked dropping a favorited item or slot.");
        // Returning false skips the original drop, and the caller sees the drop as failed.
        __result = false;
        return false;
    }
}
