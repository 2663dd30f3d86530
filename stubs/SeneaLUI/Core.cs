// Stand-in for SeneaL UI: its own words (Loc), its click sound, the gamepad state and focus, its
// view of the other mods it draws (Pov, Runeforging, Grindstone, Sr, recycling) and the small
// item and skin helpers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using LanlaNia.Theme;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.Core
{
    /// <summary>SeneaL UI's words in the current language (English here).</summary>
    public static class Loc
    {
        /// <summary>Changes whenever the language changes.</summary>
        public static string Stamp { get; set; } = "English";
        public static string CloseBtn => "Close";
        public static string Cancel => "Cancel";
        public static string HintClose => "Close";
        public static string HintPlace => "Place";
        public static string HintPadTab => "Tab";
        public static string HintPadPanels => "Panels";
        public static string Skills => "Skills: {0}";
        public static string TabSkills => "Skills";
        public static string SkillTotal => "Skill total {0} / {1}";
        public static string PovNoEffect => "Path of Valheiman: skills have no effect";
        public static string PovSkillsFrozen => "Path of Valheiman freezes the game's skills.";
        public static string Stats => "Stats";
        public static string Damage => "Damage";
        public static string Defense => "Defense";
        public static string SetTitle => "Set";
        public static string TipSetBonus => "Set bonus";
        public static string TipDetails => "Details";
        public static string TipPovAffixes => "PoV affixes";
        public static string Requires => "Requires";
        public static string Have => "Have";
        public static string Take => "Take";
        public static string HintQuickMove => "Quick move";
        public static string HintMove => "Move";
        public static string StoreTrader => "Trader";
        public static string StoreGoods => "Goods";
        public static string StoreSell => "Sell";
        public static string StoreMax => "Max";
        public static string PovStrip => "Path of Valheiman effects";
        public static string LMB => "LMB";
        public static string RMB => "RMB";
        public static string Item(string key) => Localization.instance.Localize(key);

        static readonly Dictionary<string, string> Words = new Dictionary<string, string>
        {
            ["TabCraft"] = "Craft", ["TabUpgrade"] = "Upgrade", ["TabRecycle"] = "Recycle", ["TabCook"] = "Cook", ["TabBuild"] = "Build",
            ["RecycleBtn"] = "Recycle", ["RecycleGives"] = "Recycling returns:", ["RecycleAsk"] = "Recycle it anyway?", ["MissingMaterials"] = "Missing materials",
            ["NoRecipes"] = "Nothing to recycle", ["NoRecipesHint"] = "Items made at this station appear here.",
            ["Quiver"] = "Quiver", ["BeltLantern"] = "Belt lantern"
        };

        /// <summary>SeneaL UI's own words by key; a key it has no word for reads as itself.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string T(string key) => Words.TryGetValue(key, out string w) ? w : key;
    }

    /// <summary>The jewel bench's sounds (no sound device here: plays are only counted).</summary>
    public static class JewelSfx
    {
        public static int Played { get; private set; }
        public static void Lift() => Played++;
        public static void Place() => Played++;
    }

    /// <summary>The UI click sound (no sound device here: plays are only counted).</summary>
    public static class Click
    {
        public static int Played { get; private set; }
        public static void Play() => Played++;
    }

    /// <summary>The gamepad: whether it is in use, and the buttons pressed this frame (set by the caller).</summary>
    public static class Pad
    {
        public enum Btn { A, B, X, Y, LB, RB, LT, RT, DpadLeft, DpadRight, DpadUp, DpadDown, DpadUpDown }
        /// <summary>The d-pad's up and down together, as one hint.</summary>
        public const Btn UpDown = Btn.DpadUpDown;

        static readonly HashSet<Btn> Pressed = new HashSet<Btn>();
        static int _frame = -1;

        public static bool On { get; set; }

        public static bool Down(Btn b) => On && _frame == Time.frameCount && Pressed.Contains(b);

        /// <summary>Presses a pad button for the coming frame.</summary>
        public static void Press(Btn b)
        {
            if (_frame != Time.frameCount + 1) Pressed.Clear();
            _frame = Time.frameCount + 1;
            Pressed.Add(b);
        }
    }

    /// <summary>Gamepad focus within one root: the d-pad moves it among the root's clickable rects.</summary>
    public sealed class PadScope
    {
        readonly RectTransform _root;
        RectTransform _focus;

        public RectTransform Default;
        public RectTransform Focus => _focus;

        public PadScope(RectTransform root) { _root = root; }

        /// <summary>One frame of pad input: moves the focus and presses A on it.</summary>
        public void Drive()
        {
            if (!_root) return;
            var targets = new List<UIInputHandler>(_root.GetComponentsInChildren<UIInputHandler>());
            if (targets.Count == 0) return;
            if (!_focus || !_focus.gameObject.activeInHierarchy) _focus = Default ? Default : (RectTransform)targets[0].transform;
            int at = Math.Max(0, targets.FindIndex(t => t.transform == _focus));
            if (Pad.Down(Pad.Btn.DpadDown) || Pad.Down(Pad.Btn.DpadRight)) at = (at + 1) % targets.Count;
            if (Pad.Down(Pad.Btn.DpadUp) || Pad.Down(Pad.Btn.DpadLeft)) at = (at + targets.Count - 1) % targets.Count;
            _focus = (RectTransform)targets[at].transform;
            Transform ring = _root.Find("padfocus");
            if (!ring) ring = Components.Ui.TL(_root, "padfocus", 0f, 0f, 0f, 0f);
            ring.gameObject.SetActive(true);
            ((RectTransform)ring).position = _focus.position;
            if (Pad.Down(Pad.Btn.A)) targets[at].m_onLeftClick?.Invoke(targets[at]);
        }

        public void Release() => _focus = null;
    }
}

