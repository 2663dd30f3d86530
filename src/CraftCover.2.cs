/*
 * Lays a page over a panel. Root is inset 22 by 18 and is 44 by 40 smaller than the panel. Hold
 * shows Root and hides the panel's other direct children, except "bg", "inner" and names accepted
 * by the keep filter; Release shows them again. Hold can be called repeatedly: each call picks up
 * new children and hides every held child again.
 */
using System.Collections.Generic;
using LanlaNia.Components;
using UnityEngine;

namespace LanlaNia.PovSkills
{
    /// <summary>
    /// A page laid over a panel: while held, every other direct child of the panel except
    /// "bg", "inner" and those the keep filter accepts is hidden; Release shows them again.
    /// </summary>
    internal sealed class CraftCover
    {
        internal readonly RectTransform Root;
        private readonly RectTransform _panel;
        private readonly List<Transform> _held = new List<Transform>();
        private readonly List<Unseen> _unseen = new List<Unseen>();
        /// <summary>
        /// Names the filter accepts stay visible. With a null filter, only Root, "bg" and "inner"
        /// stay visible.
        /// </summary>
        private readonly System.Func<string, bool> _keep;
        /// <summary>
        /// When set, Root follows the panel's size on each Hold.
        /// </summary>
        private readonly bool _sized;

        internal CraftCover(RectTransform panel, string name, System.Func<string, bool> keep, bool sized)
        {
            _panel = panel;
            _keep = keep;
            _sized = sized;
            // For an 800x600 panel, Root is 756x560 at offset 22,18.
            Root = Ui.TL(panel, name, 22f, 18f, panel.sizeDelta.x - 44f, panel.sizeDelta.y - 40f);
            Root.gameObject.SetActive(false);
        }

        /// <summary>
        /// Unity's object truth test, so this is false once either object is destroyed.
        /// </summary>
        internal bool Alive { get { return Root && _panel; } }
        internal bool On { get; private set; }

        internal void Hold()
        {
            if (!On) { On = true; Root.gameObject.SetActive(true); }
            if (_sized)
            {
                Vector2 size = new Vector2(_panel.sizeDelta.x - 44f, _panel.sizeDelta.y - 40f);
                if (Root.sizeDelta != size) Root.sizeDelta = size;
            }
            for (int i = 0; i < _panel.childCount; i++)
            {
                Transform c = _panel.GetChild(i);
                // The Contains check keeps a child from being collected twice across repeated Hold
                // calls.
                if (c == Root || c.name == "bg" || c.name == "inner" || _held.Contains(c)) continue;
                if (_keep != null && _keep(c.name)) continue;
                _held.Add(c);
                _unseen.Add(new Unseen());
            }
            // Each element is written back after Hide, so any state Hide stores in the copy is
            // kept in the list.
            for (int i = 0; i < _held.Count; i++)
            {
                Unseen u = _unseen[i];
                u.Hide(_held[i]);
                _unseen[i] = u;
            }
        }

        /// <summary>
        /// Does nothing unless held. Root is tested because it may already be destroyed. The lists
        /// are cleared so the next Hold collects the children afresh.
        /// </summary>
        internal void Release()
        {
            if (!On) return;
            On = false;
            if (Root) Root.gameObject.SetActive(false);
            foreach (Unseen u in _unseen) u.Restore();
            _held.Clear();
            _unseen.Clear();
        }
    }
}
