using System;
using System.Collections.Generic;
using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using static SelroDor.Favorites;

namespace SelroDor;

// Sorts the player inventory or (all) nearby chests into categories or by weight.
internal static class Sorting
{
	internal enum Mode { Type, Weight }

	// The chest's grid while open.
	private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid = AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");

	// Item type -> category order.
	private static readonly int[] TypeToCategory = { 0, 2, 4, 7, 7, 8, 10, 10, 0, 6, 0, 10, 10, 1, 7, 7, 0, 10, 9, 7, 7, 3, 7, 5 };

	// Clients ask the chest owner to sort through this RPC.
	private const string RpcName = "WireStackify_RequestSort3";
	private static GameObject _moveSound;
	private static bool _moveSearched;

	// Sorts the player inventory, or the grid of the open chest.
	// true when anything was actually moved.
	internal static bool Run(bool chest, Mode mode)
	{
		InventoryGui gui = InventoryGui.instance;
		Player player = Player.m_localPlayer;
		if (gui == null || player == null || player.IsTeleporting())
			return false;

		try
		{
			if (!chest)
				return SortInventory(gui, player, mode);

			Container open = StackifyPlugin.CurrentContainer(gui);
			return open != null && SortChest(gui, open, mode);
		}
		catch (Exception e)
		{
			StackifyPlugin.Log.LogWarning("Sorting failed: " + e);
			return false;
		}
	}

	// Sorts the player inventory and all nearby chests. Returns how many items were moved.
	internal static int RunAll(IEnumerable<Container> chests, Mode mode)
	{
		InventoryGui gui = InventoryGui.instance;
		Player player = Player.m_localPlayer;
		if (gui == null || player == null || player.IsTeleporting())
			return 0;

		int moved = 0;
		try
		{
			StackifyPlugin.DropDragItem();

			Inventory inv = player.GetInventory();
			List<ItemDrop.ItemData> movedPlayer = Sort(inv, Favorites.For(player), StackifyPlugin.MainRows(inv, player), mode);
			moved += movedPlayer.Count;
			if (movedPlayer.Count > 0)
				StackifyEffects.Runner.Get().StartCoroutine(Ripple(gui.m_playerGrid, movedPlayer));

			Container openChest = StackifyPlugin.CurrentContainer(gui);

			foreach (Container chest in chests)
			{
				if (chest == null)
					continue;
				ZNetView netView = NearbyChests.NView(chest);
				if (netView == null || !netView.IsValid())
					continue;

				// Owned chests, or all chests when HasMuc is set, are sorted here directly; any
				// other chest is sent to its owner, and its moves aren't counted.
				if (StackifyPlugin.HasMuc || netView.IsOwner())
				{
					Inventory chestInv = chest.GetInventory();
					// chests don't have the favorite hotbar slots
					List<ItemDrop.ItemData> movedChest = Sort(chestInv, null, chestInv.GetHeight(), mode, Favorites.For(player));
					moved += movedChest.Count;

					// Only the open chest has a visible grid to animate.
					if (movedChest.Count > 0 && chest == openChest)
						StackifyEffects.Runner.Get().StartCoroutine(Ripple(ContainerGrid(gui), movedChest));
				}
				else
					netView.InvokeRPC(RpcName, (int) mode);
			}
		}
		catch (Exception e)
		{
			StackifyPlugin.Log.LogWarning("Sorting failed: " + e);
		}

		// The ripples were already started per grid above, so only the sound plays here.
		if (moved > 0) Feedback(null, null);
		return moved;
	}

	private static bool SortInventory(InventoryGui gui, Player player, Mode mode)
	{
		StackifyPlugin.DropDragItem();

		Inventory inv = player.GetInventory();
		List<ItemDrop.ItemData> moved = Sort(inv, Favorites.For(player), StackifyPlugin.MainRows(inv, player), mode);
		Feedback(gui.m_playerGrid, moved);
		return moved.Count > 0;
	}

