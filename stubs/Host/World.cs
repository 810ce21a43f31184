// Stand-in for the game itself: loads the plug-in the way the loader does and builds a small world
// (network, player, map, HUD, sounds, scene prefabs, containers and the inventory screen).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Host
{
    public sealed class World : IDisposable
    {
        public const string MucGuid = "com.examplemaker.valheim.MultiUserChest";
        public const string EaqsGuid = "examplemaker.mods.equipmentandquickslots";

        private static readonly Dictionary<string, GameObject> Sounds = new Dictionary<string, GameObject>();
        private static GameObject _chestPrefab, _extensionPrefab;
        private static Sprite _trader;
        private static long _nextPlayer = 1;
        private readonly List<GameObject> _objects = new List<GameObject>();

        public Player Player { get; private set; }
        public InventoryGui Gui { get; private set; }
        public ZNet Net { get; private set; }
        public Dictionary<string, Container> Containers { get; } = new Dictionary<string, Container>();

        /// <summary>Loads the plug-ins of the folder, with the config folder under the game folder.
        /// Other plug-ins can be named by GUID, to stand loaded beside it.</summary>
        public static void Load(string gameFolder, string pluginFolder, params string[] otherPlugins)
        {
            Paths.SetGamePath(gameFolder);
            // Each named GUID gets an empty PluginInfo with no Metadata or Instance, whereas in
            // BepInEx each entry of PluginInfos describes a loaded plug-in.
            foreach (string guid in otherPlugins) Chainloader.PluginInfos[guid] = new PluginInfo();
            Chainloader.LoadPlugins(pluginFolder);
        }

        public static ConfigFileView Settings => new ConfigFileView(Chainloader.PluginInfos["fenlaren.valheim.stackify"].Instance.Config);

        /// <summary>A fresh world with its own player, whose inventory has the given rows.</summary>
        public static World Build(int rows = 4)
        {
            MakePrefabs();
            World w = new World();
            w.Net = w.Make("ZNet").AddComponent<ZNet>();
            ZNet.instance = w.Net;
            ZNetScene.instance = w.Make("ZNetScene").AddComponent<ZNetScene>();
            ZNetScene.instance.m_prefabs.AddRange(new[] { _chestPrefab, _extensionPrefab });
            AudioMan.instance = w.Make("AudioMan").AddComponent<AudioMan>();
            AudioMan.instance.m_guiMixer = new AudioMixerGroup { name = "GUI" };
            Minimap.instance = w.Make("Minimap").AddComponent<Minimap>();
            Minimap.instance.m_locationIcons.Add(new Minimap.LocationSpriteData { m_name = "Vendor_BlackForest", m_icon = _trader });
            Hud.instance = w.Make("Hud").AddComponent<Hud>();
            Hud.instance.m_staminaBar2Fast = w.Make("StaminaBar", Hud.instance.transform).AddComponent<GuiBar>();
            Hud.instance.m_staminaBar2Fast.SetColor(new Color(1f, 0.85f, 0.1f));

            w.Player = w.Make("Player").AddComponent<Player>();
            w.Player.m_playerID = _nextPlayer++;
            w.Player.m_pickupEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Sounds["pickup"] } };
            w.Player.m_dropEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Sounds["drop"] } };
            if (rows != 4) w.Player.GetInventory().SetHeight(rows);
            Player.m_localPlayer = w.Player;
            w.Gui = w.BuildGui();
            return w;
        }

        private GameObject Make(string name, Transform parent = null, bool rect = false)
        {
            GameObject go = new GameObject(name, rect ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.transform.SetParent(parent, false);
            if (parent == null) _objects.Add(go);
            return go;
        }

        private RectTransform Rect(string name, Transform parent, float x, float y, float w, float h)
        {
            RectTransform r = (RectTransform)Make(name, parent, true).transform;
            r.localPosition = new Vector3(x, y, 0f);
            r.sizeDelta = new Vector2(w, h);
            return r;
        }

        // A display block: an icon and a value text, with a tooltip; returns the value text.
        private TMP_Text Block(string name, Transform parent, float x, float y)
        {
            RectTransform block = Rect(name, parent, x, y, 64f, 64f);
            block.gameObject.AddComponent<UITooltip>().Set(name, "");
            Rect("icon", block, 0f, 8f, 32f, 32f).gameObject.AddComponent<Image>().sprite = new Sprite { name = name + "_icon" };
            return Rect("value", block, 0f, -20f, 64f, 20f).gameObject.AddComponent<TextMeshProUGUI>();
        }

        private InventoryGui BuildGui()
        {
            GameObject root = Make("InventoryGui", null, true);
            root.SetActive(false);
            InventoryGui gui = root.AddComponent<InventoryGui>();

            RectTransform player = Rect("Player", root.transform, 0f, 300f, 600f, 300f);
            RectTransform container = Rect("Container", root.transform, 0f, -100f, 600f, 300f);
            gui.m_player = player;
            gui.m_container = container;
            gui.m_armor = Block("Armor", player, 320f, 100f);
            gui.m_weight = Block("Weight", player, 320f, -100f);
            gui.m_containerWeight = Block("ContainerWeight", container, 320f, -100f);
            gui.m_dropButton = Rect("DropButton", root.transform, 0f, 100f, 1600f, 900f).gameObject.AddComponent<Button>();
            gui.m_dropButton.transform.SetSiblingIndex(0);
            gui.m_takeAllButton = Rect("TakeAll", container, 320f, 100f, 80f, 30f).gameObject.AddComponent<Button>();
            gui.m_takeAllButton.gameObject.AddComponent<ButtonSfx>().m_sfxPrefab = Sounds["click"];
            gui.m_closeInventoryEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Sounds["rustle"] } };
            gui.m_moveItemEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = Sounds["moveitem"] } };

            GameObject element = Make("Element", root.transform, true);
            element.SetActive(false);
            element.AddComponent<UIInputHandler>();
            element.AddComponent<UITooltip>().m_tooltipPrefab = element;
            InventoryElement e = element.AddComponent<InventoryElement>();
            e.m_icon = Rect("icon", element.transform, 0f, 0f, 48f, 48f).gameObject.AddComponent<Image>();
            e.m_queued = Rect("queued", element.transform, 0f, 0f, 64f, 64f).gameObject.AddComponent<Image>();
            e.m_selected = Rect("selected", element.transform, 0f, 0f, 64f, 64f).gameObject;
            e.m_selected.AddComponent<Image>().sprite = new Sprite { name = "selection_frame" };
            e.m_amount = Rect("amount", element.transform, 20f, -20f, 40f, 20f).gameObject.AddComponent<TextMeshProUGUI>();

            GameObject drag = Make("DragItem", root.transform, true);
            drag.SetActive(false);
            Rect("icon", drag.transform, 0f, 0f, 48f, 48f).gameObject.AddComponent<Image>();
            gui.m_dragItemPrefab = drag;

            gui.m_playerGrid = Grid("PlayerGrid", player, element, -250f);
            gui.ContainerGrid = Grid("ContainerGrid", container, element, -250f);
            root.SetActive(true);
            return gui;
        }

        private InventoryGrid Grid(string name, RectTransform panel, GameObject element, float x)
        {
            InventoryGrid grid = Rect(name, panel, x, 100f, 560f, 280f).gameObject.AddComponent<InventoryGrid>();
            grid.m_elementPrefab = element;
            grid.m_gridRoot = (RectTransform)grid.transform;
            grid.m_tooltipAnchor = (RectTransform)grid.transform;
            return grid;
        }

        private static GameObject Sound(string name, string clip)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<AudioSource>();
            go.AddComponent<ZSFX>().m_audioClips = new[] { new AudioClip { name = clip } };
            go.SetActive(true);
            go.hideFlags = HideFlags.HideAndDontSave;
            Sounds[clip] = go;
            return go;
        }

        // Prefabs stay for the whole run, as the game's assets do.
        private static void MakePrefabs()
        {
            if (_chestPrefab != null) return;
            Sound("sfx_inventory_close", "rustle");
            Sound("sfx_gui_click", "click");
            Sound("sfx_pickup", "pickup");
            Sound("sfx_drop", "drop");
            Sound("sfx_gui_moveitem", "moveitem");
            GameObject open = Sound("sfx_chest_open", "chest_open");

            _chestPrefab = new GameObject("piece_chest_wood");
            _chestPrefab.SetActive(false);
            _chestPrefab.AddComponent<Piece>();
            _chestPrefab.AddComponent<Container>().m_openEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = open } };

            GameObject connection = new GameObject("vfx_ExtensionConnection");
            connection.SetActive(false);
            GameObject poff = new GameObject("poff");
            poff.transform.SetParent(connection.transform, false);
            Material glow = new Material { name = "poff_glow" };
            glow.SetColor(Shader.PropertyToID("_EmissionColor"), new Color(2f, 1.6f, 0.8f));
            poff.AddComponent<Renderer>().sharedMaterials = new[] { glow };
            poff.AddComponent<Light>().color = new Color(1f, 0.8f, 0.4f);
            new GameObject("beam").transform.SetParent(connection.transform, false);
            _extensionPrefab = new GameObject("piece_extension");
            _extensionPrefab.SetActive(false);
            _extensionPrefab.AddComponent<StationExtension>().m_connectionPrefab = connection;

            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            _trader = Sprite.Create(tex, new UnityEngine.Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            _trader.name = "mapicon_trader";
        }

        /// <summary>Places a container. Flags: locked, warded, unbuilt, cart, ship, drawer, busy,
        /// owner=PEER, player (another player's own), size=WxH.</summary>
        public Container Place(string name, Vector3 at, params string[] flags)
        {
            bool Has(string f) => flags.Contains(f);
            string Value(string key) => flags.FirstOrDefault(f => f.StartsWith(key + "="))?.Substring(key.Length + 1);
            GameObject root = Make(name);
            root.transform.position = at;
            GameObject go = root;
            if (Has("ship") || Has("cart"))
            {
                if (Has("ship")) root.AddComponent<Ship>();
                go = Make("storage", root.transform);
            }
            go.SetActive(false);
            ZNetView view = go.AddComponent<ZNetView>();
            if (Value("owner") is string owner) view.m_initialOwner = long.Parse(owner);
            if (!Has("cart") && !Has("ship") && !Has("drawer"))
                go.AddComponent<Piece>().m_creator = Has("unbuilt") ? 0 : Has("locked") ? 999 : Player.GetPlayerID();
            if (Has("player")) go.AddComponent<Player>().m_playerID = 999;
            go.AddComponent<Collider>();
            Container c = go.AddComponent<Container>();
            c.m_name = Has("drawer") ? "piece_chest_drawer" : name;
            c.m_openEffects.m_effectPrefabs = _chestPrefab.GetComponent<Container>().m_openEffects.m_effectPrefabs;
            if (Value("size") is string size)
            {
                string[] wh = size.Split('x');
                c.m_width = int.Parse(wh[0]);
                c.m_height = int.Parse(wh[1]);
            }
            if (Has("locked")) c.m_privacy = Container.PrivacySetting.Private;
            if (Has("cart")) c.m_wagon = root.AddComponent<Vagon>();
            go.SetActive(true);
            if (Has("warded")) Make("ward", null).AddComponent<PrivateArea>().transform.position = at;
            if (Has("busy"))
            {
                if (Has("cart")) c.m_wagon.m_inUse = true;
                else c.SetInUse(true);
            }
            Containers[name] = c;
            return c;
        }

        public static ItemDrop.ItemData Item(string name, int count)
        {
            (ItemDrop.ItemData.ItemType type, int max, float weight) = Table.TryGetValue(name, out var row) ? row : throw new ArgumentException("No such item: " + name);
            return new ItemDrop.ItemData { m_shared = Shared(name, type, max, weight), m_stack = count };
        }

        private static readonly Dictionary<string, ItemDrop.ItemData.SharedData> SharedByName = new Dictionary<string, ItemDrop.ItemData.SharedData>();

        private static ItemDrop.ItemData.SharedData Shared(string name, ItemDrop.ItemData.ItemType type, int max, float weight) =>
            SharedByName.TryGetValue(name, out var s) ? s : SharedByName[name] = new ItemDrop.ItemData.SharedData { m_name = "$item_" + name, m_itemType = type, m_maxStackSize = max, m_weight = weight };

        /// <summary>The items the host can give: materials, ammo, food, trophies, tools.</summary>
        public static readonly Dictionary<string, (ItemDrop.ItemData.ItemType, int, float)> Table = new Dictionary<string, (ItemDrop.ItemData.ItemType, int, float)>
        {
            ["wood"] = (ItemDrop.ItemData.ItemType.Material, 50, 2f),
            ["stone"] = (ItemDrop.ItemData.ItemType.Material, 50, 2f),
            ["resin"] = (ItemDrop.ItemData.ItemType.Material, 50, 0.3f),
            ["arrows"] = (ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f),
            ["bolts"] = (ItemDrop.ItemData.ItemType.Ammo, 100, 0.2f),
            ["berries"] = (ItemDrop.ItemData.ItemType.Consumable, 50, 0.1f),
            ["mead"] = (ItemDrop.ItemData.ItemType.Consumable, 10, 1f),
            ["trophy_boar"] = (ItemDrop.ItemData.ItemType.Trophy, 20, 2f),
            ["trophy_deer"] = (ItemDrop.ItemData.ItemType.Trophy, 20, 2f),
            ["axe"] = (ItemDrop.ItemData.ItemType.Tool, 1, 2f),
            ["hammer"] = (ItemDrop.ItemData.ItemType.Tool, 1, 2f),
        };

        /// <summary>Gives items into an inventory, at a slot when one is named.</summary>
        public static void Give(Inventory inv, string item, int count, int x = -1, int y = -1)
        {
            ItemDrop.ItemData data = Item(item, count);
            if (x < 0) inv.AddItem(data);
            else inv.AddItem(data, count, x, y);
        }

        public void Dispose()
        {
            if (InventoryGui.IsVisible()) Gui.Hide();
            foreach (GameObject go in _objects) Object.DestroyImmediate(go);
            Input.Reset();
            ZNet.SetServerFlags(false, false);
            ZNetView.Sent.Clear();
            ZDOMan.instance.m_forced.Clear();
            AudioSource.Played.Clear();
            Humanoid.Dropped.Clear();
        }
    }

    /// <summary>The plug-in's settings by section and key, as text.</summary>
    public sealed class ConfigFileView
    {
        private readonly BepInEx.Configuration.ConfigFile _file;
        public ConfigFileView(BepInEx.Configuration.ConfigFile file) { _file = file; }
        /// <summary>Every setting back at its default.</summary>
        public void Reset()
        {
            foreach (BepInEx.Configuration.ConfigDefinition d in _file.Keys) _file[d.Section, d.Key].BoxedValue = _file[d.Section, d.Key].DefaultValue;
        }

        public string this[string section, string key]
        {
            get => _file[section, key].GetSerializedValue();
            set => _file[section, key].SetSerializedValue(value);
        }
    }
}
