// Stand-in for Path of Valheiman: the skill gem board (the player's gems on a grid of hexes), the
// panel that draws it with one hex view per hex, and PoV's character module that opens the board.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static PassiveTree.UI.Parts;

namespace PassiveTree.Gems
{
    /// <summary>A player's gem board: hexes by id, each empty or holding a gem, switched on or off.</summary>
    public sealed class SkillBoard
    {
        static readonly Dictionary<long, SkillBoard> All = new Dictionary<long, SkillBoard>();

        public readonly List<string> Hexes = new List<string> { "0,0", "1,0", "0,1", "-1,1", "-1,0", "0,-1", "1,-1" };
        public readonly Dictionary<string, ItemDrop.ItemData> Gems = new Dictionary<string, ItemDrop.ItemData>();
        public readonly HashSet<string> Off = new HashSet<string>();

        public static SkillBoard Of(Player player)
        {
            long id = player ? player.GetPlayerID() : 0;
            if (!All.TryGetValue(id, out SkillBoard b)) All[id] = b = new SkillBoard();
            return b;
        }

        public void Place(string hex, ItemDrop.ItemData gem)
        {
            Gems[hex] = gem;
            GemPlayer.Changes++;
        }
    }

    /// <summary>One hex of the board: its gem's icon, and PoV's own tooltip bubble.</summary>
    public class HexView : MonoBehaviour
    {
        public string Id;
        public Image Icon;
        UITooltip tip;
        internal ItemDrop.ItemData Gem;

        void Awake()
        {
            tip = gameObject.AddComponent<UITooltip>();
        }

        /// <summary>Fills the bubble with the hex's gem (or says the hex is empty).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tip()
        {
            tip.enabled = true;
            ItemTooltip.Show(tip, Gem);
            tip.Set(Gem == null ? "$pov_hex_empty" : Gem.m_shared.m_name, Gem == null ? "$pov_hex_empty_desc" : Gem.m_shared.m_description);
        }
    }

    /// <summary>The gem board panel: a title, a banner, the board of hexes with its links, and a caption.</summary>
    public class GemBoardPanel
    {
        const float Hex = 56f;
        readonly InventoryGui gui;
        readonly RectTransform root;
        readonly TMP_Text title, banner, homeCaption;
        readonly RectTransform boardBox, board, links;
        readonly Dictionary<string, HexView> hexes = new Dictionary<string, HexView>();
        readonly Dictionary<string, HexView> homes = new Dictionary<string, HexView>();
        SkillBoard _shown;

        public GemBoardPanel(RectTransform host, TMP_FontAsset font, InventoryGui gui)
        {
            this.gui = gui;
            root = Make(host, "gemboard");
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.sizeDelta = Vector2.zero;
            title = Text(root, "title", font);
            title.text = "Skill gems";
            banner = Text(root, "banner", font);
            boardBox = Make(root, "boardBox");
            board = Make(root, "board");
            board.sizeDelta = new Vector2(400f, 320f);
            board.anchoredPosition = new Vector2(0f, -104f);
            links = Make(root, "links");
            homeCaption = Text(root, "homeCaption", font);
            new GameObject("Opaque underlay", typeof(RectTransform)).transform.SetParent(root, false);
        }

        public void Show(bool on) => root.gameObject.SetActive(on);
        public void Fit(Vector2 min, Vector2 size) { }
        public void Closed() { }

        /// <summary>Draws the player's board: one hex view per hex, with the gem it holds.</summary>
        public void Tick(Player player)
        {
            SkillBoard b = SkillBoard.Of(player);
            if (b != _shown) { _shown = b; SyncHomes(); }
            foreach (string id in b.Hexes)
            {
                if (!hexes.TryGetValue(id, out HexView view) || !view)
                {
                    string[] qr = id.Split(',');
                    RectTransform rt = Make(board, "hex " + id);
                    rt.sizeDelta = new Vector2(Hex, Hex);
                    rt.anchoredPosition = new Vector2(int.Parse(qr[0]) * Hex + int.Parse(qr[1]) * Hex * 0.5f, -int.Parse(qr[1]) * Hex * 0.87f);
                    view = hexes[id] = rt.gameObject.AddComponent<HexView>();
                    view.Id = id;
                    view.Icon = rt.gameObject.AddComponent<Image>();
                    view.Tip();
                }
                b.Gems.TryGetValue(id, out ItemDrop.ItemData gem);
                if (view.Gem != gem || view.Icon.sprite == null && gem != null)
                {
                    view.Gem = gem;
                    view.Icon.sprite = gem?.GetIcon();
                    view.Tip();
                }
                view.Icon.color = b.Off.Contains(id) ? new Color(1f, 1f, 1f, 0.4f) : Color.white;
            }
            banner.text = b.Gems.Count == 0 ? "Socket a gem from your bag" : b.Gems.Count + " gems on the board";
        }

        /// <summary>The home hexes (where the board starts) again from the board.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SyncHomes()
        {
            homes.Clear();
            if (_shown == null || !hexes.TryGetValue(_shown.Hexes[0], out HexView home)) return;
            homes[_shown.Hexes[0]] = home;
        }

        /// <summary>A hex clicked: left switches its gem on or off, right takes the gem out into the bag.</summary>
        void Click(string id, PointerEventData.InputButton button)
        {
            if (_shown == null || !_shown.Gems.TryGetValue(id, out ItemDrop.ItemData gem)) return;
            if (button == PointerEventData.InputButton.Left)
            {
                if (!_shown.Off.Remove(id)) _shown.Off.Add(id);
                return;
            }
            _shown.Gems.Remove(id);
            Player.m_localPlayer?.GetInventory().AddItem(gem);
        }

        void Hover(string id, bool on) { if (hexes.TryGetValue(id, out HexView v) && on) v.Tip(); }
    }

}

namespace PassiveTree.Gear
{
    /// <summary>PoV's character module: its key opens the inventory on the gem board.</summary>
    public static class Module
    {
        public static bool SkillsAsked { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ShowSkills()
        {
            SkillsAsked = true;
            if (InventoryGui.instance && !InventoryGui.IsVisible()) InventoryGui.instance.Show(null);
        }
    }
}
