// Stand-in for the game's inventory screen: the two grids of slots, selection and drag of stacks,
// tooltips, and the HUD bits the plug-in reads. Only what the plug-in and the host use.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public GameObject m_gamepadFocusObject;
    public string m_topic = "";
    public string m_text = "";

    /// <summary>
    /// Only the topic and text are stored here; the anchor and fixed position are ignored, while
    /// the game's tooltip uses them to place itself when shown.
    /// </summary>
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
    }
}

public class UIInputHandler : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public Action<UIInputHandler> m_onLeftDown, m_onRightDown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) m_onLeftDown?.Invoke(this);
        else if (eventData.button == PointerEventData.InputButton.Right) m_onRightDown?.Invoke(this);
    }

    /// <summary>
    /// Releasing a button does nothing in this stub, unlike the game's handler, which also reports
    /// button releases to callbacks of its own.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerUp(PointerEventData eventData) { }
}

public class InventoryElement : MonoBehaviour
{
    public Image m_icon;
    public Image m_queued;
    public GameObject m_selected;
    public TMP_Text m_amount;
    public Vector2i Position { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(Vector2i position) => Position = position;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public RectTransform m_tooltipAnchor;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;
    private Inventory m_inventory;
    private readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    /// <summary>Shows the inventory: the slots are made anew when the size changed, then filled.</summary>
    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        int w = inventory.GetWidth(), h = inventory.GetHeight();
        if (m_elements.Count != w * h)
        {
            foreach (InventoryElement e in m_elements) Destroy(e.gameObject);
            m_elements.Clear();
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    GameObject go = Instantiate(m_elementPrefab, m_gridRoot, false);
                    go.name = $"slot {x},{y}";
                    go.transform.localPosition = new Vector3(x * 70f, -y * 70f, 0f);
                    go.SetActive(true);
                    UIInputHandler input = go.GetComponent<UIInputHandler>();
                    input.m_onLeftDown = OnLeftDown;
                    input.m_onRightDown = OnRightDown;
                    InventoryElement element = go.GetComponent<InventoryElement>();
                    m_elements.Add(element);
                    element.Initialize(new Vector2i(x, y));
                }
        }
        foreach (InventoryElement e in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(e.Position.x, e.Position.y);
            e.m_icon.enabled = item != null;
            e.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
            UITooltip tip = e.GetComponent<UITooltip>();
            if (item != null) tip.Set(item.m_shared.m_name, ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, 0f));
            else tip.Set("", "");
        }
    }

    private Vector2i GetButtonPos(GameObject go)
    {
        int i = m_elements.FindIndex(e => e.gameObject == go);
        return i < 0 ? new Vector2i(-1, -1) : m_elements[i].Position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnLeftDown(UIInputHandler clickHandler)
    {
        Vector2i pos = GetButtonPos(clickHandler.gameObject);
        if (pos.x < 0) return;
        Modifier mod = ZInput.GetKey(KeyCode.LeftShift) ? Modifier.Split : ZInput.GetKey(KeyCode.LeftControl) ? Modifier.Move : Modifier.Select;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos, mod);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightDown(UIInputHandler element)
    {
        Vector2i pos = GetButtonPos(element.gameObject);
        if (pos.x < 0) return;
        m_onRightClick?.Invoke(this, m_inventory.GetItemAt(pos.x, pos.y), pos);
    }

    /// <summary>Drops an amount of a held stack on a slot: placed, merged or swapped.</summary>
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at == null || at.IsSameType(item)) return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
        if (amount != item.m_stack) return false;
        Vector2i from = item.m_gridPos;
        fromInventory.RemoveItem(item);
        m_inventory.RemoveItem(at);
        item.m_gridPos = pos;
        at.m_gridPos = from;
        m_inventory.GetAllItems().Add(item);
        fromInventory.GetAllItems().Add(at);
        m_inventory.Changed(true, true);
        fromInventory.Changed(true, true);
        return true;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_container;
    public InventoryGrid m_playerGrid;
    private InventoryGrid m_containerGrid;
    public TMP_Text m_armor, m_weight, m_containerWeight;
    public Button m_dropButton, m_takeAllButton;
    public EffectList m_closeInventoryEffects = new EffectList();
    public EffectList m_moveItemEffects = new EffectList();
    public GameObject m_dragItemPrefab;
    private Container m_currentContainer;
    private GameObject m_dragGo;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private bool m_visible;

    public InventoryGrid ContainerGrid { get => m_containerGrid; set => m_containerGrid = value; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_playerGrid.m_onSelected = OnSelectedItem;
        m_playerGrid.m_onRightClick = OnRightClickItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onRightClick = OnRightClickItem;
        m_player.gameObject.SetActive(false);
        m_container.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        m_visible = true;
        m_currentContainer = Container.s_openHere = container;
        container?.SetInUse(true);
        m_player.gameObject.SetActive(true);
        m_container.gameObject.SetActive(container != null);
        UpdateGrids();
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        SetupDragItem(null, null, 1);
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = Container.s_openHere = null;
        m_player.gameObject.SetActive(false);
        m_container.gameObject.SetActive(false);
    }

    private void UpdateGrids()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible || player == null) return;
        m_playerGrid.UpdateInventory(player.GetInventory());
        // The armor value always shows 0 in this stub, unlike the game, which shows the local
        // player's body armor.
        m_armor.text = "0";
        m_weight.text = Mathf.Max(0f, player.GetInventory().GetTotalWeight()).ToString("0") + "/" + player.GetMaxCarryWeight().ToString("0");
        if (m_currentContainer != null)
        {
            m_containerGrid.UpdateInventory(m_currentContainer.GetInventory());
            m_containerWeight.text = m_currentContainer.GetInventory().GetTotalWeight().ToString("0");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!m_visible) return;
        UpdateItemDrag();
        UpdateGrids();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateItemDrag()
    {
        // The drag icon is never moved in this stub, unlike the game, which keeps it under the
        // mouse pointer while a stack is held.
        if (m_dragGo == null) return;
        if (ZInput.GetMouseButton(1))
        {
            SetupDragItem(null, null, 1);
            return;
        }
        if (m_dragItem == null || !m_dragInventory.ContainsItem(m_dragItem)) SetupDragItem(null, null, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
        {
            Destroy(m_dragGo);
            m_dragGo = null;
            m_dragItem = null;
            m_dragInventory = null;
        }
        if (item == null) return;
        m_dragGo = Instantiate(m_dragItemPrefab, transform, false);
        m_dragGo.SetActive(true);
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    // The game's selection: pick up, place, merge, swap, and with Move send to the other inventory.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (m_dragGo != null)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            m_moveItemEffects.Create(transform.position, Quaternion.identity);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            if (m_currentContainer == null) return;
            Inventory from = grid.GetInventory();
            Inventory to = from == player.GetInventory() ? m_currentContainer.GetInventory() : player.GetInventory();
            to.MoveItemToThis(from, item);
            m_moveItemEffects.Create(transform.position, Quaternion.identity);
            return;
        }
        SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    // The game uses or equips the item; the stand-in has nothing to use it on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos) { }
}

public class GuiBar : MonoBehaviour
{
    private Color m_originalColor;
    public void SetColor(Color color) => m_originalColor = color;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GuiBar m_staminaBar2Fast;
}

public class Minimap : MonoBehaviour
{
    public class LocationSpriteData
    {
        public string m_name;
        public Sprite m_icon;
    }

    public static Minimap instance;
    public List<LocationSpriteData> m_locationIcons = new List<LocationSpriteData>();
}

public class ButtonSfx : MonoBehaviour
{
    public GameObject m_sfxPrefab;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class ZInput
{
    public static bool GetKey(KeyCode key) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
}
