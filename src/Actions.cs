using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace SelroDor;

/// <summary>Carrying out the bottom bar's buttons — the sorts and the stacks — so the hover panel and the middle clicks can share it.</summary>
internal static class Actions
{
    /// <summary>A click that changes something briefly holds back its result.</summary>
    internal const float ResultDelay = 0.1f;

    /// <summary>
    /// Cached on first find and reused for every later click; stays null while no enabled closing
    /// effect carries a ZSFX, so the search repeats on each call until one does.
    /// </summary>
    private static GameObject _rustle;

    /// <summary>Run a button's action, with what the button would do look-wise.</summary>
    internal static void Do(StackAction action, bool chest)
    {
        var player = Player.m_localPlayer;
        // Nothing plays or wiggles without a local player or while teleporting; the method simply
        // returns.
        if (action == StackAction.None || player == null || player.IsTeleporting())
        {
            return;
        }

        // The rustle plays on every accepted click, before knowing whether anything changed.
        Rustle();

        var changed = false;
        try
        {
            switch (action)
            {
                case StackAction.Sort:
                case StackAction.SortByWeight:
                    var byWeight = action == StackAction.SortByWeight;
                    changed = Sorting.Run(chest, byWeight ? Sorting.Mode.Weight : Sorting.Mode.Type);
                    if (changed)
                    {
                        ButtonFeel.Wiggle(chest, byWeight ? -1f : 1f);
                        if (byWeight)
                        {
                            WeightShake.Shake(chest);
                        }
                    }
                    break;
                case StackAction.QuickStack:
                    changed = QuickStack.Run(player, chest) > 0;
                    if (changed)
                    {
                        Later(player.m_pickupEffects);
                    }
                    break;
                case StackAction.Restock:
                    changed = Restock.Run(player, chest) > 0;
                    if (changed)
                    {
                        Later(player.m_dropEffects);
                    }
                    break;
                case StackAction.QuickStackAndRestock:
                    var moved = QuickStack.Run(player, chest);
                    var stocked = Restock.Run(player, chest);
                    changed = moved > 0 || stocked > 0;
                    if (changed)
                    {
                        // When both ran, the pickup sound wins over the drop sound as soon as
                        // anything was stacked away.
                        Later(moved > 0 ? player.m_pickupEffects : player.m_dropEffects);
                    }
                    break;
                case StackAction.Everything:
                    // Every container the stacks touched is sorted after them.
                    StackifyEffects.Used.Clear();
                    var pulled = QuickStack.Run(player, chest);
                    var fed = Restock.Run(player, chest);
                    // Copied because Used is cleared on the next line.
                    var touched = new List<Container>(StackifyEffects.Used);
                    StackifyEffects.Used.Clear();
                    var sorted = Sorting.RunAll(touched, Sorting.Mode.Type);
                    changed = pulled > 0 || fed > 0 || sorted > 0;
                    // The sound follows only the stacks; a sort alone gives the wiggle but no
                    // sound.
                    if (pulled > 0 || fed > 0)
                    {
                        Later(pulled > 0 ? player.m_pickupEffects : player.m_dropEffects);
                    }
                    if (sorted > 0)
                    {
                        ButtonFeel.Wiggle(chest, 1);
                    }
                    break;
            }
        }
        catch (Exception e)
        {
            StackifyPlugin.Log.LogWarning("Stackify action failed: " + e);
        }

        // Any action that changed nothing, including one that threw, gets the squeeze instead of a
        // wiggle.
        if (!changed)
        {
            ButtonFeel.Squeeze(chest);
        }
        StackifyButtons.RefreshHover();
    }

    /// <summary>Carry out the stacking part of dropping an item straight on a button.</summary>
    internal static void DropOn(bool chest, ItemDrop.ItemData item, Inventory from)
    {
        var player = Player.m_localPlayer;
        if (player == null || item == null)
        {
            return;
        }

        Rustle();

        var taken = 0;
        try
        {
            if (chest)
            {
                // Without an open gui the container is null and the restock is left to handle
                // that.
                var container = InventoryGui.instance != null ? StackifyPlugin.CurrentContainer(InventoryGui.instance) : null;
                taken = Restock.RunOnly(player, container, item);
            }
            else if (from == player.GetInventory())
            {
                taken = QuickStack.Run(player, false, only: item);
            }
        }
        catch (Exception e)
        {
            StackifyPlugin.Log.LogWarning("Stackify drop failed: " + e);
        }

        if (taken > 0)
        {
            // The dragged item is let go only when some of it was actually moved.
            StackifyPlugin.DropDragItem();
            Later(chest ? player.m_dropEffects : player.m_pickupEffects);
        }
        else
        {
            ButtonFeel.Squeeze(chest);
        }
        StackifyButtons.RefreshHover();
    }

    /// <summary>Play the inventory's rustle, found once among the gui's closing effects.</summary>
    internal static void Rustle()
    {
        var gui = InventoryGui.instance;
        if (_rustle == null && gui != null && gui.m_closeInventoryEffects != null)
        {
            foreach (var effect in gui.m_closeInventoryEffects.m_effectPrefabs)
            {
                if (effect != null && effect.m_enabled && effect.m_prefab != null
                    && effect.m_prefab.GetComponentInChildren<ZSFX>(true) != null)
                {
                    _rustle = effect.m_prefab;
                    break;
                }
            }
        }
        if (_rustle != null)
        {
            StackifyEffects.PlayUi(_rustle, 1.25f);
        }
    }

    /// <summary>Play a sound once the change has landed, after a short delay.</summary>
    internal static void Later(EffectList sound)
    {
        StackifyEffects.Runner.Get().StartCoroutine(After(ResultDelay, () =>
        {
            StackifyEffects.PlayUi(sound);
        }));
    }

