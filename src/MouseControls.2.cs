using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SelroDor;

// Mouse shortcuts for the inventory screens. Double click fills the held stack, Ctrl click or drag moves
// items to the other inventory, right click and drag place single units, Shift right click picks up half,
// number keys send the hovered item to the hotbar and the scroll wheel moves single units.
internal static class MouseControls
{
  private static InventoryGrid s_lastClickGrid;
  private static float s_lastClick = -1f;

  internal static bool HasHeldStack =>
    InventoryGui.instance != null && DragItem(InventoryGui.instance) != null;

  [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
  private static class LeftDown
  {
    [HarmonyPriority(Priority.Low)]
    private static bool Prefix(InventoryGrid __instance, UIInputHandler clickHandler, bool __runOriginal)
    {
      // Another prefix already skipped the original, so its decision is kept and nothing happens
      // here.
      if (!__runOriginal || InventoryGui.instance == null)
        return __runOriginal;
      InventoryGui gui = InventoryGui.instance;
      Vector2i pos = (Vector2i)AccessTools.Method(typeof(InventoryGrid), "GetButtonPos")
        .Invoke(__instance, new object[] { clickHandler.gameObject });
      ItemDrop.ItemData tapped = Inv(__instance).GetItemAt(pos.x, pos.y);
      float now = Time.unscaledTime;
      // A second click on the same cell of the same grid within 0.3 s is a double click. Example:
      // clicks at 2.00 and 2.25 match, but 2.00 and 2.40 do not.
      bool duplicate = now - s_lastClick < 0.3f && s_lastClickGrid == __instance && s_lastClickPos == pos;
      // Resetting to -1 after a match keeps a third quick click from counting as another double
      // click.
      s_lastClick = duplicate ? -1f : now;
      s_lastClickGrid = __instance;
      s_lastClickPos = pos;
      // This handles plain double clicks only, and only when nothing is held or the tapped stack
      // itself is held.
      if (duplicate && tapped != null && !Ctrl && !Shift && (DragItem(gui) == null || DragItem(gui) == tapped))
      {
        // With nothing held, the whole tapped stack is picked up before it is filled.
        if (DragItem(gui) == null)
          SetupDrag.Invoke(gui, new object[] { tapped, Inv(__instance), tapped.m_stack });
        FillHeld(gui);
        return false;
      }
      // With a stack held, the game places or swaps it.
      if (DragItem(gui) != null)
        return true;
      // Ctrl click moves the item to the other inventory, favourites excepted, and records the
      // cell so the Update drag does not move it again.
      if (Ctrl)
      {
        if (tapped != null && !Fav(tapped, Inv(__instance)))
          MoveViaVanilla(gui, __instance, tapped, pos);
        s_lastShift = pos;
        s_lastShiftGrid = __instance;
        return false;
      }
      return true;
    }
  }

  // Shift right click on an idle stack picks up half of it.
  [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
  private static class IdleHalfPickup
  {
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
    {
      // This is left to the game when Shift is up, W, A, S or D is held, the stack is a single
      // unit or something is already held.
      if (!Shift || MovingWASD || item == null || item.m_stack <= 1 || DragItem(__instance) != null || Player.m_localPlayer == null)
        return true;
      // Half is rounded up, so a stack of 5 picks up 3.
      SetupDrag.Invoke(__instance, new object[] { item, Inv(grid), (item.m_stack + 1) / 2 });
      // The flag is set only if the pickup took effect. It lasts until the right button is
      // released, so the same press places nothing.
      if (DragItem(__instance) == item)
        s_halfPickupPress = true;
      return false;
    }
  }

  // With a stack held, right click places one unit on the clicked cell, or half with Shift. The press
  // that picked up half places nothing.
  [HarmonyPatch(typeof(InventoryGrid), "OnRightDown")]
  private static class RightDown
  {
    private static bool Prefix(InventoryGrid __instance, UIInputHandler element)
    {
      InventoryGui gui = InventoryGui.instance;
      if (gui == null)
        return true;
      // With nothing held, the game's right click runs, including the Shift half pickup.
      if (DragItem(gui) == null)
        return true;
      if (s_halfPickupPress)
        return false;

      Vector2i pos = (Vector2i)AccessTools.Method(typeof(InventoryGrid), "GetButtonPos")
        .Invoke(__instance, new object[] { element.gameObject });
      // Shift places half of the held amount; otherwise one unit is placed.
      Place(gui, __instance, pos, Shift);
      // The cell is recorded so the Update drag skips it during the same press.
      s_lastDrag = pos;
      s_lastDragGrid = __instance;
      return false;
    }
  }

  [HarmonyPatch(typeof(InventoryGui), "Update")]
  private static class Each
  {
    private static void Postfix(InventoryGui __instance)
    {
      if (!InventoryGui.IsVisible() || Player.m_localPlayer == null)
        return;
      bool rightHeld = ZInput.GetMouseButton(1);
      bool leftHeld = ZInput.GetMouseButton(0);
      // Releasing the right button ends the right drag and the half-pickup press.
      if (!rightHeld)
      {
        s_halfPickupPress = false;
        s_lastDrag = new Vector2i(-1, -1);
        s_lastDragGrid = null;
      }
      // The Ctrl drag ends when the left button or Ctrl is released.
      if (!leftHeld || !Ctrl)
      {
        s_lastShift = new Vector2i(-1, -1);
        s_lastShiftGrid = null;
      }
      float scroll = ZInput.GetMouseScrollWheel();
      bool digit = false;
      // Digits 1 to 8 map to hotbar columns 0 to 7, and only presses made in this frame count.
      for (int i = 0; i < 8; i++)
      {
        if (!ZInput.GetKeyDown((KeyCode)((int)KeyCode.Alpha1 + i), true))
          continue;
        digit = true;
        break;
      }
      // The hovered cell is looked up only while some gesture is active.
      if (!rightHeld && !((leftHeld && Ctrl) || scroll != 0f || digit))
        return;

      InventoryGrid grid;
      Vector2i pos;
      if (!Hover(__instance, out grid, out pos))
        return;
      Inventory inv = Inv(grid);
      ItemDrop.ItemData item = inv.GetItemAt(pos.x, pos.y);
      ItemDrop.ItemData held = DragItem(__instance);

      // Right drag places one unit on each new cell; OnRightDown handles the first click.
      if (rightHeld && held != null && !s_halfPickupPress && (pos != s_lastDrag || grid != s_lastDragGrid))
      {
        s_lastDrag = pos;
        s_lastDragGrid = grid;
        Place(__instance, grid, pos, false);
      }

      // Ctrl left drag moves the item of each new cell to the other inventory, favourites excepted.
      if (leftHeld && Ctrl && held == null && (pos != s_lastShift || grid != s_lastShiftGrid))
      {
        s_lastShift = pos;
        s_lastShiftGrid = grid;
        if (item != null && !Fav(item, inv))
          MoveViaVanilla(__instance, grid, item, pos);
      }

      // Number keys 1-8 move the hovered item to that hotbar slot.
      if (digit && item != null && held == null)
      {
        for (int i = 0; i < 8; i++)
        {
          if (!ZInput.GetKeyDown((KeyCode)((int)KeyCode.Alpha1 + i), true))
            continue;
          InventoryGrid dest = PlayerGrid(__instance);
          Vector2i hotbarPos = new Vector2i(i, 0);
          Inventory target = Inv(dest);
          // Nothing is done when the item already sits in that hotbar slot.
          if (inv != target || pos != hotbarPos)
          {
            // The whole stack is picked up and dropped on cell (i, 0) through the game's select,
            // which may swap it with what is there. Anything left on the cursor is released.
            SetupDrag.Invoke(__instance, new object[] { item, inv, item.m_stack });
            Selected.Invoke(__instance, new object[] { dest, target.GetItemAt(i, 0), hotbarPos, InventoryGrid.Modifier.Select });
            if (DragItem(__instance) != null)
              ClearDrag(__instance);
          }
          // Only the first pressed digit is handled.
          break;
        }
      }

      if (scroll != 0f)
      {
        // Scrolling acts on the held stack if there is one, else on the hovered item. A negative
        // value means down.
        Scroll(__instance, held ?? item, held != null ? DragInv(__instance) : inv, scroll < 0f);
      }
    }
  }

  /// <summary>
  /// These are handles to the game's private members, looked up once.
  /// </summary>
  private static readonly System.Reflection.MethodInfo SetupDrag =
    AccessTools.Method(typeof(InventoryGui), "SetupDragItem");
  private static readonly System.Reflection.MethodInfo Selected =
    AccessTools.Method(typeof(InventoryGui), "OnSelectedItem");
  private static readonly System.Reflection.MethodInfo Hovered =
    AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");
  private static readonly System.Reflection.MethodInfo ElementPos =
    AccessTools.Method(typeof(InventoryGrid), "GetElementPos");
  private static readonly AccessTools.FieldRef<InventoryGrid, Inventory> Inv =
    AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");
  private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
    AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
  private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInv =
    AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");
  private static readonly AccessTools.FieldRef<InventoryGui, int> DragAmount =
    AccessTools.FieldRefAccess<InventoryGui, int>("m_dragAmount");
  private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> PlayerGrid =
    AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_playerGrid");
  private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid =
    AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
  private static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
    AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");

  // Last handled cell and grid per gesture, so a drag never repeats a cell.
  private static Vector2i s_lastDrag = new Vector2i(-1, -1);
  private static InventoryGrid s_lastDragGrid;
  private static Vector2i s_lastShift = new Vector2i(-1, -1);
  private static InventoryGrid s_lastShiftGrid;
  private static Vector2i s_lastClickPos = new Vector2i(-1, -1);
  private static bool s_halfPickupPress;

  // Hovered cell of the player grid, else of the container grid.
  private static bool Hover(InventoryGui gui, out InventoryGrid grid, out Vector2i pos)
  {
    // The player grid wins when both grids report a hovered cell.
    grid = PlayerGrid(gui);
    if (HoverOf(grid, out pos))
      return true;
    grid = ContainerGrid(gui);
    return HoverOf(grid, out pos);
  }
  private static bool HoverOf(InventoryGrid g, out Vector2i pos)
  {
    pos = default;
    // An absent or inactive grid, or no hovered element, gives false with pos left at its default.
    if (g == null || !g.gameObject.activeInHierarchy)
      return false;
    object idx = Hovered.Invoke(g, null);
    if (idx == null)
      return false;
    pos = (Vector2i)ElementPos.Invoke(g, new object[] { idx });
    return true;
  }

  // The other of player/open-container inventory. Null when no container is open.
  private static Inventory Other(InventoryGui gui, Inventory of)
  {
    Container c = CurrentContainer(gui);
    Player p = Player.m_localPlayer;
    if (c == null || p == null)
      return null;
    Inventory pInv = p.GetInventory(), cInv = c.GetInventory();
    // An inventory that is neither the player's nor the open container's has no counterpart.
    return of == pInv ? cInv : of == cInv ? pInv : null;
  }

  private static void MoveViaVanilla(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
  {
    if (gui == null || grid == null || item == null)
      return;
    // The Move modifier lets the game carry the item to the other inventory.
    Selected.Invoke(gui, new object[] { grid, item, pos, InventoryGrid.Modifier.Move });
  }
  private static void ClearDrag(InventoryGui gui)
  {
    // A null item and a null inventory clear the held stack.
    SetupDrag.Invoke(gui, new object[] { null, null, 1 });
  }

  private static void Place(InventoryGui gui, InventoryGrid grid, Vector2i pos, bool half)
  {
    ItemDrop.ItemData held = DragItem(gui);
    Inventory srcInv = DragInv(gui);
    Inventory dstInv = Inv(grid);
    if (held == null || srcInv == null || dstInv == null)
      return;
    // Dropping onto the held stack's own cell does nothing.
    if (dstInv == srcInv && held.m_gridPos == pos)
      return;

    ItemDrop.ItemData dest = dstInv.GetItemAt(pos.x, pos.y);
    // An occupied cell takes only the same type with room left, and no swap happens here.
    if (dest != null && (!held.IsSameType(dest) || dest.m_stack >= dest.m_shared.m_maxStackSize))
      return;

    // The selected amount is the drag amount, never more than the stack.
    int selected = Mathf.Min(DragAmount(gui), held.m_stack);
    // Half of 7 is 3, and half of 1 is still 1.
    int step = half ? Mathf.Max(1, selected / 2) : 1;
    // The step is capped by the room left, so a stack at 48 of 50 takes at most 2.
    if (dest != null)
      step = Mathf.Min(step, dest.m_shared.m_maxStackSize - dest.m_stack);
    if (selected <= 0 || step <= 0)
      return;

    int before = held.m_stack;
    // The drag amount is set to the step so the game's select drops exactly that many.
    DragAmount(gui) = step;
    Selected.Invoke(gui, new object[] { grid, dest, pos, InventoryGrid.Modifier.Select });
    // The moved count is read from the drop in the held stack. Example: selected 10, step 1, stack
    // 10 to 9 gives moved 1 and remaining 9.
    int moved = Mathf.Max(0, before - held.m_stack);
    int remaining = Mathf.Min(held.m_stack, selected - moved);
    // The rest stays held while the source still contains it. The drag is set up again if the game
    // let go of it.
    if (remaining > 0 && srcInv.ContainsItem(held))
    {
      if (DragItem(gui) == held)
        DragAmount(gui) = remaining;
      else
        SetupDrag.Invoke(gui, new object[] { held, srcInv, remaining });
    }
    else if (DragItem(gui) != null)
    {
      ClearDrag(gui);
    }
  }

  private static void FillHeld(InventoryGui gui)
  {
    ItemDrop.ItemData held = DragItem(gui);
    Inventory held_inv = DragInv(gui);
    Player player = Player.m_localPlayer;
    if (held == null || held_inv == null || player == null)
      return;

    // Fills from the held stack's own inventory first, then from the other open inventory.
    int before = held.m_stack;
    GatherIntoHeld(held_inv, held_inv, held);
    Inventory other = Other(gui, held_inv);
    if (other != null)
      GatherIntoHeld(held_inv, other, held);

    // A changed stack is held again in full; otherwise the drag amount is reset to the whole
    // stack.
    if (held.m_stack != before)
      SetupDrag.Invoke(gui, new object[] { held, held_inv, held.m_stack });
    else
      DragAmount(gui) = held.m_stack;
  }

  private static void GatherIntoHeld(Inventory target, Inventory from, ItemDrop.ItemData held)
  {
    if (target == null || from == null || held == null)
      return;
    // The loop walks a copy because moving items changes the inventory's list.
    foreach (ItemDrop.ItemData it in from.GetAllItems().ToArray())
    {
      // Room is recomputed after each merge, and the loop stops once the held stack is full.
      int space = held.m_shared.m_maxStackSize - held.m_stack;
      if (space <= 0)
        break;
      if (it == held || !held.IsSameType(it))
        continue;
      // Example: with 30 of 50 held and a stack of 25, 20 are moved onto the held stack's cell.
      int take = Mathf.Min(space, it.m_stack);
      target.MoveItemToThis(from, it, take, held.m_gridPos.x, held.m_gridPos.y);
    }
  }

  private static void Scroll(InventoryGui gui, ItemDrop.ItemData item, Inventory inv, bool down)
  {
    if (item == null || inv == null)
      return;
    Inventory other = Other(gui, inv);
    // This needs an open container on the other side.
    if (other == null || other == inv)
      return;

    if (down)
    {
      // Scrolling down moves one unit to the other inventory.
      bool held = DragItem(gui) == item;
      // A held stack with no amount selected moves nothing.
      if (held && DragAmount(gui) <= 0)
        return;
      ItemDrop.ItemData unit = item.Clone();
      unit.m_stack = 1;
      // The unit is added to the other side before the source loses it. If the other side is full,
      // scrolling stops here.
      if (!other.CanAddItem(unit, -1) || !other.AddItem(unit))
        return;
      if (!inv.RemoveItem(item, 1))
        return;
      PlayMoveSound(gui);
      if (held)
      {
        // One less is held. The drag ends when none is left or the item has left the inventory;
        // otherwise the amount stays within the stack.
        int amt = DragAmount(gui) - 1;
        if (amt <= 0 || !inv.ContainsItem(item))
          ClearDrag(gui);
        else
          DragAmount(gui) = Mathf.Min(amt, item.m_stack);
      }
    }
    else
    {
      // Scrolling up pulls one unit from the first matching stack of the other inventory.
      if (item.m_stack >= item.m_shared.m_maxStackSize)
        return;
      // Only the first matching stack gives up a unit, one per scroll step.
      foreach (ItemDrop.ItemData it in other.GetAllItems())
      {
        if (!item.IsSameType(it))
          continue;
        if (!other.RemoveItem(it, 1))
          return;
        // The stack is raised directly, so the inventory is reported through
        // StackifyPlugin.Changed.
        item.m_stack += 1;
        // A held stack's drag amount grows with it, never past the stack size.
        if (DragItem(gui) == item)
          DragAmount(gui) = Mathf.Min(item.m_stack, DragAmount(gui) + 1);
        StackifyPlugin.Changed(inv);
        PlayMoveSound(gui);
        return;
      }
    }
  }

  private static void PlayMoveSound(InventoryGui gui)
  {
    if (gui != null)
      _ = gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity);
  }

  private static bool Shift => ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift);
  private static bool Ctrl => ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl);
  /// <summary>
  /// Shift right click is left to the game while any of these keys is held.
  /// </summary>
  private static bool MovingWASD =>
    ZInput.GetKey(KeyCode.W) || ZInput.GetKey(KeyCode.A) || ZInput.GetKey(KeyCode.S) || ZInput.GetKey(KeyCode.D);

  private static bool Fav(ItemDrop.ItemData item, Inventory inv = null)
  {
    Player p = Player.m_localPlayer;
    if (p == null || item == null)
      return false;
    Favorites f = Favorites.For(p);
    // Item favourites count everywhere, while slot favourites count only in the player's
    // inventory.
    return f.IsItemFavorited(item.m_shared) ||
           (inv == p.GetInventory() && f.IsSlotFavorited(item.m_gridPos));
  }
}