	private static bool SortChest(InventoryGui gui, Container chest, Mode mode)
	{
		StackifyPlugin.DropDragItem();

		ZNetView netView = NearbyChests.NView(chest);
		if (netView == null || !netView.IsValid())
			return false;

		if (StackifyPlugin.HasMuc || netView.IsOwner())
		{
			List<ItemDrop.ItemData> moved = Sort(chest.GetInventory(), null, chest.GetInventory().GetHeight(), mode, inContainer: Player.m_localPlayer != null ? Favorites.For(Player.m_localPlayer) : null);
			Feedback(ContainerGrid(gui), moved);
			return moved.Count > 0;
		}

		// A remote sort can't report what moved, so true is returned and only the sound plays.
		netView.InvokeRPC(RpcName, (int) mode);
		Feedback(null, null);
		return true;
	}

	// Sorts one inventory grid. Returns the items that ended up somewhere else.
	// Favorite items and slots are left where they are, as is the hotbar row unless
	// SortHotbar is on. inContainer orders favorite items to the front.
	// Items below the given number of rows aren't touched.
	private static List<ItemDrop.ItemData> Sort(Inventory inv, Favorites favorites, int rows, Mode mode, Favorites inContainer = null)
	{
		// With no favorites (chests) there is no hotbar to protect, so row 0 is always treated as
		// sortable.
		bool sortHotbar = favorites is null || StackifyPlugin.SortHotbar.Value;

		List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
		HashSet<Vector2i> kept = new HashSet<Vector2i>();
		foreach (ItemDrop.ItemData item in inv.GetAllItems())
		{
			bool inRows = item.m_gridPos.y < rows;
			// An item is sorted only inside the given rows and, with favorites, when neither its
			// item nor its slot is favorited; hotbar-row items (y == 0) stay put unless hotbar
			// sorting is on. Everything else keeps its slot and blocks that slot for placement.
			if (inRows && (favorites is null || (!favorites.IsItemFavorited(item.m_shared) && (item.m_gridPos.y > 0 || sortHotbar) && !favorites.IsSlotFavorited(item.m_gridPos))))
				items.Add(item);
			else
				kept.Add(item.m_gridPos);
		}

		// where each item was before sorting
		Dictionary<ItemDrop.ItemData, Vector2i> before = new Dictionary<ItemDrop.ItemData, Vector2i>();
		// Positions are captured before merging and sorting, so that moved items can be told apart
		// from ones that landed back on their own slot.
		foreach (ItemDrop.ItemData item in items)
			before[item] = item.m_gridPos;

		List<ItemDrop.ItemData> merged = new List<ItemDrop.ItemData>();
		// Merging runs before sorting, so emptied stacks are already gone from items and don't
		// take a slot.
		if (StackifyPlugin.SortMergeStacks.Value)
			MergeStacks(items, inv, merged);

		Comparison<ItemDrop.ItemData> order = mode == Mode.Weight ? WeightOrder : TypeOrder;
		if (inContainer is null)
			items.Sort(order);
		else
		{
			// favorites first, then the same category/weight/name order
			items.Sort((a, b) =>
			{
				// Favorited items compare as true > false with b before a, so favorites sort ahead
				// of the rest; ties fall back to the normal category/weight/name order.
				int fav = inContainer.IsItemFavorited(b.m_shared).CompareTo(inContainer.IsItemFavorited(a.m_shared));
				return fav != 0 ? fav : order(a, b);
			});
		}

		List<Vector2i> slots = Slots(inv, rows, sortHotbar, favorites, kept);
		// Items past the number of free slots keep their old position; with as many slots as
		// items, every item gets one.
		for (int i = 0; i < items.Count && i < slots.Count; i++)
			items[i].m_gridPos = slots[i];

		List<ItemDrop.ItemData> moved = new List<ItemDrop.ItemData>();
		foreach (ItemDrop.ItemData item in items)
			if (before[item] != item.m_gridPos)
				moved.Add(item);
		// Merged-away items count as moved even though they no longer exist in the grid; their
		// stack is 0, so Ripple skips their icon.
		moved.AddRange(merged);

		if (moved.Count > 0)
			StackifyPlugin.Changed(inv);
		return moved;
	}

