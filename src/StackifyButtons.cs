using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SelroDor;

// Adds two buttons to the inventory panel: one cloned from the armour display for the player's
// inventory, one cloned from the container weight display for the open container. Each shows the
// trader's pouch, opens it when a click with a held item would act, and flashes it when an action
// ran. Hovering shows a tooltip with the bindings and a preview of what a click would move.
internal static class StackifyButtons
{
    private const string Name = "NorveRo";
    private const string Topic = "Stackify";
    private const string ChestTopic = "Stackify (Container)";

    // The trader's map icon is the base pouch; the open and closed sprites are loaded from the
    // embedded assets once and fall back to it.
    private static bool _openInv;
    private static bool _openChest;
    private static Sprite _pouch;
    private static Sprite _open;
    private static Sprite _closed;
    private static bool _openTried;
    private static bool _closedTried;

    private static bool _flashInv;
    private static bool _flashChest;
    private static int _flashToken; // a newer flash cancels the end-of-flash revert

    private static RectTransform _tooltipAnchor;
    private static bool _hovering;
    private static bool _hoverChest;

    private static TMP_Text _invCount;
    private static TMP_Text _chestCount;
    private const float FlashTime = 0.7f;

    // Inventory changes while hovering are coalesced into one refresh at the end of the frame;
    // the watch re-checks the preview every WatchSeconds while the cursor is on a button.
    private static bool _refreshQueued;
    private const float WatchSeconds = 0.1f;
    private static bool _watching;
    private static List<Vector2i> _shownStack;
    private static List<Vector2i> _shownRestock;

    // The grabbed item, or null when nothing is held or dropping on the pouch is turned off.
    private static ItemDrop.ItemData Holding(InventoryGui gui)
    {
        return gui != null && StackifyPlugin.DropOnPouch.Value &&
               StackifyPlugin.DragGo.Invoke(gui) != null
            ? DragItem.Invoke(gui)
            : null;
    }

    internal static void Feedback(StackifyEffects.Kind kind, int count, bool chest)
    {
        if (count <= 0)
        {
            return;
        }

        ButtonFeel.Result(kind, count, chest);
        Flash(chest);
    }

    internal static void Enter(bool chest)
    {
        _hovering = true;
        _hoverChest = chest;
        StartWatch();
        ButtonFeel.Hover(chest, true);
        RefreshHover();
    }

    // Only the side that is hovered ends the hover.
    internal static void Exit(bool chest)
    {
        // Entering the other button already moved the hover there, so a late exit from the first
        // button must not end it.
        if (!_hovering || _hoverChest != chest)
        {
            return;
        }

        _hovering = false;
        ButtonFeel.Hover(chest, false);
        Favorites.ClearPreview();
    }

    // While hovering, the tooltip lists what a click would do right now, and the slots that
    // would move are highlighted.
    internal static void RefreshHover()
    {
        if (!_hovering)
        {
            return;
        }

        var p = Player.m_localPlayer;
        // Every added line leads with its own "\n"; with the preview off the default tip stays.
        var extra = "";
        if (p != null && StackifyPlugin.HoverPreview.Value)
        {
            try
            {
                var held = Holding(InventoryGui.instance);
                var quickN = 0;
                // A held item over the container button only restocks into the open container.
                var ownGrid = held != null && _hoverChest;
                var quickList = ownGrid ? null : QuickStack.Preview(p, _hoverChest, out quickN, held);
                var restockN = 0;
                var restockWeight = 0f;
                var restockList = held == null
                    ? Restock.Preview(p, _hoverChest, out restockN, out restockWeight)
                    : (ownGrid
                        ? Restock.PreviewOnly(p, StackifyPlugin.CurrentContainer.Invoke(InventoryGui.instance), held,
                            out restockWeight)
                        : null);
                // The weight a quick stack would take off the player.
                var quickDelta = 0f;
                if (quickList != null)
                {
                    foreach (var item in quickList)
                    {
                        quickDelta += item.GetWeight(-1);
                    }
                }

                // The highlighted slots are only redrawn when they would differ.
                if (!SameSlots(quickList, _shownStack) ||
                    !SameSlots(restockList, _shownRestock))
                {
                    Favorites.ShowPreview(quickList, restockList);
                    _shownStack = Slots(quickList);
                    _shownRestock = Slots(restockList);
                }

                // A restock into the open container draws from that single container, so its count
                // is one whenever anything would move.
                if (ownGrid)
                {
                    if (restockList.Count > 0)
                    {
                        restockN = 1;
                    }
                }

                var quickHex = Favorites.YellowHex();
                var restockHex = Favorites.BlueHex();
                extra = "\n";
                if (quickList != null)
                {
                    extra += "\n" + (quickList.Count == 0
                        ? "Quick stack: nothing"
                        : "Quick stack: <color=#" + quickHex + ">" + Stacks(quickList.Count) + "</color> into " +
                          Containers(quickN) + Weight(-quickDelta, quickHex));
                }

                if (restockList != null)
                {
                    extra += "\n" + (restockList.Count == 0
                        ? "Restock: nothing"
                        : "Restock: <color=#" + restockHex + ">" + Stacks(restockList.Count) + "</color> from " +
                          Containers(restockN) + Weight(restockWeight, restockHex));
                }
            }
            catch (Exception e)
            {
                StackifyPlugin.Log.LogWarning("Stackify preview failed: " + e);
            }
        }
        else
        {
            Favorites.ClearPreview();
        }

        // The preview is stored per side so UpdateTips can rebuild only the hovered button's tip.
        if (_hoverChest)
        {
            _previewChest = extra;
        }
        else
        {
            _previewInv = extra;
        }

        UpdateTips(_hoverChest ? 1 : 0);
    }

