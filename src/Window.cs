/*
 * Window runs one panel window from a per-frame Tick. Tick places and shows its badge, builds the
 * Dialog the first time it is wanted, and calls the subclass hooks in a fixed order. Fresh drops
 * every reference once the dialog's root has been destroyed, so the next wish rebuilds it.
 * PanelWindow finds a panel type by name in Resolve, which has to succeed before Build. It then
 * forwards show, fit, tick and close calls to that panel through reflection.
 */
using System;
using System.Reflection;
using HarmonyLib;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Mods;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;
using Valheiman.Api;

namespace LanlaNia.PovSkills
{
    // The shared shape of a PoV panel window: a dialog on the inventory menu's layer, opened from a badge beside the inventory's button.
    internal abstract class Window
    {
        internal string Name;
        internal string TipKey;
        internal string TipWord;
        internal string Icon;
        internal string IconFallback;
        internal string TabIcon;

        /// <summary>
        /// Reused for the badge's tooltip text on every hover.
        /// </summary>
        readonly Tip _tip = new Tip();

        // Whether the window is asked to be open.
        internal bool Want;
        internal bool Broken;
        internal Dialog Dlg;
        bool _stripShown;
        protected Tb[] Tabs = new Tb[0];

        /// <summary>
        /// Default dialog size. H also sizes the tab strip in MakeStrip.
        /// </summary>
        internal float W = 640f, H = 820f;
        RectTransform _btn;
        string _word;
        /// <summary>
        /// The Loc.Stamp that _word was built for. A new stamp forces a rebuild.
        /// </summary>
        string _wordFor;

        // The PoV feature the window needs, or null when it needs none.
        internal string Feature;
        internal bool Usable
        {
            get { return Feature == null || Valheiman.Api.Pov.Has(Feature); }
        }

        internal virtual bool Back()
        {
            return false;
        }

        internal virtual bool Typing
        {
            get { return false; }
        }

        internal virtual bool CanType
        {
            get { return false; }
        }

        internal virtual bool Badge
        {
            get { return true; }
        }

        // The opener's word cut before its "{0}" placeholder and capitalised, built once per language stamp.
        internal string Word
        {
            get
            {
                var loc = Loc.Stamp;
                if (_wordFor == loc && _word != null) return _word;
                _wordFor = loc;
                var full = RawWord;
                var at = full == null ? -1 : full.IndexOf("{0}", StringComparison.Ordinal);
                // Trim strips spaces, dashes, colons and middle dots from both ends. For example,
                // "Skills – {0}" becomes "Skills".
                if (at >= 0) full = full.Substring(0, at).Trim(' ', '-', '–', '—', ':', '·');
                // An empty result falls back to TipWord. Otherwise the first letter is raised, so
                // "skills: {0}" gives "Skills".
                return _word = string.IsNullOrEmpty(full) ? TipWord : (char.ToUpper(full[0]) + full.Substring(1));
            }
        }

        protected abstract void Build();
        protected RectTransform BadgeRect
        {
            get { return _btn; }
        }
        protected abstract void TickOpen(Player player);
        protected virtual void Opened(bool on) { }
        protected virtual void Placed(bool shown) { }
        protected virtual void Hidden() { }
        protected virtual void Forgot() { }
        protected virtual void EveryFrame(Player player) { }

        protected virtual string RawWord
        {
            get { return Texts.Get(TipKey, TipWord); }
        }

        protected void MakeStrip()
        {
            Tabs = WindowGroup.MakeTabs(Dlg.Panel, H);
        }

        // Forgets the dialog once its root has been destroyed.
        void Fresh()
        {
            // Dlg.Root tests false once Unity has destroyed the root.
            if (Dlg == null || Dlg.Root) return;
            Dlg = null;
            _btn = null;
            Tabs = new Tb[0];
            Want = false;
            Forgot();
        }