	// All free, non-favorite slots, starting with the bottom row. Without hotbar, the
	// hotbar row isn't part of the slots.
	private static List<Vector2i> Slots(Inventory inv, int rows, bool hotbar, Favorites favorites, HashSet<Vector2i> kept)
	{
		int width = inv.GetWidth();
		int firstRow = hotbar ? 0 : 1;

		// the bottom row comes first, so filling starts there
		List<Vector2i> all = new List<Vector2i>();
		// Rows are walked from rows - 1 down to firstRow, so with 4 rows and the hotbar excluded
		// the order is row 3, row 2, row 1.
		for (int y = rows - 1; y >= firstRow; y--)
			for (int x = 0; x < width; x++)
				all.Add(new Vector2i(x, y));

		List<Vector2i> slots = new List<Vector2i>(all.Count);
		foreach (Vector2i pos in all)
		{
			if (kept.Contains(pos)) continue;
			if (favorites is not null && favorites.IsSlotFavorited(pos)) continue;
			slots.Add(pos);
		}

		return slots;
	}

	// Merges all partial stacks of the same item and quality. This can change the number
	// of items, so anything without a stack left is collected into merged.
	// The emptied items are removed from the inventory, so no second stack ends up on the same slot.
	private static void MergeStacks(List<ItemDrop.ItemData> items, Inventory inv, List<ItemDrop.ItemData> merged)
	{
		Dictionary<string, List<ItemDrop.ItemData>> groups = new Dictionary<string, List<ItemDrop.ItemData>>();
		foreach (ItemDrop.ItemData item in items)
		{
			// Full stacks and items with custom data never join a group, so they keep their exact
			// stack.
			if (item.m_stack >= item.m_shared.m_maxStackSize) continue;
			if (item.m_customData is { Count: > 0 }) continue; // items with custom data aren't merged
			// Grouping is by name and quality, so the same item at quality 1 and 2 is never
			// merged.
			string key = item.m_shared.m_name + "|" + item.m_quality;
			if (!groups.TryGetValue(key, out List<ItemDrop.ItemData> group))
				groups[key] = group = new List<ItemDrop.ItemData>();
			group.Add(item);
		}

		foreach (List<ItemDrop.ItemData> group in groups.Values)
		{
			if (group.Count < 2) continue;

			// The total is poured back into the group in order: with max 50 and stacks 30, 30 and
			// 10, the result is 50, 20 and 0, and the last one is removed.
			int total = 0;
			foreach (ItemDrop.ItemData item in group) total += item.m_stack;
			int max = group[0].m_shared.m_maxStackSize;

			foreach (ItemDrop.ItemData item in group)
			{
				if (total <= 0)
				{
					item.m_stack = 0;
					inv.RemoveItem(item);
					// Removing from items while iterating the group list is fine because the loop
					// walks group, not items.
					items.Remove(item);
					merged.Add(item);
					continue;
				}

				item.m_stack = Math.Min(max, total);
				total -= item.m_stack;
			}
		}
	}

	// moved == null when the moved items aren't known (several chests or a remote one).
	private static void Feedback(InventoryGrid grid, List<ItemDrop.ItemData> moved)
	{
		InventoryGui gui = InventoryGui.instance;
		if (gui == null || Player.m_localPlayer == null) return;
		// clicked sort with nothing to move doesn't play anything
		if (moved is { Count: 0 }) return;

		GameObject move = MoveSound(gui);
		StackifyEffects.Runner.Get().StartCoroutine(Actions.After(Actions.ResultDelay, () => StackifyEffects.PlayUi(move, 1f)));

		if (moved is not null)
			StackifyEffects.Runner.Get().StartCoroutine(Ripple(grid, moved));
	}

	// The game's own item move sound, taken from the move item effects or else from the loaded prefabs.
	private static GameObject MoveSound(InventoryGui gui)
	{
		// _moveSearched stops a full prefab search on every sort once the sound was not found.
		if (_moveSound != null || _moveSearched) return _moveSound;
		_moveSearched = true;

		if (gui.m_moveItemEffects?.m_effectPrefabs is { } effects)
			foreach (EffectList.EffectData effect in effects)
				if (effect is not null && effect.m_prefab != null && effect.m_prefab.name == "sfx_gui_moveitem")
					return _moveSound = effect.m_prefab;

		// Only root objects are taken, so an instance playing in the scene isn't picked over the
		// prefab.
		foreach (ZSFX sfx in Resources.FindObjectsOfTypeAll<ZSFX>())
			if (sfx != null && sfx.gameObject.name == "sfx_gui_moveitem" && sfx.transform.parent == null)
				return _moveSound = sfx.gameObject;

		StackifyPlugin.Log.LogWarning("Couldn't find the game's item move sound.");
		return null;
	}