    private static string Stacks(int n)
    {
        return n == 1 ? "1 stack" : n + " stacks";
    }

    // The weight change of a move, empty when it is too small to show with one decimal.
    private static string Weight(float w, string hex)
    {
        // Below 0.05 the value would round to 0 with one decimal, so nothing is shown; for example
        // -2.34 shows as "-2.3".
        return Mathf.Abs(w) < 0.05f
            ? ""
            : "\n<color=#" + hex + ">" + (w > 0f ? "+" : "-") + Mathf.Abs(w).ToString("0.#",
                CultureInfo.InvariantCulture) + "</color> weight";
    }

    private static string Containers(int n)
    {
        return "<color=orange>" + n + "</color>" + (n == 1 ? " container" : " containers");
    }

    // Opens the pouches when a click with the held item would move something.
    private static void UpdateOpen(InventoryGui gui)
    {
        var open = false;
        var openChest = false;
        var p = Player.m_localPlayer;
        var held = Holding(gui);
        if (held != null && p != null)
        {
            try
            {
                open = QuickStack.Preview(p, false, out _, held).Count > 0;
                openChest = Restock.PreviewOnly(p, StackifyPlugin.CurrentContainer.Invoke(gui), held,
                    out _).Count > 0;
            }
            catch (Exception e)
            {
                StackifyPlugin.Log.LogWarning("Stackify open pouch: " + e.Message);
            }
        }

        if (open != _openInv)
        {
            _openInv = open;
            Refresh(false);
        }

        if (openChest != _openChest)
        {
            _openChest = openChest;
            Refresh(true);
        }
    }

    internal static void Flash(bool chest)
    {
        if (chest)
        {
            _flashChest = true;
        }
        else
        {
            _flashInv = true;
        }

        // Each flash takes a new token; the revert below only runs for the latest one, so a quick
        // second action keeps the pouch open for its full FlashTime.
        var token = ++_flashToken;
        Refresh(chest);
        StackifyEffects.Runner.Get().StartCoroutine(Actions.After(FlashTime, () =>
        {
            if (token != _flashToken)
            {
                return;
            }

            // Both sides are cleared and redrawn because one revert may end a flash that started
            // on either button.
            _flashInv = _flashChest = false;
            Refresh(false);
            Refresh(true);
        }));
    }

    // Shows the open pouch while a button is flashing or would act, the closed one otherwise.
    private static void Refresh(bool chest)
    {
        if (_pouch == null)
        {
            return; // SetIcons fills the buttons once the map exists
        }

        var open = chest ? _openChest || _flashChest : _openInv || _flashInv;
        var sprite = open ? OpenPouch() : Closed();
        // OpenPouch may return null when its asset is missing; the closed sprite or base pouch
        // stands in.
        if (sprite == null)
        {
            sprite = Closed();
        }

        // Walks backwards so entries whose image was destroyed can be removed during the loop.
        for (var i = Icons.Count - 1; i >= 0; i--)
        {
            var image = Icons[i].Key;
            if (image == null)
            {
                Icons.RemoveAt(i);
                continue;
            }

            if (Icons[i].Value != chest)
            {
                continue;
            }

            // The sprite is only assigned and the pop played when it actually changes, so repeated
            // refreshes don't replay the animation.
            if (image.sprite != sprite)
            {
                image.sprite = sprite;
                ButtonFeel.Pop(chest, open);
            }
        }
    }

