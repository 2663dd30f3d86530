// Stand-in for SeneaL UI: its round slot (Circ) and its vitals column of eaten foods on the HUD: the
// game's three food slots, one circle per food (a food eaten twice fills one circle, tagged ×2),
// its ring burning down with the time left, the time as a label and how many of it the bag holds.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LanlaNia.Core;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Components
{
    /// <summary>A round slot: a disc with an icon, and a ring around it that fills.</summary>
    public sealed class Circ
    {
        readonly Image _icon, _ring;

        public RectTransform Root { get; }
        /// <summary>How much of the ring is filled, 0 to 1.</summary>
        public float Ring => _ring.fillAmount;

        public Circ(RectTransform parent, string name, int size, BoxStyle style, Sprite icon, Color track, float iconSize, float disc, bool lit, Color fill)
        {
            Root = Ui.Place(Ui.Node(parent, name), 0.5f, 0.5f, 0f, 0f, size, size);
            Ui.Img(Ui.Stretch(Root, "box"), Skin.Circle(size, style), Color.white);
            Ui.Img(Ui.Stretch(Root, "track"), Skin.Circle(size, style, 2), track);
            _ring = Ui.Img(Ui.Stretch(Root, "ring"), Skin.Circle(size, style, 2), lit ? Palette.Gold : fill);
            _ring.type = Image.Type.Filled;
            _ring.fillAmount = 0f;
            Ui.Icon(Root, "disc", Skin.Circle((int)disc, style), Palette.Black60, 0.5f, 0.5f, 0f, 0f, disc);
            _icon = Ui.Icon(Root, "icon", icon, Palette.Brass55, 0.5f, 0.5f, 0f, 0f, iconSize);
        }

        public Sprite Icon => _icon.sprite;

        public void SetIcon(Sprite sprite, Color color)
        {
            _icon.sprite = sprite;
            _icon.color = color;
        }

        public void SetRing(float filled) => _ring.fillAmount = Mathf.Clamp01(filled);
    }
}

namespace LanlaNia.Hud
{
    using LanlaNia.Components;

    /// <summary>The vitals column: the eaten foods, bottom up, built the first frame a local player is there.</summary>
    public sealed class VitalsView
    {
        const int Ring = 32;
        const float Step = 40f;

        public static VitalsView Shown { get; private set; }

        readonly Sprite _fork = Icons.Get("fork");
        RectTransform _foodCol;
        Circ[] _food;
        TextMeshProUGUI[] _foodTime, _foodN;
        int[] _foodLast, _foodNLast, _gIdx, _gCnt;
        float[] _foodTimeX, _foodTimeY;
        RectTransform[] _dbl;
        bool[] _dblOn;

        public VitalsView(RectTransform col)
        {
            _foodCol = col;
            int n = 3;
            _food = new Circ[n];
            _foodTime = new TextMeshProUGUI[n];
            _foodN = new TextMeshProUGUI[n];
            _foodLast = new int[n];
            _foodNLast = new int[n];
            _gIdx = new int[n];
            _gCnt = new int[n];
            _foodTimeX = new float[n];
            _foodTimeY = new float[n];
            _dbl = new RectTransform[n];
            _dblOn = new bool[n];
            TextStyle fx = TextStyles.FoodTime;
            for (int i = 0; i < n; i++)
            {
                float y = (n - 1 - i) * Step;
                _food[i] = new Circ(col, "food" + i, Ring, Styles.Circ, _fork, Palette.Brass55, 16f, 22f, false, Palette.Moss);
                Ui.Place(_food[i].Root, 0f, 0f, 0f, y, Ring, Ring);
                _foodTimeX[i] = 38f;
                _foodTimeY[i] = y + Ring * 0.5f - fx.Size;
                _foodTime[i] = Ui.Text(Ui.Place(Ui.Node(col, "time" + i), 0f, 0f, _foodTimeX[i], _foodTimeY[i], 80f, fx.Size * 2f), fx, TextAlignmentOptions.Center);
                _foodTime[i].gameObject.SetActive(false);
                _foodN[i] = Ui.LabelBottom(_food[i].Root, "n", fx, 1f, 6f, -2f, 30f, TextAlignmentOptions.BottomRight);
                _foodN[i].gameObject.SetActive(false);
                _dbl[i] = Ui.Place(Ui.Node(_food[i].Root, "x2"), 1f, 1f, 17f, 8f, 22f, 14f);
                Ui.Label(_dbl[i], "t", TextStyle.Bold(10.5f, Palette.Ink), 0.5f, 0f, 0f, 22f, TextAlignmentOptions.Top).text = "×2";
                _dbl[i].gameObject.SetActive(false);
                _foodLast[i] = _foodNLast[i] = int.MinValue;
            }
        }

        internal static void Frame(RectTransform hud, Player player)
        {
            if (Shown == null) Shown = new VitalsView(Ui.BL(hud, "vitals", 32f, 160f, 160f, Ring + 2 * Step));
            Shown.Tick(player);
        }

        /// <summary>One frame: the player's foods grouped by name into the three slots, each with its ring, time, count and ×2 tag.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(Player player)
        {
            List<Player.Food> foods = player.GetFoods();
            int groups = 0;
            for (int f = 0; f < foods.Count; f++)
            {
                int g = 0;
                while (g < groups && foods[_gIdx[g]].m_item.m_shared.m_name != foods[f].m_item.m_shared.m_name) g++;
                if (g == groups)
                {
                    if (groups == 3) continue;
                    _gIdx[g] = f;
                    _gCnt[g] = 0;
                    groups++;
                }
                _gCnt[g]++;
            }
            for (int i = 0; i < 3; i++)
            {
                Player.Food food = i < groups ? foods[_gIdx[i]] : null;
                _food[i].SetIcon(food != null ? food.m_item.GetIcon() : _fork, food != null ? Color.white : Palette.Brass55);
                _food[i].SetRing(food != null && food.m_item.m_shared.m_foodBurnTime > 0f ? food.m_time / food.m_item.m_shared.m_foodBurnTime : 0f);
                int secs = food != null ? Mathf.CeilToInt(food.m_time) : int.MinValue;
                if (secs != _foodLast[i])
                {
                    _foodLast[i] = secs;
                    _foodTime[i].text = secs >= 60 ? secs / 60 + "m" : secs + "s";
                    _foodTime[i].gameObject.SetActive(food != null);
                }
                int held = food != null ? player.GetInventory().CountItems(food.m_item.m_shared.m_name) : 0;
                if (held != _foodNLast[i])
                {
                    _foodNLast[i] = held;
                    _foodN[i].text = held.ToString();
                    _foodN[i].gameObject.SetActive(held > 0);
                }
                bool dbl = food != null && _gCnt[i] > 1;
                if (dbl != _dblOn[i])
                {
                    _dblOn[i] = dbl;
                    _dbl[i].gameObject.SetActive(dbl);
                }
            }
        }
    }
}