namespace LanlaNia.Mods
{
    /// <summary>One slot of the bag's extended rows as SeneaL UI reads it.</summary>
    public sealed class AzuSlot
    {
        public int Index, Linear, Kind, Pov, KindIndex, Our, QuickIndex;
        public string Name, Original;
        public bool Quick, Equip, Custom, Occupied, Closed;
        public Vector2i Grid;
        public ItemDrop.ItemData Item;
    }

    /// <summary>SeneaL UI's view of VNEI: it draws VNEI's item browser itself while VNEI is installed.</summary>
    public static class Vnei
    {
        public static bool Native => Chainloader.PluginInfos.ContainsKey("com.maxsch.valheim.vnei");
    }

    /// <summary>SeneaL UI's view of Path of Valheiman.</summary>
    public static class Pov
    {
        public static bool On => Chainloader.PluginInfos.ContainsKey("treextr.pathofvalheiman");
        /// <summary>PoV's setting that freezes the game's own skills.</summary>
        public static bool SkillsFrozen { get; set; }
    }

    /// <summary>Other mods' effects that SeneaL UI shows in its own chips: Magic Supremacy's inspiration, the seasons of Seasons and Seasonality, and Passive Powers, which draws the Guardian power itself.</summary>
    public static class MagicSupremacy
    {
        public static bool IsInspiration(StatusEffect se) => se && se.name == "SE_Inspiration";
    }

    public static class Seasons
    {
        public static bool IsSeason(StatusEffect se) => se && se.name.StartsWith("Season_");
    }

    public static class Seasonality
    {
        public static bool IsSeason(StatusEffect se) => se && se.name.StartsWith("SE_Season");
    }

    public static class PassivePowers
    {
        public static bool On => Chainloader.PluginInfos.ContainsKey("PassivePowers");
    }

    /// <summary>The Runeforging mod's skill, when that mod is installed (not here).</summary>
    public static class Runeforging
    {
        public static bool IsSkill(Skills.SkillType skill) => false;
        public static string SkillName() => "Runeforging";
        public static string SkillDesc() => "";
    }

