// Stand-in for SeneaL UI: its plug-in class, its HUD root with the message column and the hotbar,
// and its element settings (Prefs). The plug-in binds the settings, builds the HUD canvas and ticks
// the tooltip, the message column and the hotbar each frame, as the mod does while the game runs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Hud;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia
{
    [BepInPlugin("seneaL.valheim.ui", "SeneaL UI", "3.2.0")]
    public class Plugin : BaseUnityPlugin
    {
        static ConfigEntry<bool> _enabled;

        /// <summary>Where the season shows: on the clock, or among the effect pills.</summary>
        public enum SeasonSpot { Clock, Pills }
        public static ConfigEntry<SeasonSpot> SeasonPlace;

        /// <summary>SeneaL UI draws the game's screens and HUD (its master switch).</summary>
        public static bool Active => _enabled != null && _enabled.Value;

        void Awake()
        {
            _enabled = Config.Bind("General", "Enabled", true, "SeneaL UI draws the game's screens and HUD.");
            Prefs.Bind(Config);
            SeasonPlace = Config.Bind("Hud", "SeasonPlace", SeasonSpot.Clock, "Where the season shows.");
            HotbarView.HideEmpty = Config.Bind("Hotbar", "HideEmptySlots", false, "Hide the hotbar's empty slots.");
            Theme.Fonts.Load();
            Mods.Stack.Range = Config.Bind("Chests", "StackRange", 10f, "How far quick stack reaches, in metres.");
            HudRoot.Build();
            Mods.CapeSlot.Apply(new HarmonyLib.Harmony("seneaL.valheim.ui"));
            MenuDialogs.Apply(new HarmonyLib.Harmony("seneaL.valheim.ui"));
        }

        void Update()
        {
            HudRoot.TabScan();
            Patches.InventoryGuiPatches.Tick();
            Tooltip.Tick(false);
            HudRoot.Messages.Tick(Time.deltaTime, 120f);
            if (Player.m_localPlayer) HudRoot.Hotbar.Tick(Player.m_localPlayer);
            if (Player.m_localPlayer) HudRoot.Minimap.Tick(Player.m_localPlayer);
            if (Player.m_localPlayer) HudRoot.BuildInfo.Tick(Player.m_localPlayer);
            if (Player.m_localPlayer) HudRoot.Effects.Tick(Player.m_localPlayer);
            HudRoot.PovStrip();
            TalmeVik.API.HudElements.Tick();
            if (Player.m_localPlayer) VitalsView.Frame(HudRoot.Root, Player.m_localPlayer);
            Hud.StoreView.TickAll();
        }
    }
}

namespace LanlaNia.Core
{
    /// <summary>SeneaL UI's HUD and window elements, each shown, switched off, or with nothing shown at all.</summary>
    public static class Prefs
    {
        public enum Mode { On, Off, Nothing }

        public sealed class Elem
        {
            public readonly string Name, Key;
            public ConfigEntry<Mode> Entry;
            /// <summary>The switch of an element another mod offers (HudElements).</summary>
            public ConfigEntry<bool> On;
            public float Scale = 1f;
            internal Elem(string name, string key = null) { Name = name; Key = key ?? name; }
            Mode Now => Entry == null ? Mode.On : Entry.Value;
            public bool Active { [MethodImpl(MethodImplOptions.NoInlining)] get => Now == Mode.On; }
            public bool Hidden { [MethodImpl(MethodImplOptions.NoInlining)] get => Now == Mode.Nothing; }
        }

