/*
 * Adds mouse and key shortcuts to the inventory screen by reading and writing InventoryGui's
 * private drag state through Harmony field refs and reflected calls to SetupDragItem and
 * OnSelectedItem. Harmony prefixes on left-down, right-down and right-click intercept clicks.
 * Entered, Wheel, Number and DropOneHeld are internal entry points for hover, wheel and key input.
 * Most moves go through the game's own selection handler, so its stacking and swapping rules still
 * apply; afterwards the code corrects the drag amount or clears the drag. Static fields remember
 * the last slot each button acted on, so a held button acts once per slot, and Released resets
 * them.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SelroDor;

internal static class MouseControls
{
    /// <summary>
    /// Writing DragAmount changes how many of the held item the next Select call on OnSelectedItem
    /// will move.
    /// </summary>
    private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> Inv = AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");
    private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData?> DragItem = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData?>("m_dragItem");
    private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInv = AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
    private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount = AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
    private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> PlayerGrid = AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_playerGrid");
    private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid?> ContainerGrid = AccessTools.FieldRefAccess<InventoryGui, InventoryGrid?>("m_containerGrid");
    private static readonly AccessTools.FieldRef<InventoryGui, Container?> CurrentContainer = AccessTools.FieldRefAccess<InventoryGui, Container?>("m_currentContainer");
    private static readonly MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
    private static readonly MethodInfo Selected = AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");

    /// <summary>
    /// Also read by MouseDragGuard to keep a right-button drag alive.
    /// </summary>
    internal static bool HasHeldStack => InventoryGui.instance != null && DragItem(InventoryGui.instance) != null;

    private static void PlayMoveSound(InventoryGui gui)
    {
        if (gui != null)
            gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
    }

    private static bool Shift => ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);
    private static bool Ctrl => ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl);
    private static bool MovingWASD => ZInput.GetKey(KeyCode.W) || ZInput.GetKey(KeyCode.A) || ZInput.GetKey(KeyCode.S) || ZInput.GetKey(KeyCode.D);
    /// <summary>
    /// Returns true when the item's shared type is favorited anywhere, or when the item sits in a
    /// favorited slot of the local player's own inventory. Slot favorites never apply to a chest,
    /// and the result is false with no local player or no item.
    /// </summary>
    private static bool Fav(ItemDrop.ItemData item, Inventory? inv = null)
    {
        Player? p = Player.m_localPlayer;
        if (p == null || item == null) return false;
        Favorites f = Favorites.For(p);
        return f.IsItemFavorited(item.m_shared) || (inv == p.GetInventory() && f.IsSlotFavorited(item.m_gridPos));
    }

    /// <summary>
    /// Maps the player's inventory to the open container's inventory and back. Returns null when no
    /// container is open or when the given inventory is neither of the two, so no move is ever made
    /// between two chests.
    /// </summary>
    private static Inventory? Other(InventoryGui gui, Inventory of)
    {
        Container? c = CurrentContainer(gui);
        Player? p = Player.m_localPlayer;
        if (c == null || p == null) return null;
        Inventory mine = p.GetInventory(), box = c.GetInventory();
        return of == mine ? box : of == box ? mine : null;
    }

    /// <summary>
    /// Passes the slot to the game's selection handler with the Move modifier, so the game decides
    /// where the item goes.
    /// </summary>
    private static void MoveViaVanilla(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (gui == null || grid == null || item == null) return;
        Selected.Invoke(gui, new object[] { grid, item, pos, InventoryGrid.Modifier.Move });
    }

    private static void ClearDrag(InventoryGui gui)
    {
        SetupDrag.Invoke(gui, new object?[] { null, null, 1 });
    }

    /// <summary>
    /// Puts one item into the slot, or half the carried amount when half is set. Nothing happens on
    /// the item's own slot, on a slot holding a different type, or on a full stack, and the amount
    /// is capped by the room left in the slot. Example: 10 carried, half set, target holds 95 of a
    /// maximum of 100, so take = min(5, 5) = 5.
    /// </summary>
    private static void Place(InventoryGui gui, InventoryGrid grid, Vector2i pos, bool half)
    {
        ItemDrop.ItemData? held = DragItem(gui);
        Inventory? from = DragInv(gui);
        Inventory? to = Inv(grid);
        if (held == null || from == null || to == null) return;
        if (to == from && held.m_gridPos == pos) return;

        ItemDrop.ItemData? existing = to.GetItemAt(pos.x, pos.y);
        if (existing != null && (!held.IsSameType(existing) || existing.m_stack >= existing.m_shared.m_maxStackSize)) return;

        int amount = Mathf.Min(DragAmount(gui), held.m_stack);
        int take = half ? Mathf.Max(1, amount / 2) : 1;
        if (existing != null) take = Mathf.Min(take, existing.m_shared.m_maxStackSize - existing.m_stack);
        if (amount <= 0 || take <= 0) return;

        // The game's handler may move fewer items than asked or replace the drag, so the moved
        // count is measured from the stack size before and after; a whole stack placed on an empty
        // slot moves there itself, so all of it was placed.
        int before = held.m_stack;
        DragAmount(gui) = take;
        Selected.Invoke(gui, new object?[] { grid, existing, pos, InventoryGrid.Modifier.Select });
        int placed = to.ContainsItem(held) && held.m_gridPos == pos ? before : Mathf.Max(0, before - held.m_stack);
        // Example: amount 10, take 5, stack falls from 10 to 5, so placed is 5 and remaining is 5.
        // The drag continues with 5, or is set up again on the held item if the handler replaced
        // it.
        int remaining = Mathf.Min(held.m_stack, amount - placed);
        if (remaining > 0 && from.ContainsItem(held))
        {
            if (DragItem(gui) == held) DragAmount(gui) = remaining;
            else SetupDrag.Invoke(gui, new object[] { held, from, remaining });
        }
        else if (DragItem(gui) != null) ClearDrag(gui);
    }

    /// <summary>
    /// The double-click gather first fills the held stack from its own inventory, then from the
    /// other open inventory. If the stack grew, the drag is set up again so its amount covers the
    /// whole new stack.
    /// </summary>
    private static void FillHeld(InventoryGui gui)
    {
        ItemDrop.ItemData? held = DragItem(gui);
        Inventory? inv = DragInv(gui);
        Player? p = Player.m_localPlayer;
        if (held == null || inv == null || p == null) return;
        int before = held.m_stack;
        GatherIntoHeld(inv, inv, held);
        Inventory? other = Other(gui, inv);
        if (other != null) GatherIntoHeld(inv, other, held);
        if (held.m_stack != before) SetupDrag.Invoke(gui, new object[] { held, inv, held.m_stack });
        else DragAmount(gui) = held.m_stack;
    }

    /// <summary>
    /// Moves matching items into the held item's slot until that stack is full. The list is copied
    /// first because MoveItemToThis changes the source during the loop. Example: maximum 50, held
    /// 30, sources of 15 and 10: all 15 move, then only 5 of the 10 fit.
    /// </summary>
    private static void GatherIntoHeld(Inventory target, Inventory from, ItemDrop.ItemData held)
    {
        if (target == null || from == null || held == null) return;
        foreach (ItemDrop.ItemData item in from.GetAllItems().ToArray())
        {
            int space = held.m_shared.m_maxStackSize - held.m_stack;
            if (space <= 0) break;
            if (item == held || !held.IsSameType(item)) continue;
            int amount = Mathf.Min(space, item.m_stack);
            target.MoveItemToThis(from, item, amount, held.m_gridPos.x, held.m_gridPos.y);
        }
    }

    /// <summary>
    /// Last slot, with its grid, handled by right drag, by ctrl-left drag and by a click. (-1,-1)
    /// and null mean none, so the next slot always counts as new.
    /// </summary>
    private static Vector2i s_lastDrag = new(-1, -1);
    private static Vector2i s_lastCtrl = new(-1, -1);
    private static Vector2i s_lastClickPos = new(-1, -1);
    /// <summary>
    /// Set to -1 after a double click, so a third click starts a new pair.
    /// </summary>
    private static float s_lastClick = -1f;
    private static InventoryGrid s_lastClickGrid = default!;
    private static InventoryGrid s_lastDragGrid = default!;
    private static InventoryGrid s_lastCtrlGrid = default!;
    /// <summary>
    /// Set after a shift+right-click half pickup, so the same right press does not place items
    /// straight back. Cleared when the right button is released.
    /// </summary>
    private static bool s_halfPickupPress;

    /// <summary>
    /// Runs when the pointer enters a slot. It first clears a button's state if that button is no
    /// longer down, because the release may have happened outside any slot. With the right button
    /// down while carrying, it places one item per newly entered slot. With ctrl and the left
    /// button down and nothing carried, it moves each newly entered item that is not favorited.
    /// </summary>
    internal static void Entered(InventoryElement element)
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui == null || !InventoryGui.IsVisible() || Player.m_localPlayer == null || !At(element, out InventoryGrid grid, out Vector2i pos)) return;
        bool rightDown = ZInput.GetMouseButton(1), leftDown = ZInput.GetMouseButton(0);
        if (!rightDown) Released(1);
        if (!leftDown || !Ctrl) Released(0);
        Inventory source = Inv(grid);
        ItemDrop.ItemData? item = source.GetItemAt(pos.x, pos.y);
        ItemDrop.ItemData? held = DragItem(gui);
        if (rightDown && held != null && !s_halfPickupPress && (pos != s_lastDrag || grid != s_lastDragGrid))
        { s_lastDrag = pos; s_lastDragGrid = grid; Place(gui, grid, pos, false); }
        if (leftDown && Ctrl && held == null && (pos != s_lastCtrl || grid != s_lastCtrlGrid))
        { s_lastCtrl = pos; s_lastCtrlGrid = grid; if (item != null && !Fav(item, source)) MoveViaVanilla(gui, grid, item, pos); }
    }

    internal static void Released(int button)
    {
        if (button == 1) { s_halfPickupPress = false; s_lastDrag = new(-1, -1); s_lastDragGrid = null!; }
        else if (button == 0) { s_lastCtrl = new(-1, -1); s_lastCtrlGrid = null!; }
    }

    /// <summary>
    /// Returns true when the wheel event is used. It acts on the carried item, or else on the
    /// hovered one. Ctrl with scroll down drops one item; otherwise scroll down sends one item to
    /// the other inventory and scroll up pulls one item back.
    /// </summary>
    internal static bool Wheel(InventoryElement element, float delta)
    {
        InventoryGui gui = InventoryGui.instance;
        if (delta == 0f || gui == null || !InventoryGui.IsVisible() || !At(element, out InventoryGrid grid, out Vector2i pos)) return false;
        Inventory inv = Inv(grid);
        ItemDrop.ItemData? held = DragItem(gui);
        ItemDrop.ItemData? item = held ?? inv.GetItemAt(pos.x, pos.y);
        if (item == null) return false;
        Inventory from = held != null ? DragInv(gui) : inv;
        if (Ctrl && delta < 0f) { DropOne(gui, item, from, held != null); return true; }
        Scroll(gui, item, from, delta < 0f);
        return true;
    }

    internal static void DropOneHeld()
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui == null || !InventoryGui.IsVisible()) return;
        ItemDrop.ItemData? held = DragItem(gui);
        if (held != null) DropOne(gui, held, DragInv(gui), true);
    }

    /// <summary>
    /// When the item is carried, the drag amount shrinks by one after the drop. The drag ends at
    /// zero or once the item has left the inventory. Example: drag amount 3 and a stack of 2 after
    /// the drop give min(2, 2) = 2.
    /// </summary>
    private static void DropOne(InventoryGui gui, ItemDrop.ItemData item, Inventory inv, bool carried)
    {
        Player? p = Player.m_localPlayer;
        if (p == null || inv == null || !p.DropItem(inv, item, 1)) return;
        if (!carried) return;
        int left = DragAmount(gui) - 1;
        if (left <= 0 || !inv.ContainsItem(item)) ClearDrag(gui);
        else DragAmount(gui) = Mathf.Min(left, item.m_stack);
    }

    /// <summary>
    /// Moves the hovered stack to column k of row 0 in the player grid by dragging the whole stack
    /// and selecting that slot, so the game handles merging or swapping. Nothing happens while
    /// something is already carried, or when the item is already in that slot. Any drag left
    /// afterwards is cleared.
    /// </summary>
    internal static void Number(InventoryElement element, int k)
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui == null || DragItem(gui) != null || !At(element, out InventoryGrid grid, out Vector2i pos)) return;
        Inventory from = Inv(grid);
        ItemDrop.ItemData? item = from.GetItemAt(pos.x, pos.y);
        if (item == null) return;
        InventoryGrid player = PlayerGrid(gui);
        Vector2i slot = new(k, 0);
        if (from == Inv(player) && pos == slot) return;
        SetupDrag.Invoke(gui, new object[] { item, from, item.m_stack });
        Selected.Invoke(gui, new object?[] { player, Inv(player).GetItemAt(k, 0), slot, InventoryGrid.Modifier.Select });
        if (DragItem(gui) != null) ClearDrag(gui);
    }

    /// <summary>
    /// Returns false when the element has no parent grid or the grid has no inventory.
    /// </summary>
    private static bool At(InventoryElement element, out InventoryGrid grid, out Vector2i pos)
    {
        grid = element != null ? element.GetComponentInParent<InventoryGrid>() : null!;
        pos = element != null ? element.Position : default;
        return grid != null && Inv(grid) != null;
    }

    /// <summary>
    /// Scrolling down adds a one-item clone to the other inventory before removing one item from
    /// the source, so nothing is removed when the other side has no room. Scrolling up takes one
    /// matching item from the other inventory and raises this stack directly, unless it is already
    /// full.
    /// </summary>
    private static void Scroll(InventoryGui gui, ItemDrop.ItemData item, Inventory inv, bool down)
    {
        if (item == null || inv == null) return;
        Inventory? other = Other(gui, inv);
        if (other == null || other == inv) return;
        if (down)
        {
            bool dragged = DragItem(gui) == item;
            // A carried stack whose drag amount is already zero sends nothing.
            if (dragged && DragAmount(gui) <= 0) return;
            ItemDrop.ItemData one = item.Clone();
            one.m_stack = 1;
            if (!other.CanAddItem(one) || !other.AddItem(one)) return;
            if (!inv.RemoveItem(item, 1)) return;
            PlayMoveSound(gui);
            if (dragged)
            {
                int left = DragAmount(gui) - 1;
                if (left <= 0 || !inv.ContainsItem(item)) ClearDrag(gui);
                else DragAmount(gui) = Mathf.Min(left, item.m_stack);
            }
        }
        else
        {
            if (item.m_stack >= item.m_shared.m_maxStackSize) return;
            foreach (ItemDrop.ItemData one in other.GetAllItems())
            {
                if (!item.IsSameType(one)) continue;
                if (!other.RemoveItem(one, 1)) return;
                ++item.m_stack;
                // The drag amount grows with the stack but never beyond it.
                if (DragItem(gui) == item) DragAmount(gui) = Mathf.Min(item.m_stack, DragAmount(gui) + 1);
                StackifyPlugin.Changed(inv);
                PlayMoveSound(gui);
                break;
            }
        }
    }

    /// <summary>
    /// Runs at low priority and gives way when another prefix has already cancelled the original. A
    /// second click on the same slot within 0.3 seconds, without ctrl or shift, gathers matching
    /// items, picking the stack up first if nothing is carried. Otherwise ctrl with nothing carried
    /// moves the clicked item, unless it is favorited, once per slot until release. Returning false
    /// skips the game's own handler.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
    private static class LeftDown
    {
        [HarmonyPriority(Priority.Low)]
        private static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler, bool __runOriginal)
        {
            if (!__runOriginal || InventoryGui.instance == null) return __runOriginal;
            InventoryGui gui = InventoryGui.instance;
            Vector2i p = (Vector2i)AccessTools.Method(typeof(InventoryGrid), "GetButtonPos").Invoke(__instance, new object[] { clickHandler.gameObject });
            ItemDrop.ItemData? under = Inv(__instance).GetItemAt(p.x, p.y);
            float now = Time.unscaledTime;
            bool doubleClick = now - s_lastClick < 0.3f && s_lastClickGrid == __instance && s_lastClickPos == p;
            s_lastClick = doubleClick ? -1f : now; s_lastClickGrid = __instance; s_lastClickPos = p;
            if (doubleClick && under != null && !Ctrl && !Shift && (DragItem(gui) == null || DragItem(gui) == under))
            {
                if (DragItem(gui) == null) SetupDrag.Invoke(gui, new object[] { under, Inv(__instance), under.m_stack });
                FillHeld(gui);
                return false;
            }
            if (DragItem(gui) != null) return true;
            if (!Ctrl) return true;
            if (s_lastCtrl != p || s_lastCtrlGrid != __instance)
            {
                if (under != null && !Fav(under, Inv(__instance))) MoveViaVanilla(gui, __instance, under, p);
            }
            s_lastCtrl = p; s_lastCtrlGrid = __instance;
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
    private static class IdleHalfPickup
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData? item)
        {
            // Runs first among prefixes. Shift+right-click on a stack of two or more, with nothing
            // carried and no W/A/S/D held, picks up half rounded up: 5 gives (5+1)/2 = 3.
            if (!Shift || MovingWASD || item == null || item.m_stack <= 1 || DragItem(__instance) != null || Player.m_localPlayer == null) return true;
            SetupDrag.Invoke(__instance, new object?[] { item, Inv(grid), (item.m_stack + 1) / 2 });
            if (DragItem(__instance) == item) s_halfPickupPress = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGrid), "OnRightDown")]
    private static class RightDown
    {
        /// <summary>
        /// While carrying, this places one item, or half the amount with shift. It records the slot
        /// so Entered skips it during the same press. Presses right after a half pickup are
        /// swallowed.
        /// </summary>
        private static bool Prefix(InventoryGrid __instance, UIInputHandler element)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || DragItem(gui) == null) return true;
            if (s_halfPickupPress) return false;
            Vector2i p = (Vector2i)AccessTools.Method(typeof(InventoryGrid), "GetButtonPos").Invoke(__instance, new object[] { element.gameObject });
            Place(gui, __instance, p, Shift);
            s_lastDrag = p; s_lastDragGrid = __instance;
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryElement), "Initialize")]
    private static class SlotMade
    {
        /// <summary>
        /// Adds SlotInput once per slot element, skipping elements that already have one.
        /// </summary>
        private static void Postfix(InventoryElement __instance)
        {
            if (__instance != null && __instance.GetComponent<SlotInput>() == null) __instance.gameObject.AddComponent<SlotInput>();
        }
    }

    [HarmonyPatch(typeof(UIInputHandler), "OnPointerUp")]
    private static class ButtonUp
    {
        /// <summary>
        /// Releasing a button resets that button's per-slot memory.
        /// </summary>
        private static void Postfix(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right) Released(1);
            else if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left) Released(0);
        }
    }
}
