// Stand-in for SeneaL UI: its boss bars (a card for each boss near the player, with its health
// track, fading with the card) and its build hover (the name and description of the piece chosen
// on the hammer), both on its HUD.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;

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
        Piece _piece;
        float _descH = -1f;

        public BuildInfoView(RectTransform root)
        {
            _root = root;
            _title = Ui.Label(root, "title", TextStyles.CardLabel, 0f, 12f, 8f, 336f);
            _desc = Ui.Label(root, "desc", TextStyles.Legend, 0f, 12f, 40f, 336f);
            root.gameObject.SetActive(false);
        }

        /// <summary>One frame: shown while a piece is chosen on the hammer; the description is measured again when it changes.</summary>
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
            if (_descH >= 0f) return;
            _descH = Ui.Measure(_desc, _desc.text, 336f).y;
            _root.sizeDelta = new Vector2(360f, 48f + _descH);
        }
    }
}
