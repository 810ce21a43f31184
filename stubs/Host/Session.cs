// Stand-in for the game itself: turns typed commands into the player's input and the world's
// setup, and prints what they show. One command a line; see README for the list.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    public sealed class Session
    {
        public World World { get; }
        private GameObject _hovered;
        private int _logSeen, _soundsSeen;

        public Session(World world) { World = world; }

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Runs one command and returns what it prints.</summary>
        public string Run(string line)
        {
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0 || a[0].StartsWith("#")) return "";
            Player p = World.Player;
            switch (a[0])
            {
                case "place":
                    World.Place(a[1], new Vector3(F(a[2]), F(a[3]), F(a[4])), a.Skip(5).ToArray());
                    return "";
                case "give":
                    World.Give(Inv(a[3]), a[1], int.Parse(a[2]), a.Length > 5 ? int.Parse(a[4]) : -1, a.Length > 5 ? int.Parse(a[5]) : -1);
                    return "";
                case "pickup":
                    p.GetInventory().AddItem(World.Item(a[1], int.Parse(a[2])));
                    return "";
                case "peers":
                    World.Net.m_peers.Clear();
                    for (int i = 0; i < int.Parse(a[1]); i++) World.Net.m_peers.Add(new ZNetPeer { m_uid = 100 + i });
                    return "";
                case "server":
                    ZNet.SetServerFlags(a.Contains("public"), a.Contains("open"));
                    return "";
                case "open":
                    World.Gui.Show(a.Length > 1 ? World.Containers[a[1]] : null);
                    Engine.Frame(1f / 30f);
                    return "";
                case "close":
                    World.Gui.Hide();
                    return "";
                case "key":
                    Input.SetKey(Enum.Parse<KeyCode>(a[1]), a.Length < 3 || a[2] == "down");
                    return "";
                // A click sends only pointer-down and then pointer-up through ExecuteHierarchy,
                // whereas Unity's input module also raises OnPointerClick on release over the
                // pressed object; no command here raises it.
                case "click":
                    Pointer(a[1], a.Length > 2 ? a[2] : "left", true, a);
                    Pointer(a[1], a.Length > 2 ? a[2] : "left", false, a);
                    return "";
                case "down":
                case "up":
                    Pointer(a[1], a.Length > 2 ? a[2] : "left", a[0] == "down", a);
                    return "";
                case "enter":
                    Hover(Target(a[1]));
                    return "";
                case "leave":
                    Hover(null);
                    return "";
                case "scroll":
                    ExecuteEvents.ExecuteHierarchy<IScrollHandler>(Target(a[1]), new PointerEventData { scrollDelta = new Vector2(0f, F(a[2])) }, (h, e) => h.OnScroll(e));
                    return "";
                case "number":
                    Input.SetKey(KeyCode.Alpha1 + int.Parse(a[1]) - 1, true);
                    Engine.Frame(1f / 30f);
                    Input.SetKey(KeyCode.Alpha1 + int.Parse(a[1]) - 1, false);
                    return "";
                case "wait":
                    Engine.Run(F(a[1]));
                    return "";
                case "placestacks":
                    World.Containers[a[1]].StackAll();
                    return "";
                case "drop":
                    ItemDrop.ItemData item = p.GetInventory().GetItemAt(int.Parse(a[1]), int.Parse(a[2]));
                    return p.DropItem(p.GetInventory(), item, a.Length > 3 ? int.Parse(a[3]) : item?.m_stack ?? 0) ? "dropped\n" : "not dropped\n";
                case "set":
                    string[] kv = line.Substring(4).Split('=', 2);
                    string[] sk = kv[0].Trim().Split('/');
                    World.Settings[sk[0], sk[1]] = kv[1].Trim();
                    return "";
                case "rpc":
                    World.Containers[a[1]].GetComponent<ZNetView>().HandleRPC(long.Parse(a[2]), a[3], int.Parse(a[4]));
                    return "";
                case "show":
                    return Grid(Inv(a[1]));
                case "tooltip":
                    UITooltip tip = Target(a[1]).GetComponentInParent<UITooltip>();
                    return tip.m_topic + "\n" + tip.m_text + "\n";
                case "frames":
                    return Frames();
                case "pouches":
                    return Pouches();
                case "log":
                    return Since(ManualLogSource.Lines, ref _logSeen);
                case "sounds":
                    return Since(AudioSource.Played, ref _soundsSeen);
                case "sent":
                    return string.Concat(ZNetView.Sent.Select(s => $"rpc {s.method}({string.Join(",", s.args)}) to {s.target}\n"))
                        + string.Concat(ZDOMan.instance.m_forced.Select(f => $"zdo {f.id} sent\n"));
                case "messages":
                    return string.Concat(p.m_messages.Select(m => m + "\n"));
                case "dropped":
                    return string.Concat(Humanoid.Dropped.Select(d => $"{d.m_shared.m_name} x{d.m_stack}\n"));
                default:
                    return "unknown command: " + a[0] + "\n";
            }
        }

        private static string Since(List<string> lines, ref int seen)
        {
            string text = string.Concat(lines.Skip(seen).Select(l => l + "\n"));
            seen = lines.Count;
            return text;
        }

        public Inventory Inv(string name) => name == "player" ? World.Player.GetInventory() : World.Containers[name].GetInventory();

        /// <summary>inv and chest (the pouches), player and container (the panels), drop, or a slot
        /// as p:X,Y (player) or c:X,Y (container).</summary>
        public GameObject Target(string name)
        {
            InventoryGui gui = World.Gui;
            switch (name)
            {
                case "inv": return gui.transform.Find("Player/NorveRoInventory/HitArea").gameObject;
                case "chest": return gui.transform.Find("Container/NorveRoChest/HitArea").gameObject;
                case "player": return gui.m_player.gameObject;
                case "container": return gui.m_container.gameObject;
                case "drop": return gui.m_dropButton.gameObject;
            }
            InventoryGrid grid = name[0] == 'p' ? gui.m_playerGrid : gui.ContainerGrid;
            string[] xy = name.Substring(2).Split(',');
            return grid.transform.Find($"slot {xy[0]},{xy[1]}").gameObject;
        }

        private void Pointer(string target, string button, bool down, string[] args)
        {
            int b = button == "right" ? 1 : button == "middle" ? 2 : 0;
            int at = Array.IndexOf(args, "at");
            PointerEventData e = new PointerEventData
            {
                button = (PointerEventData.InputButton)b,
                position = at > 0 ? new Vector2(F(args[at + 1]), F(args[at + 2])) : Vector2.zero
            };
            GameObject go = Target(target);
            Input.SetMouseButton(b, down);
            if (down) ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(go, e, (h, d) => h.OnPointerDown(d));
            else ExecuteEvents.ExecuteHierarchy<IPointerUpHandler>(go, e, (h, d) => h.OnPointerUp(d));
            Engine.Frame(1f / 30f);
        }

        /// <summary>
        /// Exit and enter each reach only the first object up the parent chain that handles them,
        /// as ExecuteHierarchy does, whereas Unity's input module sends them to every handling
        /// ancestor the pointer moves into or out of.
        /// </summary>
        private void Hover(GameObject go)
        {
            PointerEventData e = new PointerEventData();
            if (_hovered != null) ExecuteEvents.ExecuteHierarchy<IPointerExitHandler>(_hovered, e, (h, d) => h.OnPointerExit(d));
            _hovered = go;
            if (go != null) ExecuteEvents.ExecuteHierarchy<IPointerEnterHandler>(go, e, (h, d) => h.OnPointerEnter(d));
            Engine.Frame(1f / 30f);
        }

        public static string Grid(Inventory inv)
        {
            StringBuilder sb = new StringBuilder();
            for (int y = 0; y < inv.GetHeight(); y++)
            {
                for (int x = 0; x < inv.GetWidth(); x++)
                {
                    sb.Append(Cell(inv, x, y).PadRight(16));
                }
                sb.Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>The stack at a slot ("woodx5"), or "." for none.</summary>
        public static string Cell(Inventory inv, int x, int y)
        {
            ItemDrop.ItemData i = inv.GetItemAt(x, y);
            return i == null ? "." : i.m_shared.m_name.Replace("$item_", "") + "x" + i.m_stack;
        }

        // Which frames and rings are shown on the slots of both grids.
        public string Frames()
        {
            StringBuilder sb = new StringBuilder();
            foreach ((string side, InventoryGrid grid) in new[] { ("p", World.Gui.m_playerGrid), ("c", World.Gui.ContainerGrid) })
                foreach (InventoryElement e in grid.GetComponentsInChildren<InventoryElement>())
                {
                    string[] shown = e.GetComponentsInChildren<Image>().Where(i => i.enabled && i.name.StartsWith("NorveRo"))
                        .Select(i => i.name.Substring(7) + "#" + ColorUtility.ToHtmlStringRGB(i.color)).ToArray();
                    if (shown.Length > 0) sb.Append($"{side}:{e.Position.x},{e.Position.y} {string.Join(" ", shown)}\n");
                }
            // And the frame on the held item's icon.
            foreach (Image i in World.Gui.GetComponentsInChildren<Image>().Where(i => i.enabled && i.name.StartsWith("NorveRo") && i.transform.parent.name == "DragItem"))
                sb.Append($"held {i.name.Substring(7)}#{ColorUtility.ToHtmlStringRGB(i.color)}\n");
            return sb.ToString();
        }

        // The pouch buttons: icon sprite, count and icon scale.
        public string Pouches()
        {
            StringBuilder sb = new StringBuilder();
            foreach (string path in new[] { "Player/NorveRoInventory", "Container/NorveRoChest" })
            {
                Transform t = World.Gui.transform.Find(path);
                if (t == null) continue;
                Image icon = t.Find("icon").GetComponent<Image>();
                sb.Append($"{t.name} sprite={(icon.sprite != null ? icon.sprite.name : "none")} count={t.Find("value").GetComponent<TMP_Text>().text} scale={icon.transform.localScale.x:0.##}\n");
            }
            return sb.ToString();
        }
    }
}
