using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SelroDor;

// Keeps favorited slots of the player's inventory for favorited items; a favorited slot is only used when no other slot is free
internal static class PickupSlots
{
    /// <summary>
    /// The item the current AddItem call is placing, or null outside one; FindEmptySlot has no item
    /// parameter, so it is read from here.
    /// </summary>
    private static ItemDrop.ItemData _adding;

    // Remembers the item being added while it's placed
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
    private static class AddItemPatch
    {
        private static void Prefix(ItemDrop.ItemData item, out ItemDrop.ItemData __state)
        {
            // The previous value is saved so nested AddItem calls restore it in order.
            __state = _adding;
            _adding = item;
        }

        /// <summary>
        /// A finalizer runs even when AddItem throws, so _adding can't be left pointing at a stale
        /// item.
        /// </summary>
        private static void Finalizer(ItemDrop.ItemData __state)
        {
            _adding = __state;
        }
    }

    [HarmonyPatch(typeof(Inventory), "FindEmptySlot")]
    private static class FindEmptySlotPatch
    {
        private static void Postfix(Inventory __instance, bool topFirst, ref Vector2i __result)
        {
            // x below 0 means the game found no empty slot; nothing to change.
            if (__result.x < 0)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null || __instance != player.GetInventory())
            {
                return;
            }
            Favorites favorites = Favorites.For(player);
            if (!favorites.IsSlotFavorited(__result))
            {
                return;
            }
            // With no item being added, a favorited slot is always avoided when another one is
            // free.
            if (_adding != null && favorites.IsItemFavorited(_adding.m_shared))
            {
                return; // Favorited items go into favorited slots
            }
            // Find another empty slot; if there isn't one, take the reserved one
            int width = __instance.GetWidth();
            int rows = StackifyPlugin.MainRows(__instance, player);
            for (int r = 0; r < rows; r++)
            {
                // Rows are scanned in the same direction the game used, top down when topFirst and
                // bottom up otherwise, so the game's fill order stays the same apart from skipping
                // favorited slots.
                int y = topFirst ? r : rows - 1 - r;
                for (int x = 0; x < width; x++)
                {
                    Vector2i pos = new(x, y);
                    // If every empty slot is favorited, the loop ends and the game's own choice
                    // stands, so a pickup is never refused just because of favorites.
                    if (__instance.GetItemAt(x, y) == null && !favorites.IsSlotFavorited(pos))
                    {
                        __result = pos;
                        return;
                    }
                }
            }
        }
    }
}
