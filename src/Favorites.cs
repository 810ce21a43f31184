/*
 * Keeps per-player favorite slots and favorite item types in a text file in the BepInEx config
 * folder, and draws them onto the inventory UI through Harmony patches. For(player) caches one
 * instance per player ID. Its constructor loads the text file, or imports an older binary
 * favorites file when the text file is absent. Holding a favorite key while clicking a grid
 * toggles a favorite, and each toggle saves and redraws. Frame images are created lazily under
 * each element's m_queued object and cached per element; the same cache holds the rings that
 * ShowPreview lights and ClearPreview hides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ItemData = ItemDrop.ItemData;

namespace SelroDor
{
    // Inventory slots and item types can be favorited so Quick Stack leaves them alone.
    internal sealed class Favorites
    {
        /// <summary>
        /// One Favorites per player ID, created on first use by For and kept for the rest of the
        /// session.
        /// </summary>
        private static readonly Dictionary<long, Favorites> ByPlayer = new Dictionary<long, Favorites>();
        /// <summary>
        /// Delegate to InventoryGrid's non-public GetButtonPos, which maps a clicked button object
        /// to its grid position; Click treats (-1,-1) as no slot.
        /// </summary>
        private static readonly Func<InventoryGrid, GameObject, Vector2i> ButtonPos = AccessTools.MethodDelegate<Func<InventoryGrid, GameObject, Vector2i>>(AccessTools.Method(typeof(InventoryGrid), "GetButtonPos"));
        internal static readonly AccessTools.FieldRef<InventoryGrid, Inventory> GridInventory = AccessTools.FieldRefAccess<InventoryGrid, Inventory>("m_inventory");
        internal static readonly AccessTools.FieldRef<InventoryGrid, List<InventoryElement>> GridElements = AccessTools.FieldRefAccess<InventoryGrid, List<InventoryElement>>("m_elements");
        /// <summary>
        /// Up to four cached images per element, indexed by Frame: 0 slot frame, 1 item frame, 2
        /// stack ring, 3 restock ring.
        /// </summary>
        private static readonly Dictionary<InventoryElement, Image[]> Frames = new Dictionary<InventoryElement, Image[]>();
        /// <summary>
        /// Rings switched on by the current preview, so ClearPreview can hide exactly those.
        /// </summary>
        private static readonly List<Image> Previewing = new List<Image>();
        private static readonly AccessTools.FieldRef<GuiBar, Color> BarColor = AccessTools.FieldRefAccess<GuiBar, Color>("m_originalColor");
        private static readonly Color Blue = StackifyEffects.Blue;
        /// <summary>
        /// Sound prefab borrowed from the take-all button the first time a toggle sound is needed.
        /// </summary>
        private static GameObject _click;
        private static Sprite _border;
        /// <summary>
        /// These names are both the GameObject names searched for under m_queued and the keys Frame
        /// maps to cache indices.
        /// </summary>
        private const string SlotFrame = "NorveRoSlotFrame";
        private const string ItemFrame = "NorveRoItemFrame";
        private const string StackRing = "NorveRoStackRing";
        private const string RestockRing = "NorveRoRestockRing";

        private readonly string _path;
        /// <summary>
        /// Favorited grid positions; only the player grid can add to this set.
        /// </summary>
        private readonly HashSet<Vector2i> _slots = new HashSet<Vector2i>();
        /// <summary>
        /// Favorited item types, keyed by the shared item name, so every item of that type counts.
        /// </summary>
        private readonly HashSet<string> _items = new HashSet<string>();

        internal static Favorites For(Player p)
        {
            long id = p.GetPlayerID();
            // The instance is stored only after its constructor returns, which matters for the
            // guard in MarkDirty.
            if (!ByPlayer.TryGetValue(id, out Favorites favorites)) ByPlayer[id] = favorites = new Favorites(id);
            return favorites;
        }

        private Favorites(long id)
        {
            _path = Path.Combine(Paths.ConfigPath, "SelroDor_favorites_" + id + ".txt");
            // Without a text file, the old binary file is imported and written out as text, but
            // only if it yielded at least one favorite; otherwise nothing is written until the
            // first toggle.
            if (File.Exists(_path)) Load(); else if (ImportQuickStackStore(id)) Save();
        }

        /// <summary>
        /// An item counts as favorited if its type is favorited or if it sits in a favorited slot
        /// position.
        /// </summary>
        internal bool IsFavorited(ItemData item) => _items.Contains(item.m_shared.m_name) || _slots.Contains(item.m_gridPos);

        internal bool IsItemFavorited(ItemData.SharedData s) => _items.Contains(s.m_name);

        internal bool IsSlotFavorited(Vector2i pos) => _slots.Contains(pos);

        internal void ToggleSlot(Vector2i pos)
        {
            // Remove returns false when the position was absent, so one call flips the state; each
            // toggle rewrites the whole file.
            if (!_slots.Remove(pos)) _slots.Add(pos);
            Save();
        }

        internal void ToggleItem(ItemData.SharedData s)
        {
            if (!_items.Remove(s.m_name)) _items.Add(s.m_name);
            Save();
        }

        internal static void MarkDirty()
        {
            Player p = Player.m_localPlayer;
            // During construction the new instance is not yet in ByPlayer, so this check skips the
            // redraw; without it RefreshVisible would call For, construct another instance, load
            // again and recurse without end.
            if (p != null && ByPlayer.ContainsKey(p.GetPlayerID())) RefreshVisible();
            StackifyButtons.RefreshHoverSoon();
        }

        private void Load()
        {
            try
            {
                foreach (string line in File.ReadAllLines(_path))
                {
                    // Lines are "slot x y" or "item name". Item names are taken whole after the
                    // prefix, so they may contain spaces; any other line is ignored.
                    string[] s = line.Split(' ');
                    if (s.Length == 3 && s[0] == "slot" && int.TryParse(s[1], out int x) && int.TryParse(s[2], out int y)) _slots.Add(new Vector2i(x, y));
                    else if (line.StartsWith("item ")) _items.Add(line.Substring(5));
                }
            }
            catch (Exception e) { StackifyPlugin.Log.LogWarning("Couldn't read favorites: " + e.Message); }
            MarkDirty();
        }

        private void Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                // Hash set order is arbitrary, so line order in the file can change between saves;
                // Load does not depend on it.
                foreach (Vector2i p in _slots) sb.Append("slot ").Append(p.x).Append(' ').Append(p.y).Append('\n');
                foreach (string item in _items) sb.Append("item ").Append(item).Append('\n');
                File.WriteAllText(_path, sb.ToString());
            }
            catch (Exception e) { StackifyPlugin.Log.LogWarning("Couldn't save favorites: " + e.Message); }
            MarkDirty();
        }

        private bool ImportQuickStackStore(long id)
        {
            // The older file sits in the same config folder and is keyed by the same player ID.
            string old = Path.Combine(Paths.ConfigPath, "QuickStackStore_player_" + id + ".dat");
            if (!File.Exists(old)) return false;
            try
            {
                using (FileStream stream = File.OpenRead(old))
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    // The binder resolves each type named in the stream and throws unless it is
                    // one of the listed list, tuple or string types, which ends the import in the
                    // catch below.
                    formatter.Binder = new ImportBinder();
                    // The stream holds two objects in order: a list of (x, y) tuples for slots,
                    // then a list of item names. An object of another shape is skipped rather than
                    // rejected.
                    if (formatter.Deserialize(stream) is List<Tuple<int, int>> slots) foreach (Tuple<int, int> slot in slots) _slots.Add(new Vector2i(slot.Item1, slot.Item2));
                    if (formatter.Deserialize(stream) is List<string> items) foreach (string item in items) _items.Add(item);
                }
                StackifyPlugin.Log.LogInfo("Took over Quick Stack Store favorites: " + _slots.Count + " slots, " + _items.Count + " items.");
                // True only when at least one slot or item was imported, which is what tells the
                // constructor to write the text file.
                return _slots.Count > 0 || _items.Count > 0;
            }
            catch (Exception e) { StackifyPlugin.Log.LogWarning("Couldn't read Quick Stack Store favorites: " + e.Message); return false; }
        }

        private sealed class ImportBinder : SerializationBinder
        {
            private static readonly Type[] Allowed = { typeof(List<Tuple<int, int>>), typeof(Tuple<int, int>), typeof(Tuple<int, int>[]), typeof(List<string>), typeof(string[]) };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Type.GetType with throwOnError false returns null for names it cannot resolve,
                // and those also reach the exception.
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type != null && Array.IndexOf(Allowed, type) >= 0) return type;
                throw new SerializationException("Unexpected type in Quick Stack Store favorites: " + typeName);
            }
        }

        private static bool Favoriting(InventoryGrid grid)
        {
            InventoryGui gui = InventoryGui.instance;
            // Only the player grid qualifies, or the container grid while a container is actually
            // open.
            if (gui == null || grid == null || (grid != gui.m_playerGrid && !(grid == gui.ContainerGrid && StackifyPlugin.CurrentContainer.Invoke(gui) != null))) return false;
            // No favoriting while teleporting or while an item is being dragged, so ordinary
            // drag-and-drop clicks pass through.
            if (Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting() || StackifyPlugin.DragGo.Invoke(InventoryGui.instance) != null) return false;
            // Either of the two configured keys enables favoriting.
            return StackifyPlugin.Held(StackifyPlugin.FavoriteKey1.Value) || StackifyPlugin.Held(StackifyPlugin.FavoriteKey2.Value);
        }

        [HarmonyPatch(typeof(InventoryGrid), "OnLeftDown")]
        private static class LeftPatch
        {
            /// <summary>
            /// Harmony skips the game's own click handler when a prefix returns false; Click
            /// returns false only after it has toggled something.
            /// </summary>
            private static bool Prefix(InventoryGrid __instance, UIInputHandler __0) => Click(__instance, __0, true);
        }

        [HarmonyPatch(typeof(InventoryGrid), "OnRightDown")]
        private static class RightPatch
        {
            private static bool Prefix(InventoryGrid __instance, UIInputHandler __0) => Click(__instance, __0, false);
        }

        private static bool Click(InventoryGrid grid, UIInputHandler handler, bool left)
        {
            // Any case that isn't a favoriting click returns true, so the game's normal click
            // behaviour runs.
            if (handler == null || !Favoriting(grid)) return true;
            Vector2i pos = ButtonPos.Invoke(grid, handler.gameObject);
            if (pos == new Vector2i(-1, -1)) return true;
            // Slot favorites exist only for the player grid, so right-clicks on the container grid
            // are left to the game.
            if (!left && grid != InventoryGui.instance.m_playerGrid) return true;
            Favorites favorites = For(Player.m_localPlayer);
            bool on;
            if (!left)
            {
                favorites.ToggleSlot(pos);
                on = favorites.IsSlotFavorited(pos);
            }
            else
            {
                ItemData item = GridInventory.Invoke(grid).GetItemAt(pos.x, pos.y);
                // Left-clicking an empty slot has no item type to favorite and falls through to
                // the game.
                if (item == null) return true;
                favorites.ToggleItem(item.m_shared);
                on = favorites.IsItemFavorited(item.m_shared);
            }
            // Sound plays on both toggles; the pop animation plays only when a favorite is turned
            // on.
            ToggleSound(on);
            if (on && GridElements.Invoke(grid) is List<InventoryElement> elements)
            {
                // Elements are stored row by row: in a grid 8 wide, position (3,2) is element
                // 2*8+3 = 19.
                int index = pos.y * GridInventory.Invoke(grid).GetWidth() + pos.x;
                // Item frames are inset by 3 so they sit inside the slot frame, which fills the
                // slot with no inset.
                if (index >= 0 && index < elements.Count) StackifyEffects.Runner.Get().StartCoroutine(PopFrame(elements[index], left ? ItemFrame : SlotFrame, left ? 3f : 0f));
            }
            return false;
        }

        private static void ToggleSound(bool on)
        {
            InventoryGui gui = InventoryGui.instance;
            // The prefab is looked up only until it is found, then reused from _click.
            if (_click == null && gui != null && gui.m_takeAllButton != null)
            {
                ButtonSfx sfx = gui.m_takeAllButton.GetComponent<ButtonSfx>();
                if (sfx != null) _click = sfx.m_sfxPrefab;
            }
            // The second argument is 0.82 when turning a favorite on and 1.18 when turning it off,
            // so the two sounds differ.
            if (_click != null) StackifyEffects.PlayUi(_click, on ? 0.82f : 1.18f);
        }

        private static IEnumerator PopFrame(InventoryElement e, string name, float inset)
        {
            // Waits one frame before looking up the frame image.
            yield return null;
            Image img = Frame(e, name, inset);
            if (img == null) yield break;
            RectTransform r = img.rectTransform;
            Color full = img.color;
            // Damped spring on the scale offset x: it starts at 0.35 (scale 1.35) and is pulled
            // back toward 0 (scale 1).
            const float stiffness = 420f, damping = 20f;
            float x = 0.35f, v = 0f;
            // Runs on unscaled time, so it still animates when game time is slowed or paused, and
            // it stops after at most 0.45 seconds.
            for (float t = 0f; t < 0.45f; t += Time.unscaledDeltaTime)
            {
                // The slot can be destroyed mid-animation, for example when the grid is rebuilt;
                // Unity's null check then ends the coroutine.
                if (r == null || img == null) yield break;
                // The step is capped at 0.05 s so that a long frame cannot make the spring
                // integration overshoot wildly.
                float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                // Semi-implicit Euler: velocity updates first from spring and damping forces, then
                // position uses the new velocity.
                v += (-x * stiffness - v * damping) * dt;
                x += v * dt;
                float scale = 1f + x;
                r.localScale = new Vector3(scale, scale, 1f);
                Color c = img.color;
                // Alpha fades in over the first 0.08 s: at t = 0.04 it is half the image's normal
                // alpha.
                c.a = full.a * Mathf.Clamp01(t / 0.08f);
                img.color = c;
                // Stops early once the spring has settled, but never before 0.12 s, so the pop is
                // always visible.
                if (t > 0.12f && Mathf.Abs(x) < 0.002f && Mathf.Abs(v) < 0.02f) break;
                yield return null;
            }
            // Restores exact scale and alpha, because the loop can end on the time limit before
            // the spring settles.
            if (r != null) r.localScale = Vector3.one;
            if (img != null) { Color c = img.color; c.a = full.a; img.color = c; }
        }

        private static void HeldFrame(InventoryGui gui, GameObject drag)
        {
            // The first non-null player-grid slot serves as a size and sprite template for the
            // frame on the dragged item.
            List<InventoryElement> slots = gui.m_playerGrid != null ? GridElements.Invoke(gui.m_playerGrid) : null;
            InventoryElement slot = null;
            if (slots != null) foreach (InventoryElement e in slots) if (e != null) { slot = e; break; }
            if (slot == null || drag.transform.parent == null) return;

            Transform icon = drag.transform.Find("icon");
            GameObject go = new GameObject(ItemFrame, typeof(RectTransform), typeof(Image));
            RectTransform r = (RectTransform)go.transform;
            r.SetParent(drag.transform, false);
            // Placed just above the icon in sibling order, so the frame draws over the icon.
            if (icon != null) r.SetSiblingIndex(icon.GetSiblingIndex() + 1);
            r.pivot = r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            RectTransform tile = (RectTransform)slot.transform;
            // Converts the tile's on-screen size into the drag parent's local units. If the tile's
            // lossy scale is 2 and the parent's is 1, a 70-pixel tile gives (70-6)*2 = 128; Max
            // guards against division by zero.
            float scale = tile.lossyScale.x / Mathf.Max(0.0001f, drag.transform.parent.lossyScale.x);
            // Subtracting 6 gives the same 3-unit inset on each side as the item frame in a slot.
            r.sizeDelta = (tile.rect.size - new Vector2(6f, 6f)) * scale;
            RectTransform anchor = icon as RectTransform;
            // Centres on the icon's rect centre when the icon exists, otherwise on the drag object
            // itself.
            r.position = anchor != null ? anchor.TransformPoint(anchor.rect.center) : drag.transform.position;
            Image img = go.GetComponent<Image>();
            // The slot's selection highlight sprite is reused without its centre, so the frame
            // matches the game's own slot outline; the generated border is the fallback.
            Image selected = slot.m_selected != null ? slot.m_selected.GetComponentInChildren<Image>(true) : null;
            if (selected != null && selected.sprite != null)
            {
                img.sprite = selected.sprite;
                img.type = selected.type;
                img.pixelsPerUnitMultiplier = selected.pixelsPerUnitMultiplier;
                img.fillCenter = false;
            }
            else img.sprite = BorderSprite();
            img.raycastTarget = false;
            img.color = StackifyPlugin.ColorItem.Value;
        }

        private static void RefreshVisible()
        {
            Player player = Player.m_localPlayer;
            InventoryGui gui = InventoryGui.instance;
            if (player == null || gui == null) return;
            Favorites favorites = For(player);
            // The player grid gets both slot and item frames; the container grid, drawn only while
            // a container is open, gets item frames only.
            DrawGrid(gui.m_playerGrid, player.GetInventory(), favorites, true);
            Container container = StackifyPlugin.CurrentContainer.Invoke(gui);
            if (container != null) DrawGrid(gui.ContainerGrid, container.GetInventory(), favorites, false);
        }

        private static void DrawGrid(InventoryGrid grid, Inventory inventory, Favorites fav, bool personal)
        {
            // GridElements can be null before the grid has built its elements; then nothing is
            // drawn.
            if (grid == null || inventory == null || !(GridElements.Invoke(grid) is List<InventoryElement> elements)) return;
            foreach (InventoryElement element in elements) DrawSlot(element, inventory, fav, personal);
        }

        [HarmonyPatch(typeof(InventoryElement), "Initialize")]
        private static class SlotCreatedPatch
        {
            /// <summary>
            /// Runs as each slot element is created, so a rebuilt grid shows favorites immediately
            /// instead of waiting for the next refresh.
            /// </summary>
            private static void Postfix(InventoryElement __instance)
            {
                Player player = Player.m_localPlayer;
                InventoryGui gui = InventoryGui.instance;
                if (player == null || gui == null || __instance == null) return;
                InventoryGrid grid = __instance.GetComponentInParent<InventoryGrid>();
                if (grid == null) return;
                bool personal = grid == gui.m_playerGrid;
                if (!personal && grid != gui.ContainerGrid) return;

                Inventory inventory;
                if (personal) inventory = player.GetInventory();
                else
                {
                    Container container = StackifyPlugin.CurrentContainer.Invoke(gui);
                    if (container == null) return;
                    inventory = container.GetInventory();
                }
                // The element at position 0,0 triggers a full clear of the frame cache, so entries
                // for elements from earlier builds don't pile up.
                if (__instance.Position.x == 0 && __instance.Position.y == 0) Frames.Clear();
                DrawSlot(__instance, inventory, For(player), personal);
            }
        }

        private static void DrawSlot(InventoryElement element, Inventory inventory, Favorites fav, bool personal)
        {
            if (element == null || inventory == null) return;
            Vector2i pos = element.Position;
            // Elements outside the inventory's size are skipped, so GetItemAt is never asked for
            // an out-of-range cell.
            if (pos.x < 0 || pos.y < 0 || pos.x >= inventory.GetWidth() || pos.y >= inventory.GetHeight()) return;
            ItemData item = inventory.GetItemAt(pos.x, pos.y);
            if (personal) Show(Frame(element, SlotFrame, 0f), fav.IsSlotFavorited(pos), StackifyPlugin.ColorSlot.Value);
            // Frames are always created and only enabled or disabled here, so unfavoriting hides
            // them rather than destroying them.
            Show(Frame(element, ItemFrame, 3f), item != null && fav.IsItemFavorited(item.m_shared), StackifyPlugin.ColorItem.Value);
        }

        private static void Show(Image img, bool on, Color color)
        {
            if (img == null) return;
            // Writes only on change, so a refresh across every slot doesn't reassign identical
            // values.
            if (img.color != color) img.color = color;
            if (img.enabled != on) img.enabled = on;
        }

        private static Image Frame(InventoryElement e, string name, float inset)
        {
            if (e == null || e.m_queued == null) return null;
            // Any name other than the first three maps to index 3, which RestockRing uses.
            int index = name == SlotFrame ? 0 : name == ItemFrame ? 1 : name == StackRing ? 2 : 3;
            if (!Frames.TryGetValue(e, out Image[] set)) Frames[e] = set = new Image[4];
            if (set[index] != null) return set[index];
            // A child left from an earlier cache entry, for example after the cache was cleared,
            // is reused instead of being duplicated.
            Transform child = e.m_queued.transform.Find(name);
            if (child != null) return set[index] = child.GetComponent<Image>();
            set[index] = MakeFrame(e, name, inset);
            return set[index];
        }

        private static Image MakeFrame(InventoryElement e, string name, float inset)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            RectTransform r = (RectTransform)go.transform;
            r.SetParent(e.m_queued.transform, false);
            // Stretch anchors with symmetric offsets make the frame fill the slot minus inset
            // units on every side.
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(inset, inset);
            r.offsetMax = new Vector2(-inset, -inset);
            Image img = go.GetComponent<Image>();
            Image selected = e.m_selected != null ? e.m_selected.GetComponentInChildren<Image>(true) : null;
            if (selected != null && selected.sprite != null)
            {
                img.sprite = selected.sprite;
                img.type = selected.type;
                img.pixelsPerUnitMultiplier = selected.pixelsPerUnitMultiplier;
                img.fillCenter = false;
            }
            else img.sprite = BorderSprite();
            img.raycastTarget = false;
            // Created hidden; Show or Mark decides visibility.
            img.enabled = false;
            return img;
        }

        private static Sprite BorderSprite()
        {
            // Generated once and shared by every frame that has no template sprite.
            if (_border != null) return _border;
            // Rounded-rectangle outline 128 px square, corner radius 8 and line width 3, with
            // half-pixel antialiasing.
            const float radius = 8f, width = 3f;
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            Color32[] pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                float px = x + .5f - 64f, py = y + .5f - 64f;
                float qx = Mathf.Abs(px) - (64f - radius), qy = Mathf.Abs(py) - (64f - radius);
                // Signed distance from the pixel centre to the rounded rectangle's edge: negative
                // inside, positive outside.
                float d = new Vector2(Mathf.Max(qx, 0), Mathf.Max(qy, 0)).magnitude + Mathf.Min(Mathf.Max(qx, qy), 0) - radius;
                // Opaque for -3 <= d <= 0 and fading over half a pixel on each side. An edge pixel
                // (0,64) has d = 7.5 - 8 = -0.5, so a = 1; the centre has d = -63.5, so a = 0.
                float a = Mathf.Clamp01(.5f - d) * Mathf.Clamp01(d + width + .5f);
                pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)(a * 255));
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            _border = Sprite.Create(tex, new Rect(0f, 0f, 128f, 128f), new Vector2(.5f, .5f), 100f);
            return _border;
        }

        private static Color Yellow()
        {
            // Uses the stamina bar's stored original colour with alpha forced to 1; a zero alpha
            // or any exception falls back to the constant below.
            try { if (Hud.instance != null && Hud.instance.m_staminaBar2Fast != null) { Color c = BarColor.Invoke(Hud.instance.m_staminaBar2Fast); if (c.a > 0f) { c.a = 1f; return c; } } }
            catch (Exception) { }
            return new Color(1f, .848f, 0f, 1f);
        }

        internal static string BlueHex() => ColorUtility.ToHtmlStringRGB(Blue);

        internal static string YellowHex() => ColorUtility.ToHtmlStringRGB(Yellow());

        internal static void ShowPreview(List<ItemData> stack, List<ItemData> restock)
        {
            // Each preview replaces the previous one.
            ClearPreview();
            InventoryGui gui = InventoryGui.instance;
            Player player = Player.m_localPlayer;
            if (gui == null || gui.m_playerGrid == null || player == null) return;
            // Skips the preview if the player grid is showing some other inventory, because item
            // grid positions would then point at the wrong elements.
            if (GridInventory.Invoke(gui.m_playerGrid) != player.GetInventory()) return;
            if (!(GridElements.Invoke(gui.m_playerGrid) is List<InventoryElement> elements)) return;
            int width = player.GetInventory().GetWidth();
            // Stack targets get a full-size yellow ring; restock targets get a blue ring inset by
            // 3, so an item in both lists shows both rings.
            if (stack != null) Mark(stack, elements, width, StackRing, 0f, Yellow());
            if (restock != null) Mark(restock, elements, width, RestockRing, 3f, Blue);
        }

        private static void Mark(List<ItemData> items, List<InventoryElement> elements, int w, string ring, float inset, Color c)
        {
            foreach (ItemData item in items)
            {
                // Same row-major index as in Click, so width must be the player inventory's width.
                int index = item.m_gridPos.y * w + item.m_gridPos.x;
                if (index < 0 || index >= elements.Count) continue;
                Image img = Frame(elements[index], ring, inset);
                if (img == null) continue;
                if (img.color != c) img.color = c;
                // Moving the ring last in sibling order draws it over the favorite frames in the
                // same slot.
                img.transform.SetAsLastSibling();
                img.enabled = true;
                Previewing.Add(img);
            }
        }

        internal static void ClearPreview()
        {
            // Images destroyed since they were shown are skipped.
            foreach (Image img in Previewing) if (img != null) img.enabled = false;
            Previewing.Clear();
        }

        [HarmonyPatch(typeof(Inventory), "Changed")]
        private static class InventoryChangedPatch
        {
            private static void Postfix(Inventory __instance)
            {
                Player player = Player.m_localPlayer;
                if (player == null) return;
                InventoryGui gui = InventoryGui.instance;
                Container container = gui != null ? StackifyPlugin.CurrentContainer.Invoke(gui) : null;
                // Changes to unrelated inventories are ignored; only the player's inventory and
                // the open container trigger a redraw.
                if (__instance == player.GetInventory() || (container != null && __instance == container.GetInventory())) RefreshVisible();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Show")]
        private static class InventoryOpenedPatch
        {
            /// <summary>
            /// Redraws on opening, since favorites may have changed while the inventory was closed.
            /// </summary>
            private static void Postfix() => RefreshVisible();
        }

        [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
        private static class HeldFramePatch
        {
            private static void Postfix(InventoryGui __instance, ItemData item)
            {
                Player player = Player.m_localPlayer;
                GameObject drag = StackifyPlugin.DragGo.Invoke(__instance);
                // Only items whose type is favorited get a frame while dragged; slot favorites
                // stay with the slot.
                if (drag == null || item == null || player == null || !For(player).IsItemFavorited(item.m_shared)) return;
                // A failure here is logged so it cannot break the game's drag setup.
                try { HeldFrame(__instance, drag); }
                catch (Exception e) { StackifyPlugin.Log.LogWarning("Stackify held frame: " + e.Message); }
            }
        }

        /// <summary>
        /// Targets the static GetTooltip overload with these six parameter types; the postfix binds
        /// by parameter name.
        /// </summary>
        [HarmonyPatch(typeof(ItemData), nameof(ItemData.GetTooltip), new Type[] { typeof(ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        private static class TooltipPatch
        {
            private static void Postfix(ItemData item, bool crafting, ref string __result)
            {
                // No note in crafting tooltips or when the tooltip setting is off.
                if (crafting || !StackifyPlugin.FavoriteTooltip.Value || Player.m_localPlayer == null || item == null) return;
                if (!For(Player.m_localPlayer).IsItemFavorited(item.m_shared)) return;
                // The note uses the configured item-frame colour, so it matches the frame drawn in
                // the grid.
                __result += "\n<color=#" + ColorUtility.ToHtmlStringRGB(StackifyPlugin.ColorItem.Value) + ">Favorited: won't be quick stacked</color>";
            }
        }
    }
}
