/*
 * Sets up the plugin: Awake stores the instance and logger, binds every setting into the static
 * ConfigEntry fields the rest of the mod reads, and only then applies all Harmony patches in the
 * assembly, which OnDestroy removes again. Binding runs in display order, with a few settings
 * carried over from other keys or reset when they still hold fixed values. The rest are shared
 * helpers: delegates into private game members built once when the type loads, cached checks for
 * other loaded plugins, a row limit for the player's inventory, a slot order comparison and a
 * key-held test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace SelroDor;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class StackifyPlugin : BaseUnityPlugin
{
    /// <summary>
    /// The GUID is also the Harmony ID, so UnpatchAll in OnDestroy removes only the patches made
    /// under it.
    /// </summary>
    public const string PluginGuid = "fenlaren.valheim.stackify";
    public const string PluginName = "Wire's Stackify";
    public const string PluginVersion = "0.1.8";

    /// <summary>
    /// Set in Awake; null before the plugin has woken.
    /// </summary>
    internal static StackifyPlugin Instance;
    internal static new BepInEx.Logging.ManualLogSource Log;
    private Harmony _harmony;
    /// <summary>
    /// Display sort key for the next bound setting: the first gets 1000, the second 990, and so on,
    /// so the descending sort shows settings in the order BindConfig binds them.
    /// </summary>
    private int _order = 1000;

    /// <summary>
    /// Passed as the tag of each ConfigDescription; only Order is set, from _order.
    /// </summary>
    private sealed class ConfigurationManagerAttributes
    {
        public int Order { get; set; }
    }

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        // Settings are bound before patching, so the static entries are already set when any
        // patched method runs.
        BindConfig();
        _harmony = new Harmony(PluginGuid);
        // PatchAll picks up every [HarmonyPatch] class in this assembly, nested private ones
        // included, such as those in PickupSlots.
        _harmony.PatchAll(typeof(StackifyPlugin).Assembly);
        Logger.LogInfo($"{PluginName} {PluginVersion} loaded.");
    }

    private void OnDestroy()
    {
        // The null check covers an Awake that failed before _harmony was created.
        _harmony?.UnpatchAll(_harmony.Id);
    }

    /// <summary>
    /// A null range leaves the value unrestricted; each call uses up one order slot.
    /// </summary>
    private ConfigEntry<T> Bind<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
    {
        // Config Manager sorts descending
        ConfigEntry<T> entry = Config.Bind(section, key, value,
            new ConfigDescription(description, range, new ConfigurationManagerAttributes { Order = _order }));
        _order -= 10;
        return entry;
    }

    // Bind under a new name falls back to old saved settings if there are any
    private void Renamed<T>(ConfigEntry<T> entry, string oldSection, string oldKey)
    {
        // Any exception, from the reflection or from parsing the saved text, only logs a warning,
        // and the entry keeps the value Bind gave it.
        try
        {
            // OrphanedEntries holds values read from the file whose definitions no bound entry
            // claims; the property is non-public, hence AccessTools, and the ?. yields null if it
            // isn't found.
            Dictionary<ConfigDefinition, string> orphaned =
                AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(Config) as Dictionary<ConfigDefinition, string>;
            if (orphaned == null)
            {
                return;
            }
            ConfigDefinition oldDefinition = new(oldSection, oldKey);
            // No saved value under that section and key: the entry keeps what Bind loaded.
            if (!orphaned.TryGetValue(oldDefinition, out string saved))
            {
                return;
            }
            // Runs after Bind, so if the file holds both keys, the value under oldSection/oldKey
            // replaces the one under the new key.
            entry.SetSerializedValue(saved);
            // Removing it before Save keeps the old key out of the rewritten file, so on later
            // launches there is nothing to carry over and only the new key remains.
            orphaned.Remove(oldDefinition);
            Config.Save();
        }
        catch (Exception e)
        {
            Log.LogWarning($"Couldn't carry over {oldKey}: {e.Message}");
        }
    }

    /// <summary>
    /// Read throughout the mod; all are null until BindConfig has run.
    /// </summary>
    internal static ConfigEntry<StackAction> LeftClick, RightClick, MiddleClick, ShiftLeftClick, ShiftRightClick, ShiftMiddleClick;
    internal static ConfigEntry<StackAction> PanelMiddleClick, PanelShiftMiddleClick;
    internal static ConfigEntry<bool> DropOnPouch, HoverPreview;
    internal static ConfigEntry<float> QuickStackRange;
    internal static ConfigEntry<bool> QuickStackHotbar, TrophiesTogether, HoldToStack;
    internal static ConfigEntry<float> RestockRange;
    internal static ConfigEntry<bool> RestockHotbar, RestockOnlyAmmoAndFood, RestockOnlyFavorites;
    internal static ConfigEntry<int> RestockLimitAmmo, RestockLimitConsumables, RestockLimitGeneral;
    internal static ConfigEntry<bool> MultiplayerWithoutMuc, NonPhysicalContainers, NonPlayerBuilt, QuietChests;
    internal static ConfigEntry<KeyboardShortcut> FavoriteKey1, FavoriteKey2;
    internal static ConfigEntry<Color> ColorItem, ColorSlot;
    internal static ConfigEntry<bool> FavoriteTooltip;
    internal static ConfigEntry<bool> SortHotbar, SortMergeStacks;

    private const string SecControls = "00 - Controls";
    private const string SecStack = "01 - Quick Stacking";
    private const string SecRestock = "02 - Restocking";
    private const string SecNearby = "03 - Nearby Containers";
    /// <summary>
    /// Section under which Renamed looks for the four nearby-container settings.
    /// </summary>
    private const string OldSecNearby = "03 - Nearby Chests";
    private const string SecFavorites = "04 - Favoriting";
    private const string SecSort = "05 - Sorting";

    private void BindConfig()
    {
        // The six pouch clicks are bound together and first, so MigrateControls can read all of
        // them.
        LeftClick = Bind(SecControls, "Left click", StackAction.QuickStack, "What left clicking a pouch does. Sort, SortByWeight, QuickStack, Restock, QuickStackAndRestock, Everything (quick stack, restock, then sort your inventory and every container used) or None.");
        RightClick = Bind(SecControls, "Right click", StackAction.None, "What right clicking a pouch does. Sort, SortByWeight, QuickStack, Restock, QuickStackAndRestock, Everything (quick stack, restock, then sort your inventory and every container used) or None.");
        MiddleClick = Bind(SecControls, "Middle click", StackAction.Sort, "What middle clicking a pouch does. Sort, SortByWeight, QuickStack, Restock, QuickStackAndRestock, Everything (quick stack, restock, then sort your inventory and every container used) or None.");
        ShiftLeftClick = Bind(SecControls, "Shift + left click", StackAction.Restock, "What shift + left clicking a pouch does. Sort, SortByWeight, QuickStack, Restock, QuickStackAndRestock, Everything (quick stack, restock, then sort your inventory and every container used) or None.");
        ShiftRightClick = Bind(SecControls, "Shift + right click", StackAction.Everything, "What shift + right clicking a pouch does. Sort, SortByWeight, QuickStack, Restock, QuickStackAndRestock, Everything (quick stack, restock, then sort your inventory and every container used) or None.");
        ShiftMiddleClick = Bind(SecControls, "Shift + middle click", StackAction.SortByWeight, "What shift + middle clicking a pouch does. Sort, SortByWeight, QuickStack, Restock, QuickStackAndRestock, Everything (quick stack, restock, then sort your inventory and every container used) or None.");
        PanelMiddleClick = Bind(SecControls, "Middle click on a panel", StackAction.Sort, "What middle clicking your inventory or an open container does, for that one. Counts almost anywhere on screen: with a container open, the top part is your inventory and the bottom part the container; not over other windows. Sort, SortByWeight, QuickStack, Restock, QuickStackAndRestock, Everything (quick stack, restock, then sort your inventory and every container used) or None.");
        PanelShiftMiddleClick = Bind(SecControls, "Shift + middle click on a panel", StackAction.SortByWeight, "The same with shift held. Sort, SortByWeight, QuickStack, Restock, QuickStackAndRestock, Everything (quick stack, restock, then sort your inventory and every container used) or None.");
        // Must come after all six click entries are bound, since it reads and may overwrite each
        // of them.
        MigrateControls();

        DropOnPouch = Bind(SecControls, "Drop items on the pouch", true, "Holding an item, click your pouch to quick stack every stack of it into the open and nearby containers, or a container's pouch to top up your stacks of it from that container.");
        HoverPreview = Bind(SecControls, "Hover preview", true, "Hovering a pouch rings the stacks a quick stack (yellow, outer ring) or restock (blue, inner ring) would move, and shows the counts in its tooltip.");

        // Clamped to 0–50 meters; both ranges work the same way.
        QuickStackRange = Bind(SecStack, "Range", 10f, "How far away, in meters, a container can be. 0: only the container you have open.", new AcceptableValueRange<float>(0f, 50f));
        QuickStackHotbar = Bind(SecStack, "Include hotbar", false, "Items on your hotbar can be quick stacked too.");
        TrophiesTogether = Bind(SecStack, "Trophies together", false, "All trophies go into a container that already holds any trophy, not only the same one.");
        HoldToStack = Bind(SecStack, "Place stacks uses quick stack", true, "The game's Place stacks (button and holding the use key on a container) works like quick stacking into that container, so favorites and the hotbar are left alone.");

        RestockRange = Bind(SecRestock, "Range", 10f, "How far away, in meters, a container can be. 0: only the container you have open.", new AcceptableValueRange<float>(0f, 50f));
        RestockHotbar = Bind(SecRestock, "Include hotbar", false, "Stacks on your hotbar are topped up too.");
        RestockOnlyAmmoAndFood = Bind(SecRestock, "Only ammo and consumables", true, "Only arrows, bolts and the like, and food, meads and other consumables are topped up.");
        RestockOnlyFavorites = Bind(SecRestock, "Only favorites", false, "Only favorited items and items in favorited slots are topped up.");
        // 0 means no limit of its own, falling back as the description says.
        RestockLimitAmmo = Bind(SecRestock, "Stack limit for ammo", 0, "Ammo is topped up to this many at most. 0: the general limit, or a full stack.", new AcceptableValueRange<int>(0, 1000));
        RestockLimitConsumables = Bind(SecRestock, "Stack limit for consumables", 0, "Consumables are topped up to this many at most. 0: the general limit, or a full stack.", new AcceptableValueRange<int>(0, 1000));
        RestockLimitGeneral = Bind(SecRestock, "Stack limit", 0, "Everything else is topped up to this many at most. 0: a full stack.", new AcceptableValueRange<int>(0, 1000));

        MultiplayerWithoutMuc = Bind(SecNearby, "Nearby containers in multiplayer", false, "Use nearby containers in multiplayer even without Multi User Chest. Without it, two players using the same container at once can lose items. With Multi User Chest installed this is always allowed. Single player always uses nearby containers.");
        // Each Renamed call comes right after its Bind because it writes into the entry Bind
        // returned.
        Renamed(MultiplayerWithoutMuc, OldSecNearby, "Nearby chests in multiplayer");
        NonPhysicalContainers = Bind(SecNearby, "Carts, ships and other containers", true, "Containers that aren't a building piece (carts and ships, for example) count as nearby containers.");
        Renamed(NonPhysicalContainers, OldSecNearby, "Containers without a chest");
        NonPlayerBuilt = Bind(SecNearby, "Containers not built by players", false, "Containers you find in the world (dungeons, villages) count as nearby containers.");
        Renamed(NonPlayerBuilt, OldSecNearby, "Chests not built by players");
        QuietChests = Bind(SecNearby, "Quiet containers", true, "Nearby containers you quick stack into or restock from don't open and close for other players. You still hear each container you used.");
        Renamed(QuietChests, OldSecNearby, "Quiet chests");

        FavoriteKey1 = Bind(SecFavorites, "Favorite key", new KeyboardShortcut(KeyCode.LeftAlt), "Hold and left click an item, in your inventory or a container, to favorite it (every item of that kind); right click a slot in your inventory to favorite the slot. Favorites are never quick stacked.");
        FavoriteKey2 = Bind(SecFavorites, "Second favorite key", new KeyboardShortcut(KeyCode.RightAlt), "Works the same as Favorite key.");
        ColorItem = Bind(SecFavorites, "Favorite item frame color", new Color(0.729f, 0.494f, 0.306f), "Frame around a favorited item (every item of that kind).");
        ColorSlot = Bind(SecFavorites, "Favorite slot frame color", new Color(0.824f, 0.671f, 0.549f), "Frame around a favorited slot. A favorited item in a favorited slot shows both frames, the slot's outside.");
        // A slot color still at the old default takes the new default
        Color oldDefault = new(0.573f, 0.357f, 0.239f);
        // Each of r, g and b must be within 0.01 of the compared color, so a value that lost some
        // precision when written to text still matches; alpha is not compared.
        if (Mathf.Abs(ColorSlot.Value.r - oldDefault.r) < 0.01f && Mathf.Abs(ColorSlot.Value.g - oldDefault.g) < 0.01f && Mathf.Abs(ColorSlot.Value.b - oldDefault.b) < 0.01f)
        {
            // DefaultValue is typed object, hence the cast; setting Value also fires
            // SettingChanged, but the handlers are only attached at the end of BindConfig.
            ColorSlot.Value = (Color)ColorSlot.DefaultValue;
        }
        FavoriteTooltip = Bind(SecFavorites, "Tooltip line", true, "Favorited items say so in their tooltip.");
        SortHotbar = Bind(SecSort, "Include hotbar", false, "Your hotbar is sorted too.");
        SortMergeStacks = Bind(SecSort, "Merge stacks", true, "Part stacks of the same item are put together.");

        // Attached last, so the color assignment above doesn't trigger them; any later color
        // change calls Favorites.MarkDirty.
        ColorItem.SettingChanged += (s, e) => Favorites.MarkDirty();
        ColorSlot.SettingChanged += (s, e) => Favorites.MarkDirty();
    }

    // Controls still set to the old defaults take the new defaults
    private static void MigrateControls()
    {
        // All six must match at once; if even one was changed, say Right click set to None, every
        // click keeps its current value.
        if (LeftClick.Value == StackAction.Sort &&
            RightClick.Value == StackAction.QuickStack &&
            MiddleClick.Value == StackAction.Restock &&
            ShiftLeftClick.Value == StackAction.QuickStackAndRestock &&
            ShiftRightClick.Value == StackAction.QuickStackAndRestock &&
            ShiftMiddleClick.Value == StackAction.QuickStackAndRestock)
        {
            foreach (ConfigEntry<StackAction> entry in new[] { LeftClick, RightClick, MiddleClick, ShiftLeftClick, ShiftRightClick, ShiftMiddleClick })
            {
                // Resets each of the six to the default passed to Bind; the cast unboxes
                // DefaultValue.
                entry.Value = (StackAction)entry.DefaultValue;
            }
        }
    }

    /// <summary>
    /// FieldRef delegates read and write the private InventoryGui fields directly; they are built
    /// once when the type loads, not on each use.
    /// </summary>
    internal static readonly AccessTools.FieldRef<InventoryGui, Container> CurrentContainer =
        AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
    internal static readonly AccessTools.FieldRef<InventoryGui, GameObject> DragGo =
        AccessTools.FieldRefAccess<InventoryGui, GameObject>("m_dragGo");
    /// <summary>
    /// An open instance delegate: the first argument is the InventoryGui the method runs on.
    /// </summary>
    private static readonly Action<InventoryGui, ItemDrop.ItemData, Inventory, int> SetupDragItem =
        AccessTools.MethodDelegate<Action<InventoryGui, ItemDrop.ItemData, Inventory, int>>(
            AccessTools.Method(typeof(InventoryGui), "SetupDragItem"));
    /// <summary>
    /// Calls the private Inventory.Changed(bool, bool); the wrapper Changed below always passes
    /// false for both.
    /// </summary>
    private static readonly Action<Inventory, bool, bool> InventoryChanged =
        AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(
            AccessTools.Method(typeof(Inventory), "Changed"));

    /// <summary>
    /// Looked up in the loaded plugin list on first read and cached, so a plugin that registers
    /// later isn't seen.
    /// </summary>
    internal static bool HasMuc => _hasMuc ??= Chainloader.PluginInfos.ContainsKey("com.examplemaker.valheim.MultiUserChest");
    private static bool? _hasMuc;
    private static bool? _hasEaqs;

    // With Equipment and Quick Slots installed, only the first four rows of the player's inventory count
    internal static int MainRows(Inventory inv, Player player)
    {
        // Cached the same way as HasMuc, on the first call.
        _hasEaqs ??= Chainloader.PluginInfos.ContainsKey("examplemaker.mods.equipmentandquickslots");
        int rows = inv.GetHeight();
        // Example: a 6-row player inventory with that plugin loaded gives 4; a container, or any
        // inventory without it, gives its full height, and Min leaves a height under 4 unchanged.
        // PickupSlots scans only these rows.
        return _hasEaqs.Value && player != null && inv == player.GetInventory() ? Mathf.Min(rows, 4) : rows;
    }

    /// <summary>
    /// Passing a null item to SetupDragItem clears whatever is being dragged; without an
    /// InventoryGui nothing happens.
    /// </summary>
    internal static void DropDragItem()
    {
        if (InventoryGui.instance != null)
        {
            SetupDragItem(InventoryGui.instance, null, null, 0);
        }
    }

    internal static void Changed(Inventory inv)
    {
        InventoryChanged(inv, false, false);
    }

    // Bottom rows first, left to right within a row
    internal static int CompareSlotOrder(Vector2i a, Vector2i b)
    {
        // Higher y sorts first: a=(3,2), b=(0,1) gives -(2.CompareTo(1)) = -1, so a comes first;
        // equal y falls through to ascending x.
        int rows = -a.y.CompareTo(b.y);
        return rows != 0 ? rows : a.x.CompareTo(b.x);
    }

    internal static bool Held(KeyboardShortcut k)
    {
        // A shortcut with no main key never counts as held; with no modifiers, All is true, so
        // only the main key is checked.
        return k.MainKey != KeyCode.None && Input.GetKey(k.MainKey) && k.Modifiers.All(Input.GetKey);
    }
}
