/*
 * Hides a panel's own children behind a cover object that is created as a child of that panel, and
 * brings them back later. Hold can run many times. Each call picks up children added since the
 * previous call and hides every held child again. Release restores them all and forgets them, so
 * the next Hold starts a fresh scan. Children named bg or inner (when not bare), and children the
 * keep predicate accepts, stay visible.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using LanlaNia.Components;

namespace LanlaNia.PovSkills
{
    internal sealed class CraftCover
    {
        internal readonly RectTransform Root;
        private readonly RectTransform _panel;
        private readonly Func<string, bool> _keep;
        private readonly bool _sized;
        private readonly bool _bare;

        internal CraftCover(RectTransform panel, string name, Func<string, bool> keep, bool sized, bool bare)
        {
            _panel = panel;
            _keep = keep;
            _sized = sized;
            _bare = bare;
            // A bare cover spans the whole panel. Otherwise it is offset 22 by 18 and made 44
            // narrower and 40 shorter. Hold reapplies the same sizes when sized is set.
            Root = bare
                ? Ui.TL(panel, name, 0f, 0f, panel.sizeDelta.x, panel.sizeDelta.y)
                : Ui.TL(panel, name, 22f, 18f, panel.sizeDelta.x - 44f, panel.sizeDelta.y - 40f);
            Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Becomes false once either the cover or the panel has been destroyed on the Unity side.
        /// </summary>
        internal bool Alive { get { return Root && _panel; } }
        internal bool On { get; private set; }

        internal void Hold()
        {
            if (!On)
            {
                On = true;
                Root.gameObject.SetActive(true);
            }
            if (_sized)
            {
                Vector2 want = _bare ? _panel.sizeDelta : new Vector2(_panel.sizeDelta.x - 44f, _panel.sizeDelta.y - 40f);
                if (Root.sizeDelta != want) Root.sizeDelta = want;
            }
            for (int i = 0; i < _panel.childCount; i++)
            {
                Transform c = _panel.GetChild(i);
                // Children already sorted are skipped, so repeated Hold calls never hold one
                // twice. _held and _unseen grow together and stay index-aligned.
                if (c == Root || _held.Contains(c) || _kept.Contains(c)) continue;
                string n = c.name;
                if ((!_bare && (n == "bg" || n == "inner")) || (_keep != null && _keep(n))) { _kept.Add(c); continue; }
                _held.Add(c);
                _unseen.Add(new Unseen());
            }
            for (int i = 0; i < _held.Count; i++)
            {
                Unseen u = _unseen[i];
                // The element is written back after Hide so that a change made to a value-type
                // copy is kept.
                u.Hide(_held[i], false);
                _unseen[i] = u;
            }
        }

        internal void Release()
        {
            if (!On) return;
            On = false;
            if (Root) Root.gameObject.SetActive(false);
            foreach (Unseen u in _unseen) u.Restore();
            _held.Clear();
            _unseen.Clear();
            _kept.Clear();
        }

        private readonly List<Transform> _held = new List<Transform>();
        private readonly List<Unseen> _unseen = new List<Unseen>();
        private readonly List<Transform> _kept = new List<Transform>();
    }
}