	// The moved icons pop in one after another. The icons are looked up by the items' new slots.
	private static IEnumerator Ripple(InventoryGrid grid, List<ItemDrop.ItemData> moved)
	{
		int n = moved.Count;
		if (n == 0) yield break;

		// the whole ripple takes at most about half a second
		float delay = Mathf.Min(0.03f, 0.5f / n);
		float[] startAt = new float[n];
		for (int i = 1; i < n; i++)
			startAt[i] = startAt[i - 1] + delay * UnityEngine.Random.Range(0.6f, 1.4f);

		List<RectTransform> icons = new List<RectTransform>(n);
		List<InventoryElement> elements = grid != null ? GridElements(grid) : null;
		Inventory gridInv = grid != null ? GridInventory(grid) : null;
		int width = gridInv?.GetWidth() ?? 0;
		foreach (ItemDrop.ItemData item in moved)
		{
			RectTransform icon = null;
			if (elements is not null && gridInv is not null && item.m_stack > 0)
			{
				// Grid elements are laid out row by row, so the index is y * width + x;
				// out-of-range or missing elements get no animation.
				int index = item.m_gridPos.y * width + item.m_gridPos.x;
				if (index >= 0 && index < elements.Count && elements[index] != null && elements[index].m_icon != null)
					icon = elements[index].m_icon.rectTransform;
			}
			icons.Add(icon);
		}

		float end = startAt[n - 1] + 0.22f;
		// Unscaled time keeps the animation running when the game is paused or slowed.
		for (float t = 0; t < end; t += Time.unscaledDeltaTime)
		{
			for (int i = 0; i < n; i++)
			{
				if (icons[i] == null) continue;
				float local = Mathf.Clamp01((t - startAt[i]) / 0.22f);
				float scale;
				if (local <= 0f)
					scale = 0.82f; // not started yet
				else
				{
					// At local 0 this gives 0.82, then a small overshoot above 1, ending at
					// exactly 1 when local reaches 1.
					scale = 1f + Mathf.Sin(local * Mathf.PI) * 0.12f * (1f - local) - (1f - local) * (1f - local) * 0.18f;
				}
				icons[i].localScale = new Vector3(scale, scale, 1f);
			}
			yield return null;
		}

		// make sure all icons end at their normal size
		foreach (RectTransform icon in icons)
			if (icon != null) icon.localScale = Vector3.one;
	}

	// Category order first, then name, then higher quality and bigger stacks first,
	// so the result always ends up in the same order.
	private static int TypeOrder(ItemDrop.ItemData a, ItemDrop.ItemData b)
	{
		int cmp = TypeGroup(a).CompareTo(TypeGroup(b));
		if (cmp == 0) cmp = string.CompareOrdinal(a.m_shared.m_name, b.m_shared.m_name);
		if (cmp == 0) cmp = -a.m_quality.CompareTo(b.m_quality);
		if (cmp == 0) cmp = -a.m_stack.CompareTo(b.m_stack);
		return cmp;
	}

	private static int WeightOrder(ItemDrop.ItemData a, ItemDrop.ItemData b)
	{
		// heaviest first, then the type order
		int cmp = -a.GetWeight().CompareTo(b.GetWeight());
		return cmp != 0 ? cmp : TypeOrder(a, b);
	}

	// The category of the item type; unknown types use their own number.
	private static int TypeGroup(ItemDrop.ItemData item)
	{
		int type = (int) item.m_shared.m_itemType;
		// Types outside the table use their own number, so they sort after most known categories
		// but in a stable order.
		return type >= 0 && type < TypeToCategory.Length ? TypeToCategory[type] : type;
	}

	// Lets the chest owner sort on request of other clients.
	[HarmonyPatch(typeof(Container), "Awake")]
	private static class RpcPatch
	{
		private static void Postfix(Container __instance)
		{
			ZNetView netView = NearbyChests.NView(__instance);
			if (netView == null || netView.GetZDO() is null)
				return;

			Container chest = __instance;
			netView.Register<int>(RpcName, (sender, mode) =>
			{
				ZNetView owner = NearbyChests.NView(chest);
				// Ownership is checked again when the request arrives, since it may have passed to
				// someone else since the sender looked.
				if (owner != null && owner.IsOwner())
					Sort(chest.GetInventory(), null, chest.GetInventory().GetHeight(), (Mode) mode);
			});
		}
	}
}