    private static Sprite Closed()
    {
        // Loads at most once; after a failed try the base pouch is used from then on.
        if (_closed != null || _closedTried || _pouch == null)
        {
            return _closed != null ? _closed : _pouch;
        }

        _closedTried = true;
        _closed = LoadSprite("pouch_closed");
        return _closed != null ? _closed : _pouch;
    }

    private static Sprite OpenPouch()
    {
        if (_open != null || _openTried || _pouch == null)
        {
            // Returns null rather than the base pouch when loading failed, so Refresh can pick the
            // closed sprite instead.
            return _open;
        }

        _openTried = true;
        _open = LoadSprite("pouch_open");
        return _open;
    }

    // Loads Assets\name.png from the assembly's resources, sized and pivoted like the base pouch.
    private static Sprite LoadSprite(string name)
    {
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                "SelroDor.Assets." + name + ".png");
            if (stream == null)
            {
                return null;
            }

            var bytes = new byte[stream.Length];
            var got = 0;
            // Read may return fewer bytes than asked, so it loops until the buffer is full or the
            // stream ends early.
            while (got < bytes.Length)
            {
                var read = stream.Read(bytes, got, bytes.Length - got);
                if (read <= 0)
                {
                    break;
                }

                got += read;
            }

            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage is looked up by reflection and a missing method or failed decode returns
            // null, so callers fall back to the base pouch.
            var load = typeof(ImageConversion).GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
            if (load == null || !(bool)load.Invoke(null, new object[] { tex, bytes }))
            {
                return null;
            }

            tex.wrapMode = TextureWrapMode.Clamp;
            if (_pouch.texture != null)
            {
                tex.filterMode = _pouch.texture.filterMode;
            }

