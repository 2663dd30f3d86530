// Stand-in for Beyond: prophecies. The player's Favor and lifetime Favor, four slots each
// foretelling a target (slay a creature, fell a boss, gather a material, close a rift) through a
// lens that lifetime Favor unlocks, what fulfils them and the Favor they pay, and the targets
// equipped before. Its view shows them read-only at the Beyond Stone (Active Prophecies) or as the
// Völva's editor: a card picks the slot, tabs and a grid the target, the rail the lens, Equip sets
// the slot's prophecy, Previous targets opens the targets equipped before; hovering shows help.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using static Beyond.Plugin.Parts;

namespace Beyond.Plugin.Runtime
{
    /// <summary>The player's prophecies and the targets and lenses they are made of.</summary>
    public static class Prophecies
    {
        public class Target { public string Id, Name, Group; public int Need; public bool Unique; }
        public class Lens { public string Name; public int Threshold, Bonus; }
        public class Slot { public Target Target; public Lens Lens; public int Count, Fulfilled; }

        public static readonly string[] Groups = { "Creatures", "Bosses", "Materials", "Rifts" };
        public static readonly List<Target> Targets = new List<Target>
        {
            new Target { Id = "Greyling", Name = "Greyling", Group = "Creatures", Need = 10 },
            new Target { Id = "Troll", Name = "Troll", Group = "Creatures", Need = 3 },
            new Target { Id = "Eikthyr", Name = "Eikthyr", Group = "Bosses", Need = 1, Unique = true },
            new Target { Id = "CopperOre", Name = "Copper ore", Group = "Materials", Need = 20 },
            new Target { Id = "Rift", Name = "Astral Rift", Group = "Rifts", Need = 1 },
        };
        public static readonly List<Lens> Lenses = new List<Lens>
        {
            new Lens { Name = "Clear", Threshold = 0, Bonus = 0 },
            new Lens { Name = "Amber", Threshold = 100, Bonus = 50 },
            new Lens { Name = "Void", Threshold = 500, Bonus = 100 },
        };
        public static readonly Slot[] Slots = { new Slot(), new Slot(), new Slot(), new Slot() };
        public static readonly List<(Target Target, Lens Lens)> Previous = new List<(Target, Lens)>();
        public static int Favor, Lifetime;

        public static int Reward(Slot s) => s.Target == null ? 0 : s.Target.Need * 5 * (100 + (s.Lens?.Bonus ?? 0)) / 100;

        /// <summary>A slot now foretells the target through the lens; its count starts over.</summary>
        public static void Equip(int slot, Target target, Lens lens)
        {
            Slots[slot] = new Slot { Target = target, Lens = lens };
            if (!Previous.Contains((target, lens))) Previous.Add((target, lens));
        }

        /// <summary>Something happened in the world (a kill, a pickup, a rift closed): the slots foretelling it count it, a full count pays its Favor.</summary>
        public static void Record(string id)
        {
            foreach (Slot s in Slots.Where(s => s.Target?.Id == id))
            {
                if (++s.Count < s.Target.Need) continue;
                Favor += Reward(s);
                Lifetime += Reward(s);
                s.Fulfilled++;
                s.Count = 0;
            }
        }
    }

    /// <summary>Marks a unique target's reward.</summary>
    public class ProphecyUniqueInterior : MonoBehaviour { }

