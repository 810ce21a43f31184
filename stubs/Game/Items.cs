// Stand-in for the game's items and inventories: a grid of item stacks with the game's rules for
// adding, removing and moving them. Only what the plug-in and the host use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i other) => this == other;
    public override bool Equals(object obj) => obj is Vector2i v && v == this;
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => $"({x},{y})";
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string s)
    {
        int hash = 5381;
        foreach (char c in s) hash = unchecked(hash * 33 ^ c);
        return hash;
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { Material = 1, Consumable = 2, OneHandedWeapon = 3, Ammo = 9, Trophy = 13, Tool = 19 }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        public bool IsSameType(ItemData other) => other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality;

        public bool IsEquipable() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.Tool;

        /// <summary>
        /// The tooltip here is only the name and the weight; the quality level, crafting flag,
        /// world level and quality switch are ignored, while the game builds the full item
        /// description from them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool showQuality = true)
            => $"{item.m_shared.m_name}\nWeight: {item.GetWeight(stackOverride):0.0}";
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private int m_width, m_height;

    /// <summary>
    /// The name and background sprite are dropped in this stub; the game's inventory keeps both.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    /// <summary>The grid grows, as another plug-in's extra rows do.</summary>
    public void SetHeight(int h)
    {
        m_height = h;
        Changed(true, true);
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int r = 0; r < m_height; r++)
        {
            int y = topFirst ? r : m_height - 1 - r;
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        }
        return new Vector2i(-1, -1);
    }

    private IEnumerable<ItemDrop.ItemData> PartStacks(ItemDrop.ItemData item) =>
        m_inventory.Where(i => i != item && i.IsSameType(item) && i.m_stack < i.m_shared.m_maxStackSize && i.m_customData.Count == 0 && item.m_customData.Count == 0);

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int free = m_width * m_height - m_inventory.Count(i => i.m_gridPos.y < m_height);
        int room = free * item.m_shared.m_maxStackSize + PartStacks(item).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        return room >= stack;
    }

    // Part stacks of the same item fill first, then an empty slot takes the rest; all or nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (ItemDrop.ItemData part in PartStacks(item).ToList())
        {
            int move = Math.Min(item.m_stack, part.m_shared.m_maxStackSize - part.m_stack);
            part.m_stack += move;
            item.m_stack -= move;
            if (item.m_stack == 0) break;
        }
        if (item.m_stack > 0)
        {
            item.m_gridPos = FindEmptySlot(item.IsEquipable());
            m_inventory.Add(item);
        }
        Changed(true, true);
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null)
        {
            if (!at.IsSameType(item) || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
            at.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        Changed(true, true);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item)) return false;
        Changed(true, true);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(true, true);
        return true;
    }

    /// <summary>The whole stack moves into this inventory, as far as it fits.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return AddItem(item);
    }

    /// <summary>Moves an amount onto the slot: an empty slot takes it, the same item merges; a whole stack moves itself within one inventory.</summary>
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at == item) return true;
        if (at != null && !at.IsSameType(item)) return false;
        amount = Math.Min(amount, item.m_stack);
        if (at != null) amount = Math.Min(amount, at.m_shared.m_maxStackSize - at.m_stack);
        if (amount <= 0) return false;
        if (at == null && amount == item.m_stack && fromInventory == this)
        {
            item.m_gridPos = new Vector2i(x, y);
            Changed(true, true);
            return true;
        }
        fromInventory.RemoveItem(item, amount);
        return AddItem(item, amount, x, y);
    }

    /// <summary>Every change ends here; the screen reads the inventory each frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool refreshGui, bool refreshWeight) { }
}
