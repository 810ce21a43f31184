/*
 * Quick-stack and restock between the player's inventory and the containers around them.
 * NearbyChests registers every networked container when it wakes, then picks out the open chest
 * plus those in range the player may use; QuickStack and Restock both walk that list in the same
 * order, the open chest first. For each chest that is not the open one, Run claims it as in use,
 * moves items, and releases it, unless MultiUserChest is present. Each Preview method replays the
 * same choices without moving anything, for a summary. QuickStack's Names set is shared scratch
 * space that each use clears first.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SelroDor
{
    /// <summary>
    /// Gathers up the chests we might spread a stack into.
    /// </summary>
    static class NearbyChests
    {
        /// <summary>
        /// Registry filled by the Awake postfix; destroyed containers stay in it as Unity-null
        /// entries until InRange prunes them.
        /// </summary>
        private static readonly List<Container> All = new List<Container>();

        /// <summary>
        /// Harmony field refs read the container's private fields by name; NView gives its network
        /// view, which every registered container has.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Container, ZNetView> NView =
            AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Container, Piece> PieceOf =
            AccessTools.FieldRefAccess<Container, Piece>("m_piece");
        private static readonly AccessTools.FieldRef<Container, bool> InUseFlag =
            AccessTools.FieldRefAccess<Container, bool>("m_inUse");
        /// <summary>
        /// Reads ZNet's private static m_publicServer flag, used by IsTrueSingleplayer.
        /// </summary>
        private static readonly AccessTools.FieldRef<bool> PublicServer =
            AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(ZNet), "m_publicServer"));
        /// <summary>
        /// Open delegate to Container's private CheckAccess: the container is passed as the first
        /// argument and the player ID as the second.
        /// </summary>
        private static readonly Func<Container, long, bool> CheckAccess =
            AccessTools.MethodDelegate<Func<Container, long, bool>>(
                AccessTools.Method(typeof(Container), "CheckAccess"));
        /// <summary>
        /// Hashed ZDO key that InUse reads and Claim writes in quiet mode.
        /// </summary>
        private static readonly int InUseKey = "InUse".GetStableHashCode();
        /// <summary>
        /// Built once and reused by RemoveAll; Unity's overloaded == makes destroyed containers
        /// match null.
        /// </summary>
        private static readonly Predicate<Container> IsGone = delegate(Container c) { return c == null; };

        [HarmonyPatch(typeof(Container), "Awake")]
        static class AwakePatch
        {
            /// <summary>
            /// Containers without a network view are never listed, so later NView calls on listed
            /// containers get a non-null view.
            /// </summary>
            private static void Postfix(Container __instance)
            {
                if (NView(__instance) != null)
                {
                    All.Add(__instance);
                }
            }
        }

        /// <summary>
        /// Prunes destroyed containers, then returns those strictly closer than range whose view
        /// has an owner. Squared distances avoid a square root: range 10 gives maxSq 100, so a
        /// chest exactly 10 away is left out.
        /// </summary>
        internal static List<Container> InRange(Vector3 point, float range)
        {
            // Pruning here keeps every later iteration free of destroyed containers.
            All.RemoveAll(IsGone);

            List<Container> found = new List<Container>();
            float maxSq = range * range;

            foreach (Container c in All)
            {
                if ((point - c.transform.position).sqrMagnitude < maxSq)
                {
                    ZNetView view = NView(c);
                    // Skips containers whose network view reports no owner.
                    if (view != null && view.HasOwner())
                    {
                        found.Add(c);
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// The chest(s) a stack should go to, the one you're at first and then
        /// the rest in range.
        /// </summary>
        internal static List<Container> ForPouch(
            Player player, bool onlyThisChest, Container current, float range)
        {
            // The open chest, when there is one, always comes first and skips the CanUse checks.
            List<Container> found = new List<Container>();
            if (current != null)
            {
                found.Add(current);
            }

            // Any of these limits the result to the open chest alone, or to an empty list when
            // none is open.
            if (onlyThisChest || range <= 0f || !AreaAllowed())
            {
                return found;
            }

            // Computed once so every candidate is judged the same way.
            bool singleplayer = IsTrueSingleplayer();
            long playerId = player.GetPlayerID();

            foreach (Container c in InRange(player.transform.position, range))
            {
                // The open chest is already in the list; skipping it here avoids adding it twice.
                if (c != current && CanUse(c, playerId, singleplayer))
                {
                    found.Add(c);
                }
            }

            return found;
        }

        /// <summary>True single-player, not "host your server but nobody else has joined" and not an offline server.</summary>
        internal static bool IsTrueSingleplayer()
        {
            // All six must hold; a single connected peer, an open or public server, or a dedicated
            // server makes this false.
            return !ZNet.IsOpenServer()
                && !PublicServer()
                && ZNet.instance != null
                && ZNet.instance.IsServer()
                && !ZNet.instance.IsDedicated()
                && ZNet.instance.GetConnectedPeers().Count == 0;
        }

        /// <summary>
        /// Reaching past the open chest needs single-player, MultiUserChest or the setting that allows it anyway.
        /// </summary>
        internal static bool AreaAllowed()
        {
            // Gates every chest beyond the open one in ForPouch.
            return IsTrueSingleplayer()
                || StackifyPlugin.HasMuc
                || StackifyPlugin.MultiplayerWithoutMuc.Value;
        }

        /// <summary>
        /// Checks run in order and the first failure returns false. NView(c) is not null-checked,
        /// which holds for containers that come from InRange.
        /// </summary>
        internal static bool CanUse(Container c, long playerId, bool singleplayer)
        {
            // Another player's own inventory is a container too, leave it alone.
            Player owner = NView(c).GetComponent<Player>();
            // A container on a Player component is a player's own inventory; only the local
            // player's passes.
            if (owner != null && owner != Player.m_localPlayer)
            {
                return false;
            }

            // Locked container... don't break into that.
            if (!CheckAccess(c, playerId))
            {
                return false;
            }

            // Only containers flagged to check guard stones consult the private-area test at their
            // position.
            if (c.m_checkGuardStone
                && !PrivateArea.CheckAccess(c.transform.position, 0f, true, false))
            {
                return false;
            }

            // Built pieces must be placed by a player unless NonPlayerBuilt is on; containers
            // without a Piece pass only under the "piece_chest_drawer" name or with
            // NonPhysicalContainers on.
            Piece piece = PieceOf(c);
            if (piece != null)
            {
                if (!piece.IsPlacedByPlayer() && !StackifyPlugin.NonPlayerBuilt.Value)
                {
                    return false;
                }
            }
            else if (c.m_name != "piece_chest_drawer" && !StackifyPlugin.NonPhysicalContainers.Value)
            {
                return false;
            }

            // With MultiUserChest present, the ship and in-use checks below are skipped.
            if (StackifyPlugin.HasMuc)
            {
                return true;
            }

            // Outside true single-player, any container under a root object that has a Ship among
            // its children is left out.
            if (!singleplayer && c.transform.root.GetComponentInChildren<Ship>() != null)
            {
                return false;
            }

            return !InUse(c);
        }

        /// <summary>
        /// Busy if any of three sources says so: the "InUse" ZDO value equals 1, the container's
        /// own IsInUse, or a wagon it belongs to.
        /// </summary>
        private static bool InUse(Container c)
        {
            ZDO zdo = NView(c).GetZDO();
            if (zdo != null && zdo.GetInt(InUseKey) == 1)
            {
                return true;
            }

            if (c.IsInUse())
            {
                return true;
            }

            return c.m_wagon != null && c.m_wagon.InUse();
        }

        /// <summary>Hold the openers off while we add items, or they get reset.</summary>
        internal static void Claim(Container c, bool inUse)
        {
            // Run calls this with true before moving items and with false right after, on the same
            // chest.
            ZNetView view = NView(c);

            // You can't set another user's ZDO, so claim it first.
            if (inUse)
            {
                // Ownership is claimed only when marking; releasing does not claim again.
                view.ClaimOwnership();
            }

            // Quiet mode writes the local flag and the ZDO value directly; otherwise the
            // container's own SetInUse handles both.
            if (StackifyPlugin.QuietChests.Value)
            {
                // The local field is set too, so this client sees the chest as busy even when only
                // the ZDO carries the flag; otherwise SetInUse sets it itself.
                InUseFlag(c) = inUse;
                // Mark it in the ZDO only, without opening the lid.
                view.GetZDO().Set(InUseKey, inUse ? 1 : 0);
            }
            else
            {
                c.SetInUse(inUse);
            }

            // Pushes the chest's ZDO out at once rather than waiting for the regular sync, so
            // other clients see the change.
            ZDOMan.instance.ForceSendZDO(ZNet.GetUID(), view.GetZDO().m_uid);
        }
    }

    /// <summary>
    /// Moves matching stacks from your inventory into the chests that already hold them.
    /// </summary>
    static class QuickStack
    {
        /// <summary>
        /// Scratch set of item names held by one chest; Preview and IntoChest clear and refill it
        /// for each chest.
        /// </summary>
        private static readonly HashSet<string> Names = new HashSet<string>();

        /// <summary>
        /// Needs a stack size above 1, a row below rows, and a slot that isn't favorited. Row 0 is
        /// taken only when the hotbar setting is on. With rows = 4, an item at y = 4 is excluded.
        /// </summary>
        private static bool ShouldStack(
            ItemDrop.ItemData item, Favorites fav, bool hotbar, int rows)
        {
            return item.m_shared.m_maxStackSize > 1
                && (item.m_gridPos.y > 0 || hotbar)
                && item.m_gridPos.y < rows
                && !fav.IsFavorited(item);
        }

        /// <summary>
        /// With no item given, returns every stack ShouldStack accepts. With one given, returns
        /// that item plus other stacks of the same name in allowed rows. In this mode the stack
        /// size isn't checked, and the slot favorite test replaces the item favorite test.
        /// </summary>
        internal static List<ItemDrop.ItemData> Candidates(
            Player player, ItemDrop.ItemData only = null)
        {
            Favorites fav = Favorites.For(player);
            Inventory inv = player.GetInventory();
            bool hotbar = StackifyPlugin.QuickStackHotbar.Value;
            int rows = StackifyPlugin.MainRows(inv, player);
            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>();

            foreach (ItemDrop.ItemData i in inv.GetAllItems())
            {
                if (only == null)
                {
                    // General mode; continue skips the single-item test below.
                    if (ShouldStack(i, fav, hotbar, rows))
                    {
                        all.Add(i);
                    }
                    continue;
                }

                // The one you dragged goes no matter where it sits; other stacks of it
                // follow unless their slot is favorited.
                if (i == only
                    || (i.m_shared.m_name == only.m_shared.m_name
                        && i.m_gridPos.y < rows
                        && (i.m_gridPos.y > 0 || hotbar)
                        && !fav.IsSlotFavorited(i.m_gridPos)))
                {
                    all.Add(i);
                }
            }

            return all;
        }

        [HarmonyPatch(typeof(Container), "RPC_StackResponse")]
        static class PlaceStacksPatch
        {
            /// <summary>
            /// Returning false skips the game's own RPC_StackResponse handling; it runs only when
            /// HoldToStack is off.
            /// </summary>
            private static bool Prefix(Container __instance, bool granted)
            {
                if (!StackifyPlugin.HoldToStack.Value)
                {
                    return true;
                }

                // With no local player the response is swallowed rather than passed on.
                if (Player.m_localPlayer == null)
                {
                    return false;
                }

                if (granted)
                {
                    // Stacks into the responding container only, passed as the override so it
                    // becomes the chest Run treats as open.
                    QuickStack.Run(Player.m_localPlayer, true, __instance);
                }
                else
                {
                    // A denied request shows the game's in-use message in the centre of the
                    // screen.
                    Player.m_localPlayer.Message(
                        MessageHud.MessageType.Center, "$msg_inuse", 0, null);
                }

                return false;
            }
        }

        /// <summary>
        /// Reports which candidates Run would send somewhere, and how many distinct chests would
        /// receive them. Each item is checked with CanAddItem against the chest as it stands, not
        /// counting earlier picks.
        /// </summary>
        internal static List<ItemDrop.ItemData> Preview(
            Player player, bool onlyThisChest, out int chests,
            ItemDrop.ItemData only = null)
        {
            chests = 0;
            List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>();
            if (InventoryGui.instance == null)
            {
                return all;
            }

            // Same chest order as Run, so the preview matches what Run visits.
            Container current = StackifyPlugin.CurrentContainer(InventoryGui.instance);
            if (onlyThisChest && current == null)
            {
                return all;
            }

            // The dragged one may have left the inventory since.
            if (only != null && !player.GetInventory().ContainsItem(only))
            {
                return all;
            }

            // Both early returns above and this empty check leave chests at 0.
            List<ItemDrop.ItemData> rest = Candidates(player, only);
            if (rest.Count == 0)
            {
                return all;
            }

            // Distinct chests that would receive at least one item; its count becomes the chests
            // out value.
            HashSet<Container> used = new HashSet<Container>();
            foreach (Container chest in NearbyChests.ForPouch(
                player, onlyThisChest, current, StackifyPlugin.QuickStackRange.Value))
            {
                Inventory cinv = chest.GetInventory();

                // Rebuilt per chest; trophies records whether this chest already holds any trophy.
                Names.Clear();
                bool trophies = false;
                foreach (ItemDrop.ItemData i in cinv.GetAllItems())
                {
                    Names.Add(i.m_shared.m_name);
                    if (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    {
                        trophies = true;
                    }
                }

                // Walks backwards so RemoveAt keeps the remaining indices valid; a picked item is
                // not offered to later chests.
                for (int n = rest.Count - 1; n >= 0; n--)
                {
                    ItemDrop.ItemData i = rest[n];
                    // An item goes here if the chest already holds its name, or if it is a trophy,
                    // TrophiesTogether is on and the chest holds some trophy; it must also pass
                    // CanAddItem.
                    if ((Names.Contains(i.m_shared.m_name)
                            || (trophies && StackifyPlugin.TrophiesTogether.Value
                                && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy))
                        && cinv.CanAddItem(i))
                    {
                        all.Add(i);
                        rest.RemoveAt(n);
                        used.Add(chest);
                    }
                }
            }

            chests = used.Count;
            return all;
        }

        internal static int Run(
            Player player, bool onlyThisChest, Container chestOverride = null,
            ItemDrop.ItemData only = null)
        {
            // Only runs while a container is open in the inventory GUI and the player isn't
            // teleporting.
            if (player.IsTeleporting() || InventoryGui.instance == null
                || InventoryGui.instance.m_container == null)
            {
                return 0;
            }

            // A whole-inventory stack calls DropDragItem first; a single-item stack skips it.
            if (only == null)
            {
                StackifyPlugin.DropDragItem();
            }

            Inventory inv = player.GetInventory();
            List<ItemDrop.ItemData> all = Candidates(player, only);
            if (all.Count == 0)
            {
                return 0;
            }

            // Sorted descending by slot order. IntoChest walks lists from the end, so the earliest
            // slot goes first: slots A < B < C sort to [C, B, A], and A is tried first.
            all.Sort((a, b) => -StackifyPlugin.CompareSlotOrder(a.m_gridPos, b.m_gridPos));

            // Trophies go together into any chest that already holds a trophy.
            List<ItemDrop.ItemData> trophies = null;
            // Trophies are pulled out into their own list. Walking backwards with Insert(0) keeps
            // their descending order, so IntoChest still takes them earliest slot first.
            if (StackifyPlugin.TrophiesTogether.Value)
            {
                trophies = new List<ItemDrop.ItemData>();
                for (int i = all.Count - 1; i >= 0; i--)
                {
                    if (all[i].m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    {
                        trophies.Insert(0, all[i]);
                        all.RemoveAt(i);
                    }
                }
            }

            int moved = 0;
            // The override from the stack RPC wins over the GUI's open container.
            Container here = chestOverride != null
                ? chestOverride
                : StackifyPlugin.CurrentContainer(InventoryGui.instance);

            // One entry per chest that received something, with its count, for the effects.
            List<StackifyEffects.Hit> used = new List<StackifyEffects.Hit>();
            foreach (Container chest in NearbyChests.ForPouch(
                player, onlyThisChest, here, StackifyPlugin.QuickStackRange.Value))
            {
                int got;
                // The open chest needs no claim, and with MultiUserChest present no chest is
                // claimed.
                if (chest == here || StackifyPlugin.HasMuc)
                {
                    got = IntoChest(trophies, all, inv, chest.GetInventory(), false);
                }
                else
                {
                    // Mark the chest in use while we add to it.
                    NearbyChests.Claim(chest, true);
                    // IntoChest removes moved items from both lists, so each later chest sees only
                    // what is left.
                    got = IntoChest(trophies, all, inv, chest.GetInventory(), false);
                    // Released right after the move, on the same chest that was claimed.
                    NearbyChests.Claim(chest, false);
                }

                if (got > 0)
                {
                    // Example: 3 stacks into the first chest and 2 into the second give moved = 5
                    // and two hits.
                    moved += got;
                    used.Add(new StackifyEffects.Hit { Chest = chest, Count = got });
                }
            }

            // The inventory is reported changed only when something left it.
            if (moved > 0)
            {
                StackifyPlugin.Changed(inv);
            }

            if (moved > 0)
            {
                StackifyButtons.Feedback(
                    StackifyEffects.Kind.Stack, moved, onlyThisChest);
            }

            // Called even when nothing moved, with an empty hit list.
            StackifyEffects.Play(
                StackifyEffects.Kind.Stack, used, here, player, onlyThisChest);
            return moved;
        }

        /// <summary>
        /// Moves what fits into one chest and returns how many stacks went. Moved entries are
        /// removed from trophies and items, which belong to the caller. When changed is true it
        /// also reports the inventory changed.
        /// </summary>
        private static int IntoChest(
            List<ItemDrop.ItemData> trophies, List<ItemDrop.ItemData> items,
            Inventory inv, Inventory chest, bool changed)
        {
            int moved = 0;
            List<ItemDrop.ItemData> inChest = chest.GetAllItems();

            // Trophies go only into a chest that already holds at least one trophy.
            if (trophies != null && trophies.Count > 0)
            {
                bool any = false;
                foreach (ItemDrop.ItemData i in inChest)
                {
                    if (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    {
                        any = true;
                        break;
                    }
                }

                if (any)
                {
                    // Backwards, so the earliest slot goes first and RemoveAt is safe.
                    for (int i = trophies.Count - 1; i >= 0; i--)
                    {
                        // An item leaves the inventory and the list only when AddItem reports
                        // success.
                        if (chest.AddItem(trophies[i]))
                        {
                            inv.RemoveItem(trophies[i]);
                            trophies.RemoveAt(i);
                            moved++;
                        }
                    }
                }
            }

            // Ordinary items go only into a chest already holding something of the same name, so
            // an empty chest takes none.
            if (items.Count > 0 && inChest.Count > 0)
            {
                // inChest was read before the trophy moves, so trophies just added do not count as
                // names here.
                Names.Clear();
                foreach (ItemDrop.ItemData i in inChest)
                {
                    Names.Add(i.m_shared.m_name);
                }

                for (int i = items.Count - 1; i >= 0; i--)
                {
                    ItemDrop.ItemData item = items[i];
                    if (Names.Contains(item.m_shared.m_name) && chest.AddItem(item))
                    {
                        inv.RemoveItem(item);
                        items.RemoveAt(i);
                        moved++;
                    }
                }
            }

            if (changed)
            {
                StackifyPlugin.Changed(inv);
            }

            return moved;
        }
    }

    /// <summary>
    /// Tops up partial stacks in your inventory from the chests nearby.
    /// </summary>
    static class Restock
    {
        /// <summary>The per-type limit, else the general one, never above the stack size; no limit means a full stack.</summary>
        private static int MaxFor(ItemDrop.ItemData.SharedData shared)
        {
            // Example: stack size 50 with ammo limit 0 and general 20 gives 20; general 0 gives
            // 50; ammo limit 100 gives 50.
            int cap = shared.m_maxStackSize;
            int setting = 0;
            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
            {
                setting = StackifyPlugin.RestockLimitAmmo.Value;
            }
            else if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
            {
                setting = StackifyPlugin.RestockLimitConsumables.Value;
            }

            // A per-type value of 0 or less falls back to the general limit.
            if (setting <= 0)
            {
                setting = StackifyPlugin.RestockLimitGeneral.Value;
            }

            return setting <= 0 ? cap : Math.Min(cap, setting);
        }

        private static bool ShouldRestock(
            ItemDrop.ItemData item, Favorites fav, bool hotbar)
        {
            // Already at the limit, or carrying custom data: leave it be.
            if (MaxFor(item.m_shared) <= 1 || MaxFor(item.m_shared) <= item.m_stack
                || (item.m_customData != null && item.m_customData.Count > 0))
            {
                return false;
            }

            // Row 0 is restocked only when the hotbar setting is on.
            if (item.m_gridPos.y <= 0 && !hotbar)
            {
                return false;
            }

            // With RestockOnlyAmmoAndFood on, every type other than ammo and consumables is
            // skipped.
            if (StackifyPlugin.RestockOnlyAmmoAndFood.Value
                && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo
                && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
            {
                return false;
            }

            // With RestockOnlyFavorites on, only favorited items qualify.
            if (StackifyPlugin.RestockOnlyFavorites.Value && !fav.IsFavorited(item))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A stack in the inventory, how much it holds and how far it may be topped up.
        /// </summary>
        private sealed class Want
        {
            /// <summary>
            /// The real inventory stack; FromChest moves items into its slot.
            /// </summary>
            public ItemDrop.ItemData Item;
            /// <summary>
            /// Starts at the stack's count; the move and simulation code raise it as items are
            /// taken.
            /// </summary>
            public int Have;
            /// <summary>
            /// Target count; a want is dropped once Have reaches it.
            /// </summary>
            public int Max;
        }

        /// <summary>
        /// Every not-full stack of the same name and quality with no custom data. Max is the full
        /// stack size, so the restock limits, hotbar and favorite settings do not apply here.
        /// </summary>
        private static List<Want> WantsFor(Player player, ItemDrop.ItemData kind)
        {
            List<Want> wants = new List<Want>();
            foreach (ItemDrop.ItemData i in player.GetInventory().GetAllItems())
            {
                if (i.m_shared.m_name == kind.m_shared.m_name
                    && i.m_quality == kind.m_quality
                    && i.m_shared.m_maxStackSize > 1
                    && i.m_stack < i.m_shared.m_maxStackSize
                    && (i.m_customData == null || i.m_customData.Count == 0))
                {
                    wants.Add(new Want
                    {
                        Item = i,
                        Have = i.m_stack,
                        Max = i.m_shared.m_maxStackSize,
                    });
                }
            }

            return wants;
        }

        /// <summary>
        /// Free carry weight, never below zero even when overloaded.
        /// </summary>
        private static float Room(Player player)
        {
            return Math.Max(0f,
                player.GetMaxCarryWeight() - player.GetInventory().GetTotalWeight());
        }

        /// <summary>
        /// Caps take by how many units the remaining weight allows.
        /// </summary>
        private static int Fits(Want want, int take, float room)
        {
            // No weight, no limit.
            float each = want.Item.GetWeight(1);
            if (each <= 0f)
            {
                return take;
            }

            // Example: room 10.5, one unit 0.5: 21.0001 floors to 21. The small epsilon keeps an
            // exact fit from being lost to float rounding.
            return Math.Min(take, (int)Math.Floor(room / each + 0.0001f));
        }

        /// <summary>The stacks a general restock would top up, in slot order.</summary>
        private static List<Want> NormalWants(Player player)
        {
            // Stacks ShouldRestock accepts, each capped by MaxFor.
            Favorites fav = Favorites.For(player);
            bool hotbar = StackifyPlugin.RestockHotbar.Value;

            List<Want> wants = new List<Want>();
            foreach (ItemDrop.ItemData i in player.GetInventory().GetAllItems())
            {
                if (ShouldRestock(i, fav, hotbar))
                {
                    wants.Add(new Want
                    {
                        Item = i,
                        Have = i.m_stack,
                        Max = MaxFor(i.m_shared),
                    });
                }
            }

            // Descending slot order; the backwards loops in FromChest and Simulate then serve the
            // earliest slot first.
            wants.Sort((a, b) => -StackifyPlugin.CompareSlotOrder(
                a.Item.m_gridPos, b.Item.m_gridPos));
            return wants;
        }

        /// <summary>
        /// What topping up one kind of item from a single chest would take.
        /// </summary>
        internal static List<ItemDrop.ItemData> PreviewOnly(
            Player player, Container chest, ItemDrop.ItemData kind, out float weight)
        {
            weight = 0f;
            if (player == null || chest == null || kind == null)
            {
                return new List<ItemDrop.ItemData>();
            }

            // Fresh Want objects, so Simulate can change them without touching the real stacks.
            List<Want> wants = WantsFor(player, kind);
            wants.Sort((a, b) => -StackifyPlugin.CompareSlotOrder(
                a.Item.m_gridPos, b.Item.m_gridPos));

            int used;
            // The chest count is not needed for a single chest.
            return Simulate(
                wants, new List<Container> { chest }, Room(player), out used, out weight);
        }

        internal static int RunOnly(Player player, Container chest, ItemDrop.ItemData kind)
        {
            if (player == null || chest == null || kind == null || player.IsTeleporting())
            {
                return 0;
            }

            Inventory inv = player.GetInventory();
            // Unlike NormalWants, this fills every matching stack to a full stack regardless of
            // the restock settings.
            List<Want> wants = WantsFor(player, kind);
            if (wants.Count == 0)
            {
                return 0;
            }

            wants.Sort((a, b) => -StackifyPlugin.CompareSlotOrder(
                a.Item.m_gridPos, b.Item.m_gridPos));

            // Distinct slots that received items; the return value counts slots, not items.
            HashSet<Vector2i> touched = new HashSet<Vector2i>();
            // Shared with FromChest by ref, so weight used by each move is subtracted as it
            // happens.
            float room = Room(player);

            bool took;
            FromChest(wants, inv, chest.GetInventory(), touched, ref room, out took);

            if (touched.Count > 0)
            {
                StackifyPlugin.Changed(inv);
            }

            List<StackifyEffects.Hit> used = new List<StackifyEffects.Hit>();
            if (took)
            {
                // With one chest, every touched slot is credited to it.
                used.Add(new StackifyEffects.Hit { Chest = chest, Count = touched.Count });
            }

            if (touched.Count > 0)
            {
                // Always reported as a single-chest action.
                StackifyButtons.Feedback(
                    StackifyEffects.Kind.Restock, touched.Count, true);
            }

            StackifyEffects.Play(
                StackifyEffects.Kind.Restock, used, chest, player, true);
            return touched.Count;
        }

        internal static int Run(Player player, bool onlyThisChest)
        {
            if (player.IsTeleporting() || InventoryGui.instance == null
                || InventoryGui.instance.m_container == null)
            {
                return 0;
            }

            // Unlike RunOnly, which has no such step, the general restock calls DropDragItem
            // first.
            StackifyPlugin.DropDragItem();

            Inventory inv = player.GetInventory();
            List<Want> wants = NormalWants(player);
            if (wants.Count == 0)
            {
                return 0;
            }

            // One weight budget across all chests, passed by ref so earlier chests use up what
            // later ones may take.
            float room = Room(player);
            HashSet<Vector2i> touched = new HashSet<Vector2i>();
            Container here = StackifyPlugin.CurrentContainer(InventoryGui.instance);
            List<StackifyEffects.Hit> used = new List<StackifyEffects.Hit>();
            foreach (Container chest in NearbyChests.ForPouch(
                player, onlyThisChest, here, StackifyPlugin.RestockRange.Value))
            {
                // Stops once every want is full or no carry weight is left.
                if (wants.Count == 0 || room <= 0f)
                {
                    break;
                }

                bool took;
                // Slot count before this chest, so its hit counts only newly touched slots.
                int before = touched.Count;
                // Same claim rule as QuickStack.Run: no claim for the open chest or when
                // MultiUserChest is present.
                if (chest == here || StackifyPlugin.HasMuc)
                {
                    FromChest(wants, inv, chest.GetInventory(), touched, ref room, out took);
                }
                else
                {
                    NearbyChests.Claim(chest, true);
                    FromChest(wants, inv, chest.GetInventory(), touched, ref room, out took);
                    NearbyChests.Claim(chest, false);
                }

                if (took)
                {
                    used.Add(new StackifyEffects.Hit
                    {
                        Chest = chest,
                        Count = touched.Count - before,
                    });
                }
            }

            if (touched.Count > 0)
            {
                StackifyPlugin.Changed(inv);
            }

            if (touched.Count > 0)
            {
                StackifyButtons.Feedback(
                    StackifyEffects.Kind.Restock, touched.Count, onlyThisChest);
            }

            StackifyEffects.Play(
                StackifyEffects.Kind.Restock, used, here, player, onlyThisChest);
            return touched.Count;
        }

        /// <summary>
        /// Moves items from one chest into the wanted stacks' own slots. Wants are taken from the
        /// end, earliest slot first, and each scans the chest's items from the end. Full wants are
        /// removed from the caller's list and room shrinks by each move's weight. took reports
        /// whether anything moved.
        /// </summary>
        private static void FromChest(
            List<Want> wants, Inventory inv, Inventory chest, HashSet<Vector2i> touched,
            ref float room, out bool took)
        {
            took = false;
            List<ItemDrop.ItemData> inChest = chest.GetAllItems();
            for (int w = wants.Count - 1; w >= 0; w--)
            {
                Want want = wants[w];
                for (int c = inChest.Count - 1; c >= 0; c--)
                {
                    // Skips an index that no longer exists if moving items has shortened the
                    // chest's list.
                    if (c >= inChest.Count)
                    {
                        continue;
                    }

                    ItemDrop.ItemData comes = inChest[c];
                    // Chest stacks with custom data are never taken.
                    if (comes.m_customData != null && comes.m_customData.Count > 0)
                    {
                        continue;
                    }

                    // Same name at another quality is a different thing.
                    if (comes.m_shared.m_name != want.Item.m_shared.m_name
                        || comes.m_quality != want.Item.m_quality)
                    {
                        continue;
                    }

                    // Example: Max 50, Have 30, chest stack 40, unit weight 0.1, room 1.0: min(20,
                    // 40) = 20, weight allows floor(10.0001) = 10, so take is 10.
                    int take = Fits(want, Math.Min(want.Max - want.Have, comes.m_stack), room);
                    if (take <= 0)
                    {
                        // Nothing more of it fits, move on to the next stack.
                        break;
                    }

                    // Bookkeeping happens before the move, using the wanted stack's unit weight.
                    want.Have += take;
                    room -= want.Item.GetWeight(take);
                    took = true;
                    touched.Add(want.Item.m_gridPos);

                    // Moves exactly take units from the chest stack into the wanted stack's slot.
                    inv.MoveItemToThis(
                        chest, comes, take, want.Item.m_gridPos.x, want.Item.m_gridPos.y);

                    // A filled want is removed and its scan ends; a still-short want goes on to
                    // the next chest stack.
                    if (want.Have >= want.Max)
                    {
                        wants.RemoveAt(w);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Which things the next restock would take, and how many chests hold
        /// them - for the summary before pressing the key - running the same
        /// weight and spot limits as the real thing.
        /// </summary>
        internal static List<ItemDrop.ItemData> Preview(
            Player player, bool onlyThisChest, out int containers, out float weight)
        {
            // Both out values stay 0 on every early return.
            containers = 0;
            weight = 0f;
            if (InventoryGui.instance == null)
            {
                return new List<ItemDrop.ItemData>();
            }

            Container here = StackifyPlugin.CurrentContainer(InventoryGui.instance);
            if (onlyThisChest && here == null)
            {
                return new List<ItemDrop.ItemData>();
            }

            // Same chests and order as Run, so the summary follows the real pass.
            List<Container> chests = NearbyChests.ForPouch(
                player, onlyThisChest, here, StackifyPlugin.RestockRange.Value);
            return Simulate(
                NormalWants(player), chests, Room(player), out containers, out weight);
        }

        /// <summary>
        /// Dry run of FromChest over many chests: it changes the given Want objects and list but
        /// moves no items. Each chest's items are totalled per name and quality. Results are the
        /// inventory items that would receive something, each listed once; the out values give how
        /// many chests contribute and the total weight taken.
        /// </summary>
        private static List<ItemDrop.ItemData> Simulate(
            List<Want> wants, List<Container> chests, float room, out int containers,
            out float weight)
        {
            containers = 0;
            weight = 0f;
            List<ItemDrop.ItemData> used = new List<ItemDrop.ItemData>();
            if (wants.Count == 0)
            {
                return used;
            }

            foreach (Container chest in chests)
            {
                if (wants.Count == 0 || room <= 0f)
                {
                    break;
                }

                // What this chest holds per thing, so items with the same name at
                // different qualities aren't mistaken for one another.
                Dictionary<string, int> stock = new Dictionary<string, int>();
                // Custom-data stacks are left out of the totals, as FromChest skips them.
                bool took = false;
                foreach (ItemDrop.ItemData i in chest.GetInventory().GetAllItems())
                {
                    if (i.m_customData != null && i.m_customData.Count > 0)
                    {
                        continue;
                    }

                    // Example: two stacks of the same name at quality 2, holding 10 and 15, total
                    // 25 under one key.
                    string key = i.m_shared.m_name + "|" + i.m_quality;
                    int held;
                    stock.TryGetValue(key, out held);
                    stock[key] = held + i.m_stack;
                }

                for (int w = wants.Count - 1; w >= 0; w--)
                {
                    Want want = wants[w];
                    string key = want.Item.m_shared.m_name + "|" + want.Item.m_quality;
                    int held;
                    // A chest with nothing left of this name and quality is skipped.
                    if (!stock.TryGetValue(key, out held) || held <= 0)
                    {
                        continue;
                    }

                    // Same bounds as FromChest, but against the chest's total of this kind rather
                    // than a single stack.
                    int take = Fits(want, Math.Min(want.Max - want.Have, held), room);
                    if (take <= 0)
                    {
                        // Unlike FromChest's break, this moves on to the next want.
                        continue;
                    }

                    // Lowers the chest's remaining stock so later wants of the same kind can't
                    // count it again.
                    stock[key] = held - take;
                    want.Have += take;
                    float taken = want.Item.GetWeight(take);
                    room -= taken;
                    weight += taken;
                    took = true;
                    // A stack topped up from several chests is still listed once.
                    if (!used.Contains(want.Item))
                    {
                        used.Add(want.Item);
                    }

                    if (want.Have >= want.Max)
                    {
                        wants.RemoveAt(w);
                    }
                }

                // Counts only chests that would give at least one item.
                if (took)
                {
                    containers++;
                }
            }

            return used;
        }
    }
}