    /// <summary>Help shown while the pointer is over a control of the view.</summary>
    public class ProphecyHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal System.Func<string> Text;
        public void OnPointerEnter(PointerEventData eventData) => ProphecyView.Hover(GetComponent<Button>(), Text());
        public void OnPointerExit(PointerEventData eventData) => ProphecyView.Hover(null, null);
    }

    /// <summary>The prophecies window: read-only at the Stone, or the Völva's editor.</summary>
    public static class ProphecyView
    {
        public class SlotCard
        {
            public Button Button;
            internal Text _title, _marker, _trigger, _progress, _counts;
            internal Image _reward, _lens, _track, _fill;
            internal Outline _outline;
        }

        public class LensNode
        {
            public Button Button;
            internal Text _threshold;
            internal Image _icon;
        }

        const string Hint = "Hover a prophecy to read it";
        const float TrackW = 200f, RailTop = -80f, RailH = 500f, LensSize = 40f;
        static readonly Color Lit = new Color(1f, 0.8f, 0.4f);
        static GameObject _panel, _cardDetails, _savedPopup;
        static bool _readOnly;
        static Text _title, _intro, _favor, _status, _help, _editorTitle, _railTitle, _railValue, _cardDetailsText;
        static Image _favorIcon, _railFill;
        static Button _close, _apply, _savedChoices;
        static RectTransform _railBox;
        static Behaviour _hovered;
        static readonly List<SlotCard> Cards = new List<SlotCard>();
        static Button[] Tabs;
        static readonly Dictionary<string, Button> Rewards = new Dictionary<string, Button>();
        static readonly List<LensNode> Lenses = new List<LensNode>();
        static int _slot = -1, _tab;
        static Prophecies.Target _target;
        static Prophecies.Lens _lens;

        public static bool Shown => _panel && _panel.activeSelf;

        /// <summary>The view opens anew: read-only at the Beyond Stone, the editor at the Völva.</summary>
        public static void Open(bool readOnly)
        {
            if (_panel) Object.Destroy(_panel);
            _readOnly = readOnly;
            _slot = -1; _target = null; _lens = null; _hovered = null;
            _panel = Make(BeyondPlugin.Hud, "Beyond prophecies").gameObject;
            _title = Text(_panel.transform, "title", readOnly ? "Active Prophecies" : "The Völva's prophecies");
            _favorIcon = Picture(_panel.transform, "favor icon", "Favor");
            _favor = Text(_panel.transform, "favor");
            _intro = Text(_panel.transform, "intro", "Four prophecies run at once; each pays Favor when fulfilled");
            _status = Text(_panel.transform, "status");
            _help = Text(_panel.transform, "help", Hint);
            _close = Button(_panel.transform, "close", "Close", () => _panel.SetActive(false));
            Cards.Clear();
            for (int s = 0; s < Prophecies.Slots.Length; s++) Cards.Add(Card(s));
            Rewards.Clear();
            Lenses.Clear();
            BuildEditor();
            Refresh();
        }

        static Image Picture(Transform parent, string name, string sprite)
        {
            Image i = Make(parent, name).gameObject.AddComponent<Image>();
            i.sprite = Icon(sprite);
            return i;
        }

        static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();
        static Sprite Icon(string name)
        {
            if (name == null) return null;
            if (!Icons.TryGetValue(name, out Sprite s)) { s = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f)); s.name = name; Icons[name] = s; }
            return s;
        }

        static Button Hinted(Transform parent, string name, string label, System.Action click, System.Func<string> help)
        {
            Button b = Button(parent, name, label, click);
            b.gameObject.AddComponent<ProphecyHint>().Text = help;
            return b;
        }

        static SlotCard Card(int s)
        {
            var c = new SlotCard();
            c.Button = Hinted(_panel.transform, "card" + s, "", () => _slot = s, () => Describe(Prophecies.Slots[s]));
            Transform t = c.Button.transform;
            c._title = Text(t, "slot");
            c._marker = Text(t, "marker", "Unique");
            c._trigger = Text(t, "trigger");
            c._progress = Text(t, "progress");
            c._counts = Text(t, "counts");
            c._reward = Picture(t, "reward", null);
            c._lens = Picture(t, "lens", null);
            c._track = Picture(t, "track", null);
            c._track.rectTransform.sizeDelta = new Vector2(TrackW, 6f);
            c._fill = Picture(c._track.transform, "fill", null);
            c._outline = c.Button.gameObject.AddComponent<Outline>();
            return c;
        }

        static string Describe(Prophecies.Slot s) => s.Target == null ? "An empty slot: the Völva can fill it"
            : s.Target.Name + ": " + s.Target.Need + " to fulfil, " + Prophecies.Reward(s) + " Favor each time";

        static void BuildEditor()
        {
            Transform ed = Make(_panel.transform, "editor");
            ed.gameObject.SetActive(!_readOnly);
            _editorTitle = Text(ed, "title", "Choose a target");
            Tabs = Prophecies.Groups.Select((g, i) => Button(ed, "tab" + i, g, () => _tab = i)).ToArray();
            Transform grid = Make(ed, "grid");
            foreach (Prophecies.Target t in Prophecies.Targets)
            {
                Button b = Hinted(grid, t.Id, "", () => _target = t, () => t.Name + ": " + t.Need + " to fulfil");
                Picture(b.transform, "Prophecy icon " + t.Id, t.Id);
                if (t.Unique) Make(b.transform, "unique").gameObject.AddComponent<ProphecyUniqueInterior>();
                int at = Prophecies.Targets.Where(o => o.Group == t.Group).ToList().IndexOf(t);
                ((RectTransform)b.transform).anchoredPosition = new Vector2(at % 5 * 70f, -(at / 5) * 70f);
                Rewards[t.Id] = b;
            }
            _railBox = Make(ed, "rail");
            _railTitle = Text(_railBox, "title", "Lenses");
            _railValue = Text(_railBox, "value");
            RectTransform track = Make(_railBox, "Lifetime track");
            track.anchoredPosition = new Vector2(0f, RailTop);
            track.sizeDelta = new Vector2(8f, RailH);
            _railFill = Picture(track, "fill", null);
            int top = Prophecies.Lenses.Max(l => l.Threshold);
            foreach (Prophecies.Lens l in Prophecies.Lenses)
            {
                var n = new LensNode { Button = Hinted(_railBox, "lens " + l.Name, "", () => _lens = l, () => l.Name + " lens: +" + l.Bonus + "% Favor, from " + l.Threshold + " lifetime Favor") };
                var rt = (RectTransform)n.Button.transform;
                rt.sizeDelta = new Vector2(LensSize, LensSize);
                rt.anchoredPosition = new Vector2(0f, LensSize / 2f + RailTop - (float)l.Threshold / top * RailH);
                n._icon = Picture(rt, "icon", l.Name);
                n._threshold = Text(_railBox, "threshold " + l.Name, l.Threshold.ToString());
                Lenses.Add(n);
            }
            _apply = Button(ed, "apply", "Equip", Apply);
            _savedChoices = Button(ed, "previous", "Previous targets", OpenSaved);
            _cardDetails = Make(ed, "details").gameObject;
            _cardDetailsText = Text(_cardDetails.transform, "text");
            _cardDetails.SetActive(false);
        }

        static void Apply()
        {
            Prophecies.Equip(_slot, _target, _lens);
            _status.text = "Slot " + (_slot + 1) + " now foretells " + _target.Name + " through the " + _lens.Name + " lens";
        }

        /// <summary>Previous targets: a popup listing the targets equipped before; a row chooses one again.</summary>
        static void OpenSaved()
        {
            _savedPopup = Make(_panel.transform, "previous targets").gameObject;
            Text(_savedPopup.transform, "title", "Previous targets");
            Text(_savedPopup.transform, "note", "Choose one to equip it again");
            Button(_savedPopup.transform, "close", "Close", CloseSaved);
            ScrollRect list = Make(_savedPopup.transform, "list").gameObject.AddComponent<ScrollRect>();
            list.content = Make(list.transform, "content");
            foreach (var (target, lens) in Prophecies.Previous)
                Button(list.content, target.Id, target.Name + " · " + lens.Name, () => { _tab = System.Array.IndexOf(Prophecies.Groups, target.Group); _target = target; _lens = lens; CloseSaved(); });
        }

        static void CloseSaved()
        {
            Object.Destroy(_savedPopup);
            _savedPopup = null;
        }

        internal static void Hover(Button over, string help)
        {
            _hovered = over;
            _help.text = help ?? Hint;
        }

        static void Tint(Button b, bool on)
        {
            ColorBlock c = b.colors;
            c.normalColor = on ? Lit : Color.white;
            b.colors = c;
        }

        /// <summary>One frame: the open view shows the prophecies.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Tick()
        {
            if (Shown) Refresh();
        }

        static void Refresh()
        {
            _favor.text = "Favor: " + Prophecies.Favor;
            for (int s = 0; s < Cards.Count; s++)
            {
                SlotCard c = Cards[s];
                Prophecies.Slot p = Prophecies.Slots[s];
                c.Button.interactable = !_readOnly;
                c._title.text = p.Target?.Name ?? "Slot " + (s + 1);
                c._marker.gameObject.SetActive(p.Target?.Unique == true);
                c._trigger.text = p.Target == null ? "Empty" : p.Target.Group + ": " + p.Target.Need + " × " + p.Target.Name;
                c._progress.text = p.Target == null ? "" : p.Count + " / " + p.Target.Need;
                c._counts.text = "Fulfilled " + p.Fulfilled + " · " + Prophecies.Reward(p) + " Favor";
                c._reward.sprite = Icon(p.Target?.Id);
                c._lens.sprite = Icon(p.Lens?.Name);
                c._lens.gameObject.SetActive(p.Lens != null);
                c._fill.rectTransform.sizeDelta = new Vector2(p.Target == null ? 0f : TrackW * p.Count / p.Target.Need, 6f);
                c._outline.enabled = s == _slot;
            }
            if (_readOnly) return;
            for (int i = 0; i < Tabs.Length; i++) Tint(Tabs[i], i == _tab);
            foreach (Prophecies.Target t in Prophecies.Targets)
            {
                Rewards[t.Id].gameObject.SetActive(t.Group == Prophecies.Groups[_tab]);
                Tint(Rewards[t.Id], t == _target);
            }
            int top = Prophecies.Lenses.Max(l => l.Threshold);
            _railValue.text = "Lifetime Favor: " + Prophecies.Lifetime;
            _railFill.rectTransform.sizeDelta = new Vector2(8f, RailH * Mathf.Min(1f, (float)Prophecies.Lifetime / top));
            for (int i = 0; i < Lenses.Count; i++)
            {
                bool open = Prophecies.Lifetime >= Prophecies.Lenses[i].Threshold;
                Lenses[i].Button.interactable = open;
                Lenses[i]._icon.color = open ? Color.white : new Color(0.5f, 0.5f, 0.5f);
                Tint(Lenses[i].Button, Prophecies.Lenses[i] == _lens);
            }
            _apply.interactable = _slot >= 0 && _target != null && _lens != null;
            _savedChoices.interactable = Prophecies.Previous.Count > 0;
            bool card = _hovered is Button b && Cards.Any(c => c.Button == b);
            _cardDetails.SetActive(card);
            _cardDetailsText.text = card ? _help.text : "";
        }
    }
}