    /// <summary>The Grindstone mod, which can draw the skills itself (not installed here).</summary>
    public static class Grindstone
    {
        public static bool NativeSkills => false;
        public static bool Book => false;
    }

    /// <summary>Another skills mod with its own window (not installed here).</summary>
    public static class Sr
    {
        public static bool Own => false;
    }
}

namespace LanlaNia.Components
{
    public static class Items
    {
        public static bool IsJewel(ItemDrop.ItemData item) =>
            item != null && item.m_shared.m_name.IndexOf("jewel", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Restyles the game's own images in SeneaL UI's glass.</summary>
    public static class VanillaSkin
    {
        /// <summary>SeneaL UI's font size on the game's texts under <paramref name="root"/>.</summary>
        public static void Fonts(Transform root)
        {
            foreach (TMP_Text t in root.GetComponentsInChildren<TMP_Text>(true)) t.fontSize = TextStyles.StatLabel.Size;
        }

        /// <summary>SeneaL UI's glass on the game's images under <paramref name="root"/>.</summary>
        public static void Apply(Transform root)
        {
            foreach (Image img in root.GetComponentsInChildren<Image>(true)) Glass(img);
        }

        public static void Glass(Image img)
        {
            img.sprite = Skin.Sliced(48, Styles.Glass);
            img.type = Image.Type.Sliced;
            img.color = Color.white;
        }
    }

    /// <summary>Restyles another mod's texts under a root in SeneaL UI's lettering, once each.</summary>
    public sealed class ForeignSkin
    {
        readonly HashSet<TMP_Text> _done = new HashSet<TMP_Text>();

        public void Tick(RectTransform root)
        {
            if (!root) return;
            foreach (TMP_Text t in root.GetComponentsInChildren<TMP_Text>(true))
            {
                if (!_done.Add(t)) continue;
                if (t.color == Color.white) t.color = Core.Palette.Linen;
            }
        }
    }
}

namespace LanlaNia.Core
{
    /// <summary>How far a step button moves: ten at a time while Shift is held.</summary>
    public static class StepKeys
    {
        public static int Mult => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 10 : 1;
    }

    /// <summary>Whether a text field has the keys, so the game's own key bindings keep out: while one has them,
    /// the game's inventory frame reads no key (Escape does not close the screen).</summary>
    public static class TypingPatches
    {
        public static bool Any { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] get => false; }

        /// <summary>Raised through the game's inventory frame while a text field has the keys.</summary>
        static bool _held;

        internal static void Apply(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "Update"), prefix: new HarmonyMethod(typeof(TypingPatches), nameof(Hold)),
                finalizer: new HarmonyMethod(typeof(TypingPatches), nameof(Let)));
            harmony.Patch(AccessTools.Method(typeof(ZInput), "GetKeyDown"), prefix: new HarmonyMethod(typeof(TypingPatches), nameof(Mute)));
        }

        static void Hold() => _held = Any;
        static void Let() => _held = false;

        /// <summary>A key the game reads while held back is not down.</summary>
        static bool Mute(ref bool __result)
        {
            __result = false;
            return !_held;
        }
    }
}

namespace LanlaNia.Inv
{
    /// <summary>SeneaL UI's gamepad routing on the inventory screen.</summary>
    public static class PadNav
    {
        /// <summary>The focus rings of the bag, the crafting column and the tabs, kept while the pad steers the screen.</summary>
        static RectTransform _ring, _craftRing, _tabsScope;

        /// <summary>The pad's focus on the inventory screen: its three rings, taken while the pad is in use.</summary>
        internal static void Focus(RectTransform bag, RectTransform craft, RectTransform tabs)
        {
            if (!Core.Pad.On) return;
            _ring = bag;
            _craftRing = craft;
            _tabsScope = tabs;
        }

        /// <summary>Whether the bag's dialogs hold the pad: a dialog is shown.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Dialogs(InventoryGui gui) => gui && Core.Pad.On && Components.Dialog.Top != null;
    }
}