        /// <summary>The «Item and button tooltips» element.</summary>
        public static readonly Elem Tooltips = new Elem("Tooltips");
        public static readonly Elem Store = new Elem("Store");
        public static readonly Elem Craft = new Elem("Craft");
        public static readonly Elem Recycle = new Elem("Recycle");
        public static readonly Elem Inventory = new Elem("Inventory");
        public static readonly Elem Minimap = new Elem("Minimap");
        public static readonly Elem Vitals = new Elem("Vitals");
        public static readonly Elem Power = new Elem("Power");
        public static readonly Elem Abilities = new Elem("Abilities");
        public static readonly Elem Info = new Elem("Info");
        /// <summary>Path of Valheiman's buff strip, which SeneaL UI places and hides on its HUD.</summary>
        public static readonly Elem PovStrip = new Elem("PovStrip", "x.talmeVik.valheim.ui.pov.pt_buffstrip");
        public static readonly List<Elem> All = new List<Elem> { Tooltips, Store, Craft, Recycle, Inventory, Minimap, Vitals, Power, Abilities, Info, PovStrip };
        static ConfigFile _config;

        internal static void Bind(ConfigFile config)
        {
            _config = config;
            foreach (Elem e in All) e.Entry = config.Bind("Elements", e.Name, Mode.On, "On, Off, or Nothing (show nothing at all).");
        }

        /// <summary>An element another mod offers, with its switch.</summary>
        internal static Elem Offered(string key, string name)
        {
            Elem e = All.Find(x => x.Key == key);
            if (e != null) return e;
            e = new Elem(name, key) { On = _config.Bind("HudElements", key, true, "Show " + name + ".") };
            All.Add(e);
            return e;
        }
    }
}

namespace LanlaNia.Hud
{
    /// <summary>The HUD's root canvas and what lives on it.</summary>
    public static class HudRoot
    {
        static bool _tabAll;
        public static RectTransform Root { get; private set; }
        public static MessageView Messages { get; private set; }
        static HotbarView _hotbar;
        public static HotbarView Hotbar => _hotbar;
        public static StatusEffectsView Effects { get; private set; }
        public static MinimapView Minimap { get; private set; }
        public static BuildInfoView BuildInfo { get; private set; }
        static BossBarView _bosses;
        internal static BossBarView Bosses => _bosses;
        /// <summary>The HUD's scale.</summary>
        public static float Scale { get; set; } = 1f;

        /// <summary>The inventory screen is open.</summary>
        public static bool InventoryOpen => InventoryGui.IsVisible();

        /// <summary>Whether the whole HUD shows (Tab held, or the inventory open).</summary>
        public static bool TabOn { [MethodImpl(MethodImplOptions.NoInlining)] get => _tabAll || InventoryGui.IsVisible(); }

        /// <summary>One frame: reads whether the HUD is asked to show whole.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TabScan() => _tabAll = Input.GetKey(KeyCode.Tab);

        /// <summary>Path of Valheiman's buff strip: faded out while its element shows nothing.</summary>
        internal static void PovStrip()
        {
            if (!global::Hud.instance) return;
            Transform strip = global::Hud.instance.m_rootObject.transform.Find("PT_BuffStrip");
            if (!strip) return;
            CanvasGroup group = strip.GetComponent<CanvasGroup>() ?? strip.gameObject.AddComponent<CanvasGroup>();
            group.alpha = Prefs.PovStrip.Hidden ? 0f : 1f;
        }

        internal static void Build()
        {
            Root = Canvas("SeneaL HUD", 10);
            Messages = new MessageView(Ui.TL(Root, "messages", 32f, 120f, 480f, 0f));
            _hotbar = new HotbarView(Ui.TL(Root, "hotbar", 32f, 980f, 8 * 70f, 64f));
            Effects = new StatusEffectsView(Ui.TL(Root, "effects", 1300f, 40f, 300f, 40f));
            Minimap = new MinimapView(Ui.TL(Root, "minimap", 1620f, 32f, 268f, 268f));
            _bosses = new BossBarView(Ui.TL(Root, "bosses", 720f, 40f, 480f, 0f));
            BuildInfo = new BuildInfoView(Ui.TL(Root, "buildinfo", 1540f, 400f, 360f, 120f));
        }

