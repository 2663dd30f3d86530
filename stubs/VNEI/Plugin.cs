// Stand-in for VNEI, an item browser mod: its plug-in and its window. With «Attach To Crafting» on,
// the window lives in the game's crafting panel; off, it sits in the inventory screen's player
// panel. It is shown while the inventory is open and hidden when it closes (SetVisibility).
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace VNEI
{
    [BepInPlugin("com.maxsch.valheim.vnei", "VNEI", "0.14.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<bool> AttachToCrafting;
        UI.BaseUI _ui;

        void Awake() => AttachToCrafting = Config.Bind("UI", "Attach To Crafting", true, "Shows the browser in the game's crafting panel.");

        void Update()
        {
            InventoryGui gui = InventoryGui.instance;
            if (!gui) return;
            if (!_ui) _ui = new GameObject("VNEI", typeof(RectTransform)).AddComponent<UI.BaseUI>();
            Transform parent = AttachToCrafting.Value ? gui.m_crafting : gui.m_player;
            if (_ui.transform.parent != parent) _ui.transform.SetParent(parent, false);
            bool open = InventoryGui.IsVisible();
            if (open != _ui.Shown) _ui.SetVisibility(open);
        }
    }
}

namespace VNEI.UI
{
    /// <summary>VNEI's window.</summary>
    public class BaseUI : MonoBehaviour
    {
        /// <summary>Whether VNEI last asked for it to show.</summary>
        public bool Shown { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetVisibility(bool visible)
        {
            Shown = visible;
            gameObject.SetActive(visible);
        }
    }
}