    internal static IEnumerator After(float seconds, Action then)
    {
        // Realtime, so the delay still runs out when the game's time scale is paused or slowed.
        yield return new WaitForSecondsRealtime(seconds);
        then();
    }

    /// <summary>Which action a mouse button means, given whether shift is held; none where the button means nothing.</summary>
    internal static StackAction ForButton(int button, bool shift)
    {
        switch (button)
        {
            case 0: return shift ? StackifyPlugin.ShiftLeftClick.Value : StackifyPlugin.LeftClick.Value;
            case 1: return shift ? StackifyPlugin.ShiftRightClick.Value : StackifyPlugin.RightClick.Value;
            case 2: return shift ? StackifyPlugin.ShiftMiddleClick.Value : StackifyPlugin.MiddleClick.Value;
            default: return StackAction.None;
        }
    }

    /// <summary>Whether shift is held — either one counts.</summary>
    internal static bool Shift() =>
        Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);

    /// <summary>What each action does, as part of a larger action's line when it is only part.</summary>
    internal static string Describe(StackAction a) => a switch
    {
        StackAction.Sort => "sort by type",
        StackAction.SortByWeight => "sort by weight",
        StackAction.QuickStack => "quick stack",
        StackAction.Restock => "restock",
        StackAction.QuickStackAndRestock => "quick stack, restock",
        StackAction.Everything => "quick stack, restock, sort all used",
        _ => null
    };

    /// <summary>A middle click in the inventory: the container's pane acts on the chest, the player's pane on the player, and on the drop button the line between the two panes splits them.</summary>
    private static void Clicked(GameObject source, Vector2 mouse)
    {
        var gui = InventoryGui.instance;
        if (gui == null || !InventoryGui.IsVisible() || source == null)
        {
            return;
        }

        var action = Shift() ? StackifyPlugin.PanelShiftMiddleClick.Value : StackifyPlugin.PanelMiddleClick.Value;
        // A click while an item is being dragged is ignored, leaving the drag alone.
        if (action == StackAction.None || StackifyPlugin.DragGo(gui) != null)
        {
            return;
        }

        var playerPane = gui.m_player;
        var containerPane = gui.m_container;
        if (playerPane == null)
        {
            return;
        }

        // The container side counts only with a container open and its pane active; otherwise
        // everything falls to the player.
        var open = StackifyPlugin.CurrentContainer(gui) != null
            && containerPane != null && containerPane.gameObject.activeInHierarchy;

        var t = source.transform;
        var onDropButton = gui.m_dropButton != null && t == gui.m_dropButton.transform;
        int chest;
        // The container pane is checked first, so a source under both panes acts on the chest.
        if (open && t.IsChildOf(containerPane))
        {
            chest = 1;
        }
        else if (t.IsChildOf(playerPane))
        {
            chest = 0;
        }
        else if (onDropButton)
        {
            // The split is halfway between the player pane's bottom and the container pane's top:
            // with those at 400 and 500, a click at y 450 or above acts on the player, below it on
            // the chest.
            chest = !open ? 0 : mouse.y >= (Edge(playerPane, false) + Edge(containerPane, true)) * 0.5f ? 0 : 1;
        }
        else
        {
            return;
        }

        Do(action, chest == 1);
    }

    /// <summary>A pane's bottom or top edge in screen space, whichever end the corners land on there.</summary>
    private static float Edge(RectTransform r, bool top)
    {
        var corners = new Vector3[4];
        r.GetWorldCorners(corners);
        var cam = Cam(r);
        // Starting from the opposite extreme makes the first corner always replace the start
        // value.
        var y = top ? float.MinValue : float.MaxValue;
        foreach (var c in corners)
        {
            var s = RectTransformUtility.WorldToScreenPoint(cam, c).y;
            y = top ? Mathf.Max(y, s) : Mathf.Min(y, s);
        }
        return y;
    }

    private static bool Over(RectTransform r, Vector2 screen) =>
        r.gameObject.activeInHierarchy
        && RectTransformUtility.RectangleContainsScreenPoint(r, screen, Cam(r));

    private static Camera Cam(RectTransform r)
    {
        var canvas = r.GetComponentInParent<Canvas>();
        // Overlay canvases take a null camera for screen conversions; other modes use the root
        // canvas's camera.
        return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.worldCamera : null;
    }

    /// <summary>Passes a middle click on a pane or the drop button on to the inventory's click handling.</summary>
    internal sealed class PanelMiddleClick : MonoBehaviour, IPointerDownHandler
    {
        public void OnPointerDown(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Middle)
            {
                Clicked(gameObject, e.position);
            }
        }
    }

    /// <summary>Wire the drop button and the panels themselves once the gui has been built.</summary>
    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    private static class PanelClickSetup
    {
        private static void Postfix(InventoryGui __instance)
        {
            if (__instance.m_dropButton != null)
            {
                Add(__instance.m_dropButton.gameObject);
            }
            if (__instance.m_player != null)
            {
                Add(__instance.m_player.gameObject);
            }
            if (__instance.m_container != null)
            {
                Add(__instance.m_container.gameObject);
            }
        }

        private static void Add(GameObject go)
        {
            if (go.GetComponent<PanelMiddleClick>() == null)
            {
                go.AddComponent<PanelMiddleClick>();
            }
        }
    }

    /// <summary>A slot's own input handler gets the middle click, so it is passed on from there.</summary>
    [HarmonyPatch(typeof(UIInputHandler), nameof(UIInputHandler.OnPointerDown))]
    private static class SlotMiddleClick
    {
        private static void Postfix(UIInputHandler __instance, PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Middle
                && __instance.GetComponent<PanelMiddleClick>() == null)
            {
                Clicked(__instance.gameObject, eventData.position);
            }
        }
    }
}