        /// <summary>A screen-covering canvas of SeneaL UI's.</summary>
        internal static RectTransform Canvas(string name, int order)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<UnityEngine.Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = order;
            canvas.referencePixelsPerUnit = 100f;
            go.AddComponent<CanvasScaler>();
            go.AddComponent<GraphicRaycaster>();
            return (RectTransform)go.transform;
        }
    }

    /// <summary>The hotbar: the bag's top row in eight slots; with «hide empty cells» on, the empty ones go.</summary>
    public sealed class HotbarView
    {
        readonly Slot[] _slots = new Slot[8];
        readonly bool[] _used = new bool[8];
        bool _heS;

        /// <summary>The setting «hide empty cells», which the bar follows each frame.</summary>
        public static ConfigEntry<bool> HideEmpty;

        /// <summary>The row of slots.</summary>
        public RectTransform RefSlots { get; }

        public HotbarView(RectTransform root)
        {
            RefSlots = root;
            for (int i = 0; i < _slots.Length; i++) _slots[i] = new Slot(root, "slot" + i, i * 70f, 0f, 64, 48, null, false);
        }

        /// <summary>One frame: the slots follow the bag's top row, and the game's own hotbar is hidden.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(Player player)
        {
            HotkeyBar game = global::Hud.instance ? global::Hud.instance.GetComponentInChildren<HotkeyBar>(true) : null;
            if (game && game.gameObject.activeSelf) game.gameObject.SetActive(false);
            _heS = HideEmpty.Value;
            for (int i = 0; i < _slots.Length; i++)
            {
                ItemDrop.ItemData item = player.GetInventory().GetItemAt(i, 0);
                _used[i] = item != null;
                if (item != null) _slots[i].Set(item); else _slots[i].Clear();
                if (_slots[i].Root.gameObject.activeSelf != (!_heS || _used[i])) _slots[i].Root.gameObject.SetActive(!_heS || _used[i]);
            }
        }
    }

    /// <summary>The minimap at the top right: the map in its frame, shown while the «Minimap» element is on.</summary>
    public sealed class MinimapView
    {
        readonly RectTransform _root;
        readonly RectTransform _map;

        public MinimapView(RectTransform root)
        {
            _root = root;
            Ui.Panel(root, Skin.Sliced(48, Styles.Glass), Styles.Glass, false);
            _map = Ui.Stretch(root, "map", 8f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(Player player)
        {
            if (_root.gameObject.activeSelf != Prefs.Minimap.Active) _root.gameObject.SetActive(Prefs.Minimap.Active);
            Map.MapPins.Sync();
        }
    }

    /// <summary>The column of short messages at the top left, laid out downwards from its top each frame.</summary>
    public sealed class MessageView
    {
        const float Gap = 6f;
        readonly List<(TextMeshProUGUI Text, float Left)> _shown = new List<(TextMeshProUGUI, float)>();
        public RectTransform Anchor { get; }
        /// <summary>Where the last message ends, measured down from the canvas top.</summary>
        public float ColumnBottom { get; private set; }

        public MessageView(RectTransform anchor) { Anchor = anchor; }

        public void Show(string text, float seconds = 4f)
        {
            var label = Ui.Label(Anchor, "message", TextStyles.Pickup, 0f, 0f, 0f, Anchor.sizeDelta.x, TextAlignmentOptions.TopLeft);
            label.text = text;
            _shown.Add((label, seconds));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Tick(float dt, float columnTop)
        {
            float y = columnTop;
            for (int i = _shown.Count - 1; i >= 0; i--)
            {
                float left = _shown[i].Left - dt;
                if (left > 0f) { _shown[i] = (_shown[i].Text, left); continue; }
                Object.Destroy(_shown[i].Text.gameObject);
                _shown.RemoveAt(i);
            }
            foreach (var (text, _) in _shown)
            {
                text.rectTransform.anchoredPosition = new Vector2(0f, columnTop - y);
                y += text.GetPreferredValues(text.text, Anchor.sizeDelta.x, 0f).y + Gap;
            }
            ColumnBottom = _shown.Count == 0 ? columnTop : y - Gap;
        }
    }
}
