using System;
using LanlaNia.Components;
using LanlaNia.Core;
using LanlaNia.Inv;
using LanlaNia.Patches;
using LanlaNia.Theme;
using UnityEngine;
using UnityEngine.UI;

namespace LanlaNia.PovSkills
{
    // What the windows own alike: the dialog, its button, the shared close behaviour,
    // the badge, and hooks — Opened (on open/close), Placed (on shown), Hidden
    // (on hide) — plus Forgot, which drops a window's references when its dialog is gone.
    internal abstract class Window
    {
        internal string Name;
        internal string TipKey, TipWord, Icon, IconFallback, TabIcon;
        internal float W = 640, H = 820;
        internal string Feature;
        internal bool Want, Broken;
        internal Dialog Dlg;
        protected Tb[] Tabs = new Tb[0];

        private RectTransform _btn;
        private string _word;
        private string _wordFor;
        private readonly Tip _tip = new Tip();

        internal virtual bool Badge => true;

        // Whether the window's feature is available.
        internal bool Usable => Feature == null || Valheiman.Api.Pov.Has(Feature);
        protected abstract void Build();
        protected abstract void TickOpen(global::Player player);
        protected virtual void Opened(bool on) { }
        protected virtual void Placed(bool shown) { }
        protected virtual void Hidden() { }
        protected virtual void Forgot() { }
        // The pad's back press: turns off what this window owns, false when nothing is
        // left to turn off, so the window closes.
        internal virtual bool Back() { return false; }

        protected virtual string RawWord => Valheiman.Api.Texts.Get(TipKey, TipWord);

        protected void MakeStrip()
        {
            Tabs = WindowGroup.MakeTabs(Dlg.Panel, H);
        }

        // The window's word, cached per language: the text cut at its {0} slot and
        // trimmed, with a capital first letter.
        internal string Word
        {
            get
            {
                var stamp = Loc.Stamp;
                // A cached word is reused only for the same language stamp.
                if (_wordFor == stamp && _word != null) return _word;
                _wordFor = stamp;
                var raw = RawWord;
                // cut at the value's slot, so languages that lead with the word keep only the word
                var slot = raw == null ? -1 : raw.IndexOf("{0}", StringComparison.Ordinal);
                // "Skills: {0}" gives "Skills". "{0} skills" cuts to empty and falls back to
                // TipWord.
                if (slot >= 0) raw = raw.Substring(0, slot).Trim(new[] { ' ', '-', '–', '—', ':', '·' });
                return _word = string.IsNullOrEmpty(raw) ? TipWord : char.ToUpper(raw[0]) + raw.Substring(1);
            }
        }

        /// <summary>
        /// TipWord "Gem Slots" gives "povgemslots", which names both the dialog and the button.
        /// TipWord must not be null.
        /// </summary>
        private string Id => "pov" + TipWord.ToLowerInvariant().Replace(" ", "");

        private void Fresh()
        {
            // Acts only when the dialog object was destroyed while its reference is still held.
            if (Dlg == null || Dlg.Root) return;
            Dlg = null;
            _btn = null;
            Tabs = new Tb[0];
            Want = false;
            Forgot();
        }

        internal void Close()
        {
            Fresh();
            Want = false;
            try
            {
                if (Dlg != null) Placed(false);
                Hidden();
                Opened(false);
            }
            finally
            {
                // the dialog is hidden last, whatever hook broke on its way
                if (Dlg != null)
                {
                    Dlg.Show(false);
                    Dlg.Root.gameObject.SetActive(false);
                }
            }
        }

        // faults past the point of saving — retired and gone
        internal void Retire()
        {
            try { Close(); }
            finally { if (_btn) _btn.gameObject.SetActive(false); }
        }

        // Destroys the dialog and the button, so both are rebuilt with the current texts.
        internal void Drop()
        {
            // Close runs first, so the window's hooks see a live dialog before it is destroyed.
            Close();
            if (Dlg != null && Dlg.Root) UnityEngine.Object.Destroy(Dlg.Root.gameObject);
            if (_btn) UnityEngine.Object.Destroy(_btn.gameObject);
            _btn = null;
        }

        internal void Tick(int slot, InventoryView view, RectTransform looks, global::Player player)
        {
            // a dialog destroyed under the window's held references is dropped before it is touched
            Fresh();
            if (!Badge)
            {
                // A window without a badge has no button and closes only when there is no player.
                if (!player) Want = false;
            }
            else
            {
                if (!_btn) BuildButton(view, looks);
                // The button hides when no anchor is found or the feature is unavailable.
                var active = WindowGroup.Anchor(view, looks, out var at) && Usable;
                if (_btn.gameObject.activeSelf != active)
                {
                    _btn.gameObject.SetActive(active);
                    if (!active) Tooltip.Exit(_btn);
                }
                // With Looks 60 wide and a gap of 6, slot 1 stands 132 left of the anchor.
                _btn.anchoredPosition = at - new Vector2((looks.sizeDelta.x + WindowGroup.TabGap) * (slot + 1), 0);

                // without a player or the feature, the window closes
                if (!player || !Usable) Want = false;
            }

            if (Dlg == null)
            {
                if (!Want) return;
                // The dialog is built lazily on the first open. Its close callback only clears
                // Want, and the next tick hides it.
                Dlg = new Dialog(WindowGroup.Layer(view), Id, W, H, () => { Want = false; }, false, true)
                { FooterRight = true };
                Dlg.SetTitle(Word.ToUpperInvariant(), Loc.CloseBtn);
                Build();
            }
            // Opened runs every tick with the wanted state, so overrides must ignore repeats.
            Opened(Want);
            Dlg.Show(Want);
            Dlg.Tick();
            Placed(Dlg.Shown);
            // Hidden also runs on every tick while the window is not shown.
            if (!Dlg.Shown) { Hidden(); return; }

            WindowGroup.Light(Tabs, this);
            TickOpen(player);
        }

        private void BuildButton(InventoryView view, RectTransform looks)
        {
            var btn = _btn = UnityEngine.Object
                .Instantiate(looks.gameObject, looks.parent, false).GetComponent<RectTransform>();
            btn.name = Id + "btn";
            var bg = btn.GetComponent<Image>();
            // The button is a clone of the Looks button; its "i" child's icon is replaced when
            // present.
            var icon = btn.Find("i")?.GetComponent<Image>();
            // The fallback icon is used when Icon is not in the set.
            if (icon) icon.sprite = Phosphor.Get(Phosphor.Has(Icon) ? Icon : IconFallback);
            var input = btn.GetComponent<UIInputHandler>();
            input.m_onPointerEnter = _ =>
            {
                if (bg) bg.sprite = WindowGroup.BadgeLit(view, true);
                BridgeTips.Show(btn, () => BridgeTips.Text(_tip, Word));
            };
            input.m_onPointerExit = _ =>
            {
                if (bg) bg.sprite = WindowGroup.BadgeLit(view, false);
                Tooltip.Exit(btn);
            };
            input.m_onLeftClick = _ =>
            {
                Tooltip.Exit(btn);
                Click.Play();
                WindowGroup.Toggle(this);
            };
        }
    }
}
