// Stand-in for SeneaL UI: its boss bars (a card for each boss near the player, with its health
// track, fading with the card), its build hover (the name and description of the piece chosen on
// the hammer, and its requirement chips counted for building), its effect pills (the effects the
// game's HUD lists), all on its HUD, and the HUD elements other mods offer (each shown by its own
// switch, and moved by the player in the HUD editor).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace LanlaNia.Hud
{
    public sealed class BossBarView
    {
        sealed class Card
        {
            public Character Who;
            public RectTransform Track;
            public CanvasGroup Group;
            public TextMeshProUGUI Name;
        }

        static readonly AccessTools.FieldRef<EnemyHud, Dictionary<Character, EnemyHud.HudData>> Huds =
            AccessTools.FieldRefAccess<EnemyHud, Dictionary<Character, EnemyHud.HudData>>("m_huds");

        readonly RectTransform _root;
        Card[] _cards = new Card[0];

        public bool Shown => _root.gameObject.activeSelf;

        public BossBarView(RectTransform root)
        {
            _root = root;
            root.gameObject.SetActive(false);
        }

        /// <summary>After the game lays out its enemy bars: one card a boss, shown while there is one.</summary>
        internal static void After(EnemyHud __instance) => HudRoot.Bosses.Tick(Huds(__instance).Keys);

        void Tick(IEnumerable<Character> near)
        {
            var bosses = new List<Character>();
            foreach (Character c in near) if (c && c.IsBoss()) bosses.Add(c);
            if (bosses.Count != _cards.Length) System.Array.Resize(ref _cards, bosses.Count);
            for (int i = 0; i < bosses.Count; i++)
            {
                if (_cards[i] == null)
                {
                    RectTransform card = Ui.TL(_root, "boss" + i, 0f, i * 60f, 480f, 56f);
                    _cards[i] = new Card { Group = card.gameObject.AddComponent<CanvasGroup>(), Name = Ui.Label(card, "n", TextStyles.CardLabel, 0f, 0f, 4f, 480f) };
                    _cards[i].Track = Ui.TL(card, "track", 0f, 28f, 480f, 16f);
                    Ui.Img(_cards[i].Track, null, Palette.Brass);
                }
                _cards[i].Who = bosses[i];
                _cards[i].Name.text = bosses[i].m_name;
            }
            if (_root.gameObject.activeSelf != bosses.Count > 0) _root.gameObject.SetActive(bosses.Count > 0);
        }
    }

    public sealed class BuildInfoView
    {
        readonly RectTransform _root;
        readonly TextMeshProUGUI _title, _desc;
        readonly List<ReqChip> _reqs = new List<ReqChip>();
        Piece _piece;
        float _descH = -1f;

        public BuildInfoView(RectTransform root)
        {
            _root = root;
            _title = Ui.Label(root, "title", TextStyles.CardLabel, 0f, 12f, 8f, 336f);
            _desc = Ui.Label(root, "desc", TextStyles.Legend, 0f, 12f, 40f, 336f);
            root.gameObject.SetActive(false);
        }

        /// <summary>One frame: shown while a piece is chosen on the hammer, with its needs under the description; the description is measured again when it changes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(Player player)
        {
            Piece piece = player.GetSelectedPiece();
            if (_root.gameObject.activeSelf != (bool)piece) _root.gameObject.SetActive(piece);
            if (!piece) { _piece = null; return; }
            if (piece != _piece)
            {
                _piece = piece;
                _title.text = Localization.instance.Localize(piece.m_name);
                _desc.text = Localization.instance.Localize(piece.m_description);
                _descH = -1f;
            }
            if (_descH < 0f) _descH = Ui.Measure(_desc, _desc.text, 336f).y;
            Requirements(player, piece.m_resources);
            _root.sizeDelta = new Vector2(360f, 48f + _descH + piece.m_resources.Length * 36f);
        }

        /// <summary>The piece's needs as chips: what the player has of each, counted for building, and what the chests give.</summary>
        void Requirements(Player player, Piece.Requirement[] needs)
        {
            Stock.Build = true;
            for (int i = 0; i < Mathf.Max(needs.Length, _reqs.Count); i++)
            {
                if (i == _reqs.Count) _reqs.Add(new ReqChip(_root, "req" + i));
                if (i >= needs.Length) { _reqs[i].Show(false); continue; }
                string name = needs[i].m_resItem.m_itemData.m_shared.m_name;
                int have = Stock.Count(player, name, -1);
                _reqs[i].Fill(needs[i].m_resItem.m_itemData.GetIcon(), name, needs[i].m_amount, have, have >= needs[i].m_amount, false, null, Stock.FromChests(player, name));
                _reqs[i].Root.anchoredPosition = new Vector2(12f, -48f - _descH - i * 36f);
            }
            Stock.Build = false;
        }
    }
}