        /// <summary>
        /// The finally block makes sure the dialog is hidden and its root deactivated even if a
        /// subclass hook throws.
        /// </summary>
        internal void Close()
        {
            Fresh();
            Want = false;
            _stripShown = false;
            try
            {
                if (Dlg != null) Placed(false);
                Hidden();
                Opened(false);
            }
            finally { if (Dlg != null) { Dlg.Show(false); Dlg.Root.gameObject.SetActive(false); } }
        }

        internal void Retire()
        {
            try { Close(); }
            finally
            {
                if (_btn) _btn.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Destroy takes effect at the end of the frame. Dlg is left set, and Fresh clears it on a
        /// later Tick once the root is gone.
        /// </summary>
        internal void Drop()
        {
            Close();
            if (Dlg != null && Dlg.Root) UnityEngine.Object.Destroy(Dlg.Root.gameObject);
            if (_btn) UnityEngine.Object.Destroy(_btn.gameObject);
            _btn = null;
        }

        // Places the badge, builds the dialog once it is wanted, and keeps it shown or hidden.
        internal void Tick(int slot, InventoryView view, RectTransform looks, Player player)
        {
            Fresh();

            // A window without a badge loses its wish only when there is no player.
            if (!Badge)
            {
                if (!player) Want = false;
            }
            else
            {
                if (!_btn) BuildButton(view, looks);

                // The badge is shown only when an anchor is found and the window's feature is
                // available. Hiding it also ends its tooltip so the tip does not linger.
                var usable = WindowGroup.Anchor(view, looks, out var at) && Usable;
                if (_btn.gameObject.activeSelf != usable)
                {
                    _btn.gameObject.SetActive(usable);
                    if (!usable) Tooltip.Exit(_btn);
                }
                // Badges run leftward from the anchor, one button width plus 6 apart. For a
                // 40-wide button, slot 0 sits at x − 46 and slot 1 at x − 92.
                _btn.anchoredPosition = at - new Vector2((looks.sizeDelta.x + 6f) * (slot + 1), 0f);

                if (!player || !Usable) Want = false;
            }

            EveryFrame(player);
            if (Dlg == null)
            {
                if (!Want) return;
                // Built only on the first frame it is wanted. The close callback clears Want, so
                // the next Tick hides it.
                Dlg = new Dialog(WindowGroup.Layer(view), Id, W, H, delegate { Want = false; }, false, true)
                {
                    FooterRight = true
                };
                Dlg.SetTitle(Word.ToUpperInvariant(), Loc.CloseBtn);
                Build();
            }
            // Opened runs before Show, and Placed gets the shown state that results after
            // Dlg.Tick.
            Opened(Want);
            Dlg.Show(Want);
            Dlg.Tick();
            Placed(Dlg.Shown);
            // Clearing _stripShown makes the next open light the tabs afresh.
            if (!Dlg.Shown) { _stripShown = false; Hidden(); return; }
            WindowGroup.Light(Tabs, this, !_stripShown);
            _stripShown = true;
            TickOpen(player);
        }

        string Id
        {
            // A TipWord of "Base Panel" gives "povbasepanel", which names both the dialog and the
            // badge.
            get { return "pov" + TipWord.ToLowerInvariant().Replace(" ", ""); }
        }

        // The badge is a copy of the given button, with this window's icon, tip and toggle.
        void BuildButton(InventoryView view, RectTransform looks)
        {
            // The badge is a copy of looks under the same parent, so it shares that button's
            // layout and input handler.
            var btn = _btn = UnityEngine.Object.Instantiate(looks.gameObject, looks.parent, false).GetComponent<RectTransform>();
            btn.name = Id + "btn";
            var bg = btn.GetComponent<Image>();
            var icon = btn.Find("i")?.GetComponent<Image>();
            if (icon) icon.sprite = Phosphor.Get(Phosphor.Has(Icon) ? Icon : IconFallback);
            var input = btn.GetComponent<UIInputHandler>();
            input.m_onPointerEnter = delegate (UIInputHandler h)
            {
                if (bg) bg.sprite = WindowGroup.BadgeLit(view, true);
                // The tip text is made at hover time, so it uses the current language's Word.
                BridgeTips.Show(btn, delegate { return BridgeTips.Text(_tip, Word); });
            };
            input.m_onPointerExit = delegate (UIInputHandler h)
            {
                if (bg) bg.sprite = WindowGroup.BadgeLit(view, false);
                Tooltip.Exit(btn);
            };
            input.m_onLeftClick = delegate (UIInputHandler h)
            {
                Tooltip.Exit(btn);
                Click.Play();
                WindowGroup.Toggle(this);
            };
        }
    }

    // A window hosting a PoV panel that is found by its type name and built with the given constructor arguments.
    internal abstract class PanelWindow : Window
    {
        protected string Type;
        protected Type[] CtorTypes;
        protected Func<RectTransform, object[]> CtorArgs;

        // The box the panel is handed, and the panel itself, set when the dialog is built.
        protected RectTransform Host;
        protected object Board;

        ConstructorInfo _ctor;
        MethodInfo _show;
        MethodInfo _fit;
        MethodInfo _tick;
        MethodInfo _closed;

        protected abstract void Furnish();
        protected abstract void Drawn();

        /// <summary>
        /// Returns null when every required member is found, or the text Reflect.Missing reports.
        /// Closed is optional and is looked up with false.
        /// </summary>
        internal string Resolve()
        {
            Reflect.Begin();
            var t = Reflect.Type(Type);
            if (t == null) return "PoV " + Type;
            _ctor = Reflect.Ctor(t, CtorTypes);
            _show = Reflect.Method(t, "Show", new[] { typeof(bool) });
            _fit = Reflect.Method(t, "Fit", new[] { typeof(Vector2), typeof(Vector2) });
            _tick = Reflect.Method(t, "Tick", new[] { typeof(Player) });
            _closed = Reflect.Method(t, "Closed", System.Type.EmptyTypes, false);
            More(t);
            return Reflect.Missing;
        }

        // Anything the panel needs past the members every panel shares.
        protected virtual void More(Type type) { }

        protected override void Build()
        {
            // The panel's box sits 28 units in, from the dialog's content top, across its inner
            // width and content height.
            Host = Ui.TL(Dlg.Panel, "host", 28f, Dlg.ContentTop, Dlg.InnerW, Dlg.ContentH);
            Board = _ctor.Invoke(CtorArgs(Host));
            // The panel starts hidden. Opened shows it once the dialog is wanted.
            Show(false);
            Furnish();
            MakeStrip();
        }

        /// <summary>
        /// The argument arrays are reused so no array is allocated on each call.
        /// </summary>
        void Show(bool on)
        {
            _showArgs[0] = on;
            _show.Invoke(Board, _showArgs);
        }

        protected override void Opened(bool on)
        {
            // Opened is called on every Tick. _open makes Show and Closed run only when the state
            // changes.
            if (_open == on || Board == null) return;
            if (on) _open = true;
            Show(on);

            if (!on) { _open = false; _closed?.Invoke(Board, null); }
        }

        protected override void Forgot()
        {
            Board = null;
            Host = null;
            _open = false;
        }

        bool _open;
        Vector2 _fitSize;
        readonly object[] _fitArgs = { Vector2.zero, null };
        readonly object[] _tickArgs = new object[1];
        readonly object[] _showArgs = new object[1];

        protected override void TickOpen(Player player)
        {
            var size = Host.sizeDelta;
            // The size is boxed into the argument array only when it changes or on the first call.
            // The first argument stays Vector2.zero.
            if (_fitArgs[1] == null || size.x != _fitSize.x || size.y != _fitSize.y) _fitArgs[1] = _fitSize = size;
            _fit.Invoke(Board, _fitArgs);
            _tickArgs[0] = player;
            _tick.Invoke(Board, _tickArgs);
            // Clears the player reference so the reused array does not keep it between frames.
            _tickArgs[0] = null;
            Drawn();
        }
    }
}
