// Stand-in for SeneaL UI: its dialogs over the title screen, here the compact New World dialog. It is
// added to the title screen when that wakes, and each frame its dialog shows while the game's New
// World panel is open: a name and a seed typed into the game's own fields, and Create pressing the
// game's own button.
using System.Runtime.CompilerServices;
using HarmonyLib;
using LanlaNia.Hud;
using UnityEngine;

namespace LanlaNia.Components
{
    public sealed class MenuDialogs : MonoBehaviour
    {
        WorldDialog _world;

        internal static void Apply(Harmony harmony) =>
            harmony.Patch(AccessTools.Method(typeof(FejdStartup), "Awake"), postfix: new HarmonyMethod(typeof(MenuDialogs), nameof(Add)));

        static void Add(FejdStartup __instance) => __instance.gameObject.AddComponent<MenuDialogs>();

        void Awake()
        {
            RectTransform layer = HudRoot.Canvas("SeneaL Menu", 20);
            layer.SetParent(transform, false);
            _world = new WorldDialog(GetComponent<FejdStartup>(), layer);
        }

        void Update() => _world.Tick(Plugin.Active);

        sealed class WorldDialog
        {
            readonly FejdStartup _f;
            readonly Dialog _dlg;
            readonly SearchBox _name, _seed;
            readonly GoldButton _create;
            /// <summary>The dialog is asked for: SeneaL UI is on and the game's panel is open.</summary>
            bool _want;

            internal WorldDialog(FejdStartup f, RectTransform layer)
            {
                _f = f;
                _dlg = new Dialog(layer, "world", 520f, 300f, f.OnNewWorldBack);
                _dlg.SetTitle("New world", Core.Loc.Cancel);
                _name = new SearchBox(_dlg.Panel, "name", 464f, null);
                _name.Root.anchoredPosition = new Vector2(28f, -_dlg.ContentTop);
                _name.Changed += v => f.m_newWorldName.text = v;
                _seed = new SearchBox(_dlg.Panel, "seed", 464f, null);
                _seed.Root.anchoredPosition = new Vector2(28f, -_dlg.ContentTop - 48f);
                _seed.Changed += v => f.m_newWorldSeed.text = v;
                _create = new GoldButton(_dlg.Panel, "create", 160f, () => { if (f.m_newWorldDone.interactable) f.m_newWorldDone.onClick.Invoke(); });
                _dlg.LayoutFooter(_create, 16f);
            }

            /// <summary>One frame; true on the frame the dialog appears.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            internal bool Tick(bool drive)
            {
                bool was = _want;
                _want = drive && _f.m_createWorldPanel.activeInHierarchy;
                if (_want && !was)
                {
                    _name.Mimic(_f.m_newWorldName);
                    _seed.Mimic(_f.m_newWorldSeed);
                    _name.Focus();
                }
                _dlg.Show(_want);
                _dlg.Tick();
                if (!_want) return false;
                _name.Tick(true);
                _seed.Tick(true);
                _create.SetLabel(_f.m_newWorldDone.GetComponentInChildren<TMPro.TMP_Text>(true).text);
                _create.SetEnabled(_f.m_newWorldDone.interactable);
                return !was;
            }
        }
    }
}