namespace LanlaNia.Hud
{
    /// <summary>The pills of the effects on the player that the game's HUD lists.</summary>
    public sealed class StatusEffectsView
    {
        readonly RectTransform _root;
        readonly List<StatusEffect> _list = new List<StatusEffect>();
        readonly List<TextMeshProUGUI> _pills = new List<TextMeshProUGUI>();

        public StatusEffectsView(RectTransform root) { _root = root; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(Player player)
        {
            _list.Clear();
            player.GetSEMan().GetHUDStatusEffects(_list);
            for (int i = 0; i < Mathf.Max(_list.Count, _pills.Count); i++)
            {
                if (i == _pills.Count) _pills.Add(Ui.Label(_root, "pill" + i, TextStyles.Legend, 0f, i * 60f, 0f, 56f));
                _pills[i].gameObject.SetActive(i < _list.Count);
                if (i < _list.Count) _pills[i].text = Localization.instance.Localize(_list[i].m_name);
            }
        }
    }
}

namespace TalmeVik.API
{
    /// <summary>A HUD piece another mod offers to SeneaL UI's HUD: shown by its switch, and placed by the player.</summary>
    public sealed class HudElement
    {
        public RectTransform Rect { get; internal set; }
        /// <summary>The player has moved it in SeneaL UI's HUD editor.</summary>
        public bool Placed { get; internal set; }
        internal bool Removed;
        internal Prefs.Elem Pref;
        public bool Alive => !Removed && Rect;
    }

    /// <summary>The HUD editor's drag on an element: dropped while the editor is open, the element keeps the place it was dropped on, as placed by the player.</summary>
    sealed class Mover : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        internal HudElement Element;
        Vector3 _grab;

        public void OnBeginDrag(PointerEventData data) => _grab = Element.Rect.position - (Vector3)data.position;
        public void OnDrag(PointerEventData data) { }

        public void OnEndDrag(PointerEventData data)
        {
            if (!LanlaNia.Hud.HudEditor.Open) return;
            Element.Rect.position = Input.mousePosition + _grab;
            Element.Placed = true;
        }
    }

    public static class HudElements
    {
        static readonly List<HudElement> Offered = new List<HudElement>();

        /// <summary>Offers the rect as the element «x.owner.id»; its switch is made on the first offer, and the HUD editor can move it.</summary>
        public static HudElement Add(string owner, string id, string name, RectTransform rect)
        {
            var e = new HudElement { Rect = rect, Pref = Prefs.Offered("x." + owner + "." + id, name) };
            rect.gameObject.AddComponent<Mover>().Element = e;
            Offered.Add(e);
            return e;
        }

        public static void Remove(HudElement e)
        {
            e.Removed = true;
            Offered.Remove(e);
        }

        /// <summary>Each element shows while its switch is on.</summary>
        internal static void Tick()
        {
            foreach (HudElement e in Offered)
                if (e.Alive && e.Rect.gameObject.activeSelf != e.Pref.On.Value) e.Rect.gameObject.SetActive(e.Pref.On.Value);
        }
    }
}

namespace LanlaNia.Hud
{
    /// <summary>SeneaL UI's HUD editor: while it is open, the player drags the elements other mods offer to places of their own.</summary>
    public static class HudEditor
    {
        public static bool Open { get; set; }
    }
}
