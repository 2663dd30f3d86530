// Stand-in for Path of Valheiman: its HUD pieces. The minion bars (one a minion of the player's,
// with their count) beside the game's hotbar, and the buff strip (a slot for each of PoV's timed
// effects on the player: its icon filling as time runs out, the seconds left and a tooltip), both
// drawn by PoV every frame.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static PassiveTree.UI.Parts;

namespace PassiveTree
{
    /// <summary>A creature raised by the player's skills.</summary>
    public class Minion : MonoBehaviour
    {
        public Player Owner;
    }

    public static class TimedStatus
    {
        /// <summary>One of PoV's timed effects (an active skill, the Guardian Stone's recharge ...), by key.</summary>
        public class SE_TreeTimed : StatusEffect
        {
            public string Key = "";
        }
    }
}

namespace PassiveTree.UI
{
    public static class MinionHud
    {
        static HotkeyBar bar;
        static RectTransform root;
        static TMP_Text count;
        static readonly List<Image> bars = new List<Image>();

        /// <summary>The player's living minions.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<global::Character> Mine(Player p) => global::Character.GetAllCharacters()
            .Where(c => c && !c.IsDead() && c.GetComponent<Minion>() is Minion m && m.Owner == p).ToList();

        /// <summary>One frame: a bar a minion, filled by its health, and their count, beside the game's hotbar; nothing with no minions.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Tick(Player p)
        {
            if (!bar && Hud.instance) bar = Hud.instance.GetComponentInChildren<HotkeyBar>(true);
            if (!bar) return;
            if (!root)
            {
                root = Make(bar.transform, "PT_Minions");
                count = Text(root, "count", null);
                bars.Clear();
            }
            List<global::Character> mine = Mine(p);
            if (root.gameObject.activeSelf != mine.Count > 0) root.gameObject.SetActive(mine.Count > 0);
            count.text = "x" + mine.Count;
            for (int i = 0; i < Mathf.Max(mine.Count, bars.Count); i++)
            {
                if (i == bars.Count)
                {
                    bars.Add(Make(root, "bar" + i).gameObject.AddComponent<Image>());
                    bars[i].rectTransform.anchoredPosition = new Vector2(52f + i * 8f, 0f);
                }
                bars[i].gameObject.SetActive(i < mine.Count);
                if (i < mine.Count) bars[i].rectTransform.sizeDelta = new Vector2(6f, 46f * mine[i].GetHealth() / Mathf.Max(1f, mine[i].GetMaxHealth()));
            }
        }
    }

    public static class BuffStrip
    {
        public class Slot
        {
            public string Key;
            public RectTransform Root;
            public CanvasGroup Group;
            public Image Dim, Fill, Frame;
            public TextMeshProUGUI Stacks;
            public UITooltip Tip;
            public StatusEffect Status;
        }

        static RectTransform strip;
        static readonly List<Slot> slots = new List<Slot>();
        static readonly List<StatusEffect> shown = new List<StatusEffect>();

        static Slot NewSlot(int i)
        {
            var s = new Slot { Root = Make(strip, "slot" + i) };
            s.Root.anchoredPosition = new Vector2(i * 44f, 0f);
            s.Group = s.Root.gameObject.AddComponent<CanvasGroup>();
            s.Frame = s.Root.gameObject.AddComponent<Image>();
            s.Dim = Make(s.Root, "dim").gameObject.AddComponent<Image>();
            s.Fill = Make(s.Root, "fill").gameObject.AddComponent<Image>();
            s.Stacks = (TextMeshProUGUI)Text(s.Root, "n", null);
            s.Tip = s.Root.gameObject.AddComponent<UITooltip>();
            return s;
        }

        /// <summary>One frame: a slot for each of PoV's timed effects on the player.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Tick(Hud hud)
        {
            if (!strip) strip = Make(hud.m_rootObject.transform, "PT_BuffStrip");
            shown.Clear();
            if (Player.m_localPlayer) Player.m_localPlayer.GetSEMan().GetHUDStatusEffects(shown);
            shown.RemoveAll(se => !(se is TimedStatus.SE_TreeTimed));
            while (slots.Count < shown.Count) slots.Add(NewSlot(slots.Count));
            for (int i = 0; i < slots.Count; i++)
            {
                Slot s = slots[i];
                s.Root.gameObject.SetActive(i < shown.Count);
                if (i >= shown.Count) { s.Status = null; continue; }
                var se = (TimedStatus.SE_TreeTimed)shown[i];
                s.Key = se.Key;
                s.Status = se;
                s.Fill.sprite = s.Dim.sprite = se.m_icon;
                s.Fill.fillAmount = se.m_ttl > 0f ? Mathf.Clamp01(se.GetRemaningTime() / se.m_ttl) : 1f;
                s.Stacks.text = se.m_ttl > 0f ? Mathf.CeilToInt(se.GetRemaningTime()) + "s" : "";
                s.Tip.Set(se.m_name, "");
            }
            strip.gameObject.SetActive(shown.Count > 0);
        }
    }
}