            var rect = _pouch.rect;
            // The sprite pivot is normalized from the base pouch's pixel pivot, so the new art
            // sits on the same point whatever its resolution.
            var pivot = new Vector2(_pouch.pivot.x / rect.width, _pouch.pivot.y / rect.height);
            var sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), pivot,
                _pouch.pixelsPerUnit * tex.width / rect.width);
            sprite.name = "NorveRo_" + name;
            return sprite;
        }
        catch (Exception e)
        {
            StackifyPlugin.Log.LogWarning("Couldn't load " + name + ": " + e.Message);
            return null;
        }
    }

    // Native Cursor Support's hand cursor over the button; a no-op when that mod isn't loaded.
    private static void CursorHand(GameObject go)
    {
        try
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Stops at the first assembly with that name; a missing type or method does
                // nothing.
                if (asm.GetName().Name != "GarvoTix")
                {
                    continue;
                }

                var api = asm.GetType("GarvoTix.NativeCursorApi");
                var set = api != null ? api.GetMethod("SetHand", BindingFlags.Static | BindingFlags.Public) : null;
                if (set != null)
                {
                    set.Invoke(null, new object[] { go });
                }

                break;
            }
        }
        catch (Exception e)
        {
            StackifyPlugin.Log.LogDebug("Native Cursor Support hand: " + e.Message);
        }
    }

    private static void StartWatch()
    {
        // Clearing the shown slots makes the next refresh draw the highlights even when they match
        // the last hover.
        _shownStack = _shownRestock = null; // force the highlights to draw on the next refresh
        // Only one watch coroutine runs; it stops on its own once the hover ends.
        if (_watching)
        {
            return;
        }

        _watching = true;
        StackifyEffects.Runner.Get().StartCoroutine(Watch());
    }

    private static IEnumerator Watch()
    {
        var wait = new WaitForSecondsRealtime(WatchSeconds);
        while (_hovering)
        {
            yield return wait;
            // The hover can end during the wait, so it is checked again before refreshing.
            if (_hovering)
            {
                RefreshHover();
            }
        }

        _watching = false;
    }

    private static List<Vector2i> Slots(List<ItemDrop.ItemData> items)
    {
        if (items == null)
        {
            return null;
        }

        var slots = new List<Vector2i>(items.Count);
        foreach (var item in items)
        {
            slots.Add(item.m_gridPos);
        }

        return slots;
    }

    private static bool SameSlots(List<ItemDrop.ItemData> items, List<Vector2i> shown)
    {
        // Null matches only null, so toggling a preview line on or off always counts as a change.
        if (items == null || shown == null)
        {
            return items == null && shown == null;
        }

        if (items.Count != shown.Count)
        {
            return false;
        }

        for (var i = 0; i < items.Count; i++)
        {
            if (items[i].m_gridPos != shown[i])
            {
                return false;
            }
        }

        return true;
    }

    // Coalesced: redraw once after every change of the frame has gathered.
    internal static void RefreshHoverSoon()
    {
        // One queued refresh per frame however many inventories change.
        if (_refreshQueued || !_hovering)
        {
            return;
        }

        _refreshQueued = true;
        StackifyEffects.Runner.Get().StartCoroutine(RefreshAtEndOfFrame());
    }

    private static IEnumerator RefreshAtEndOfFrame()
    {
        yield return new WaitForEndOfFrame();
        _refreshQueued = false;
        RefreshHover();
    }

    // The item counts on both buttons: the player's main rows and the open container.
    internal static void UpdateCounts()
    {
        var player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        if (_invCount != null)
        {
            var inv = player.GetInventory();
            var rows = StackifyPlugin.MainRows(inv, player);
            var count = 0;
            foreach (var item in inv.GetAllItems())
            {
                // Only items in the main rows are counted, those with a row index below MainRows.
                if (item.m_gridPos.y < rows)
                {
                    count++;
                }
            }

            SetCount(_invCount, count);
        }

        if (_chestCount != null && InventoryGui.instance != null)
        {
            var open = StackifyPlugin.CurrentContainer.Invoke(InventoryGui.instance);
            if (open != null)
            {
                SetCount(_chestCount, open.GetInventory().GetAllItems().Count);
            }
        }
    }

    // Rewriting an unchanged text would rebuild the label's mesh for nothing.
    private static void SetCount(TMP_Text t, int n)
    {
        var s = n.ToString();
        if (t.text != s)
        {
            t.text = s;
        }
    }

    private sealed class PendingIcon
    {
        public Image Image;
        public Color Color;
        public bool Chest;
    }

    private static readonly List<PendingIcon> Pending = new();
    private static readonly List<KeyValuePair<Image, bool>> Icons = new(); // image + chest button

    // Called on every Show: the map's location icons may not exist at the first show, so the
    // buttons get their pouch once the trader icon is found.
    private static void SetIcons()
    {
        if (Pending.Count == 0)
        {
            return;
        }

        if (_pouch == null && Minimap.instance != null && Minimap.instance.m_locationIcons != null)
        {
            foreach (var icon in Minimap.instance.m_locationIcons)
            {
                if (icon.m_icon != null && icon.m_icon.name == "mapicon_trader")
                {
                    _pouch = icon.m_icon;
                    break;
                }
            }
        }

        // Walks backwards to remove entries while iterating; entries stay pending while no sprite
        // exists yet, so a later Show can finish them.
        for (var i = Pending.Count - 1; i >= 0; i--)
        {
            var pi = Pending[i];
            var sprite = Closed();
            if (pi.Image == null)
            {
                Pending.RemoveAt(i);
            }
            else if (sprite != null)
            {
                pi.Image.sprite = sprite;
                Icons.Add(new KeyValuePair<Image, bool>(pi.Image, pi.Chest));
                // The icon was made transparent in Clone; its original colour is restored only now
                // that it has a sprite.
                pi.Image.color = pi.Color;
                // The pouch is drawn a little larger than the cloned icon, 1.1875 times its size
                // each way.
                pi.Image.rectTransform.sizeDelta *= 1.1875f;
                var feel = pi.Image.GetComponentInParent<ButtonFeel>();
                if (feel != null)
                {
                    feel.IconReady();
                }

                Pending.RemoveAt(i);
            }
        }
    }

    // The inventory button is cloned from the armour display and placed halfway between it and
    // the weight display; the container button is cloned from the container weight display,
    // offset the same way.
    private static void Build(InventoryGui gui)
    {
        var armor = gui.m_armor != null ? gui.m_armor.transform.parent as RectTransform : null;
        var weight = gui.m_weight != null ? gui.m_weight.transform.parent as RectTransform : null;
        var containerWeight =
            gui.m_containerWeight != null ? gui.m_containerWeight.transform.parent as RectTransform : null;
        // Without the armour or weight display there is nowhere to place the buttons, so none are
        // built.
        if (armor == null || weight == null)
        {
            return;
        }

        // The tips use the container grid's tooltip anchor and copy its element's tooltip look.
        var grid = ContainerGrid.Invoke(gui);
        _tooltipAnchor = grid != null ? grid.m_tooltipAnchor : null;
        var tip = grid != null && grid.m_elementPrefab != null ? grid.m_elementPrefab.GetComponent<UITooltip>() : null;

        WeightShake.Add(weight, false);
        if (containerWeight != null)
        {
            WeightShake.Add(containerWeight, true);
        }

        var invBlock = Clone(armor, gui.m_armor, false, tip);
        // The button sits halfway between the armour and weight displays; the container button
        // keeps the same offset from the container weight display.
        invBlock.localPosition = (armor.localPosition + weight.localPosition) * 0.5f;
        if (containerWeight != null)
        {
            var chestBlock = Clone(containerWeight, gui.m_containerWeight, true, tip);
            chestBlock.localPosition = containerWeight.localPosition +
                                       (invBlock.localPosition - weight.localPosition);
        }

        UpdateTips();
        // Any setting change rebuilds both tips so the bindings shown stay current; the handler is
        // added once, however often the screen is built.
        StackifyPlugin.Instance.Config.SettingChanged -= RebuildTips;
        StackifyPlugin.Instance.Config.SettingChanged += RebuildTips;
        SetIcons();
    }

    private static void RebuildTips(object sender, SettingChangedEventArgs e) => UpdateTips();

    private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> ContainerGrid =
        AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");

    internal static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItem =
        AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");

    private static readonly AccessTools.FieldRef<InventoryGui, Inventory> DragInventory =
        AccessTools.FieldRefAccess<InventoryGui, Inventory>("m_dragInventory");

    internal sealed class ClickHandler : MonoBehaviour, IPointerDownHandler
    {
        public bool Chest;

        public void OnPointerDown(PointerEventData e)
        {
            var gui = InventoryGui.instance;
            if (Player.m_localPlayer == null || gui == null)
            {
                return;
            }

            // A grabbed item turns the click into a drop of that item type.
            var held = Holding(gui);
            if (held != null)
            {
                Actions.DropOn(Chest, held, DragInventory.Invoke(gui));
                return;
            }

            // Left, right and middle map to 0, 1 and 2; any other button passes -1.
            Actions.Do(
                Actions.ForButton(e.button == PointerEventData.InputButton.Left ? 0 :
                    e.button == PointerEventData.InputButton.Right ? 1 :
                    e.button == PointerEventData.InputButton.Middle ? 2 : -1, Actions.Shift()), Chest);
        }
    }

    // The grabbed item changes or empties.
    [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
    private static class DragPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            UpdateOpen(__instance);
            RefreshHover();
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Show")]
    private static class ShowPatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            SetIcons();
            UpdateCounts();
            UpdateOpen(__instance);
        }
    }

    // Every inventory change, for both the player's and the shown container's inventory.
    [HarmonyPatch(typeof(Inventory), "Changed")]
    private static class CountPatch
    {
        private static void Postfix(Inventory __instance)
        {
            var p = Player.m_localPlayer;
            if (p == null || InventoryGui.instance == null)
            {
                return;
            }

            var shown = StackifyPlugin.CurrentContainer.Invoke(InventoryGui.instance);
            // Counts are only refreshed for the player's or shown container's inventory, but any
            // inventory change refreshes the hover preview.
            if (__instance == p.GetInventory() || (shown != null && __instance == shown.GetInventory()))
            {
                UpdateCounts();
            }

            if (_hovering)
            {
                RefreshHoverSoon();
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    private static class AwakePatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            try
            {
                Build(__instance);
            }
            catch (Exception e)
            {
                StackifyPlugin.Log.LogWarning("Couldn't add the Stackify buttons: " + e);
            }
        }
    }

    private static readonly List<KeyValuePair<UITooltip, bool>> Tips = new();

    // Starts and ends the hover preview. OnDisable too, since the exit event doesn't fire when
    // the panel closes under the cursor.
    internal sealed class TipRefresh : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public bool Chest;

        public void OnPointerEnter(PointerEventData e)
        {
            Enter(Chest);
        }

        public void OnPointerExit(PointerEventData e)
        {
            Exit(Chest);
        }

        private void OnDisable()
        {
            Exit(Chest);
        }
    }

    private static string _previewChest = "";
    private static string _previewInv = "";

    private static List<KeyValuePair<string, StackAction>> Bindings()
    {
        var bindings = new List<KeyValuePair<string, StackAction>>
        {
            new("Left click", StackifyPlugin.LeftClick.Value),
            new("Right click", StackifyPlugin.RightClick.Value),
            new("Middle click", StackifyPlugin.MiddleClick.Value)
        };
        var sl = StackifyPlugin.ShiftLeftClick.Value;
        var sr = StackifyPlugin.ShiftRightClick.Value;
        var sm = StackifyPlugin.ShiftMiddleClick.Value;
        // When all shift bindings match they are listed as one "Shift + click" line.
        if (sl == sr && sr == sm)
        {
            bindings.Add(new KeyValuePair<string, StackAction>("Shift + click", sl));
        }
        else
        {
            bindings.Add(new KeyValuePair<string, StackAction>("Shift + left click", sl));
            bindings.Add(new KeyValuePair<string, StackAction>("Shift + right click", sr));
            bindings.Add(new KeyValuePair<string, StackAction>("Shift + middle click", sm));
        }

        return bindings;
    }

    // The order the actions are listed in the tips.
    private static readonly StackAction[] TipOrder =
    {
        StackAction.QuickStack, StackAction.Restock, StackAction.QuickStackAndRestock,
        StackAction.Sort, StackAction.SortByWeight, StackAction.Everything
    };

    // How many usable containers are within the larger of the quick stack and restock ranges.
    private static string NearbyLine()
    {
        var p = Player.m_localPlayer;
        if (p == null)
        {
            return "";
        }

        if (!NearbyChests.AreaAllowed())
        {
            return "\nNearby containers: only with Multi User Chest in multiplayer";
        }

        var range = Mathf.Max(StackifyPlugin.QuickStackRange.Value, StackifyPlugin.RestockRange.Value);
        // A range of zero or less turns the count line off.
        if (range <= 0f)
        {
            return "";
        }

        var single = NearbyChests.IsTrueSingleplayer();
        var id = p.GetPlayerID();
        var count = 0;
        foreach (var container in NearbyChests.InRange(p.transform.position, range))
        {
            if (NearbyChests.CanUse(container, id, single))
            {
                count++;
            }
        }

        return "\nContainers in range: <color=orange>" + count + "</color>";
    }

    // which: 0 = inventory button, 1 = chest button, -1 = both.
    private static void UpdateTips(int which = -1)
    {
        var bindings = Bindings();
        foreach (var entry in Tips)
        {
            var tip = entry.Key;
            var chest = entry.Value;
            // With which set, only tips of that side are rebuilt; destroyed tips are skipped.
            if (tip == null || (which >= 0 && chest != (which == 1)))
            {
                continue;
            }

            var lines = new StringBuilder();
            // One row per action in use, naming every binding that triggers it.
            foreach (var action in TipOrder)
            {
                string names = null;
                foreach (var b in bindings)
                {
                    if (b.Value == action)
                    {
                        // Several bindings for one action join into a single row, like "Left click
                        // or Shift + click".
                        names = names == null ? b.Key : names + " or " + b.Key;
                    }
                }

                if (names != null)
                {
                    lines.Append("\n<color=orange>").Append(names).Append("</color>: ")
                        .Append(Actions.Describe(action));
                }
            }

            if (StackifyPlugin.DropOnPouch.Value)
            {
                lines.Append(chest
                    ? "\n<color=orange>Click while holding an item</color>: restock held item type"
                    : "\n<color=orange>Click while holding an item</color>: quick stack held item type");
            }

            lines.Append("\n").Append(chest ? "\nOnly works in this container." : NearbyLine());
            lines.Append(chest ? _previewChest : _previewInv);
            // The leading newlines of the first line are trimmed so the tip doesn't open with a
            // blank row.
            tip.Set(chest ? ChestTopic : Topic, lines.ToString().TrimStart('\n'), _tooltipAnchor, default);
        }
    }

    private static string RelativePath(Transform t, Transform root)
    {
        var p = "";
        for (; t != null && t != root; t = t.parent)
        {
            p = t.name + "/" + p;
        }

        return p;
    }

    // Clones a vanilla display block into a button: the value text becomes the item count, the
    // icon waits for the pouch, and the clone gets its own hit area, tooltip, feel and click handler.
    private static RectTransform Clone(RectTransform block, TMP_Text valueText, bool chest, UITooltip template)
    {
        var copy = UnityEngine.Object.Instantiate(block.gameObject, block.parent, false);
        copy.name = Name + (chest ? "Chest" : "Inventory");
        var rt = (RectTransform)copy.transform;
        // The clone goes right after the original so it is drawn above it.
        rt.SetSiblingIndex(block.GetSiblingIndex() + 1);

        // The value label is found in the clone by its path relative to the block, since the
        // clone's components are new objects.
        var valuePath = RelativePath(valueText.transform, block);
        TMP_Text count = null;
        foreach (var t in copy.GetComponentsInChildren<TMP_Text>(true))
        {
            if (RelativePath(t.transform, rt) == valuePath)
            {
                t.text = ""; // UpdateCounts fills it
                count = t;
                if (chest)
                {
                    _chestCount = t;
                }
                else
                {
                    _invCount = t;
                }
            }

            t.raycastTarget = false; // clicks belong to the button, not a label
        }

        // The icon stays invisible until SetIcons assigns the pouch; every other image keeps
        // taking clicks.
        Image iconImage = null;
        foreach (var img in copy.GetComponentsInChildren<Image>(true))
        {
            // Any image whose name contains "icon", ignoring case, is treated as the pouch slot.
            if (img.name.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                img.sprite = null;
                Pending.Add(new PendingIcon
                {
                    Image = img, Color = img.color, Chest = chest
                });
                img.color = new Color(1f, 1f, 1f, 0f);
                img.preserveAspect = true;
                img.raycastTarget = false;
                iconImage = img;
            }
            else
            {
                img.raycastTarget = true;
            }
        }

        // A transparent image over the whole block so clicks anywhere on it reach the button.
        var hitArea = new GameObject("HitArea", typeof(RectTransform), typeof(Image)).transform as RectTransform;
        hitArea.SetParent(rt, false);
        hitArea.SetAsLastSibling();
        hitArea.anchorMin = Vector2.zero;
        hitArea.anchorMax = Vector2.one;
        hitArea.offsetMin = hitArea.offsetMax = Vector2.zero;
        var hit = hitArea.GetComponent<Image>();
        hit.color = new Color(0f, 0f, 0f, 0f);
        hit.raycastTarget = true;

        // The cloned block's own tooltips go; the button gets its own.
        foreach (var old in copy.GetComponentsInChildren<UITooltip>(true))
        {
            // DestroyImmediate removes the cloned tooltips at once so they can't show alongside
            // the new one.
            UnityEngine.Object.DestroyImmediate(old);
        }

        copy.AddComponent<TipRefresh>().Chest = chest;
        var tip = copy.AddComponent<UITooltip>();

        // Copies the vanilla tooltip's settings so the tip looks like the rest of the UI.
        if (template != null)
        {
            foreach (var f in typeof(UITooltip).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                // Read-only fields can't be set by reflection and are skipped.
                if (!f.IsInitOnly)
                {
                    f.SetValue(tip, f.GetValue(template));
                }
            }
        }

        // The copied gamepad focus object belongs to the container grid, so it is cleared.
        tip.m_gamepadFocusObject = null;
        Tips.Add(new KeyValuePair<UITooltip, bool>(tip, chest));

        var feel = copy.AddComponent<ButtonFeel>();
        copy.AddComponent<FeelReset>().Feel = feel;
        feel.Setup(iconImage != null ? iconImage.rectTransform : null, count != null ? count.rectTransform : null,
            iconImage, chest);
        copy.AddComponent<ClickHandler>().Chest = chest;
        CursorHand(copy);
        return rt;
    }
}
