/*
 * Hosts a board object from another assembly inside a window's dialog, driving it only through
 * reflected members. A subclass fills Type, CtorTypes and CtorArgs, and then Resolve looks up the
 * constructor and the Show, Fit, Tick and optional Closed methods before Build can run. Build
 * makes the host rect in the dialog panel, constructs the board hidden, lets the subclass Furnish
 * it and adds the tab strip. Opened shows or hides the board, and each open tick fits it to the
 * host and then ticks it.
 */
using System;
using System.Reflection;
using LanlaNia.Components;
using UnityEngine;

namespace LanlaNia.PovSkills
{
    // A window whose content is one board type from another assembly, reached through
    // reflection: built in the dialog's host, shown, fitted and ticked.
    internal abstract class PanelWindow : Window
    {
        protected string Type;
        protected Type[] CtorTypes;
        protected Func<RectTransform, object[]> CtorArgs;
        protected RectTransform Host;
        protected object Board;

        private ConstructorInfo _ctor;
        private MethodInfo _show, _fit, _tick, _closed;
        /// <summary>
        /// The argument arrays are reused for every call. Fit's first argument stays Vector2.zero,
        /// and only the second is rewritten each tick.
        /// </summary>
        private readonly object[] _fitArgs = { Vector2.zero, null };
        private readonly object[] _tickArgs = { null };
        private readonly object[] _showArgs = { null };
        private bool _open;

        protected abstract void Furnish();
        protected abstract void Drawn();

        // Resolves the board's type and members once; a missing one is reported by name.
        internal string Resolve()
        {
            Reflect.Begin();
            var type = Reflect.Type(Type, true);
            // An unknown type stops here with its name, and every member stays unresolved.
            if (type == null) return "PoV " + Type;
            _ctor = Reflect.Ctor(type, CtorTypes);
            _show = Reflect.Method(type, "Show", new[] { typeof(bool) }, true);
            _fit = Reflect.Method(type, "Fit", new[] { typeof(Vector2), typeof(Vector2) }, true);
            _tick = Reflect.Method(type, "Tick", new[] { typeof(global::Player) }, true);
            _closed = Reflect.Method(type, "Closed", System.Type.EmptyTypes, false);
            More(type);
            // Null when every required member was found, otherwise the report gathered since
            // Begin.
            return Reflect.Missing;
        }

        protected virtual void More(Type type) { }
        protected override void Build()
        {
            Host = Ui.TL(Dlg.Panel, "host", 28, Dlg.ContentTop, Dlg.InnerW, Dlg.ContentH);
            Board = _ctor.Invoke(CtorArgs(Host));
            Show(false);
            Furnish();
            MakeStrip();
        }

        private void Show(bool on)
        {
            _showArgs[0] = on;
            _show.Invoke(Board, _showArgs);
        }

        protected override void Opened(bool on)
        {
            // A repeated state is ignored, so the board hears each open or close only once; before
            // Build, Board is null.
            if (_open == on || Board == null) return;
            if (on) _open = true;
            Show(on);
            if (on) return;
            // on close the board is also told it was closed, where it offers that
            _open = false;
            _closed?.Invoke(Board, null);
        }

        protected override void Forgot()
        {
            Board = null;
            Host = null;
            _open = false;
        }

        protected override void TickOpen(global::Player player)
        {
            _fitArgs[1] = Host.sizeDelta;
            _fit.Invoke(Board, _fitArgs);
            _tickArgs[0] = player;
            _tick.Invoke(Board, _tickArgs);
            // The player is cleared again, so the reused array holds no reference between ticks.
            _tickArgs[0] = null;
            Drawn();
        }
    }
}
