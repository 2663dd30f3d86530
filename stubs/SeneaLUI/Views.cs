// Stand-in for SeneaL UI: the views it shows over the inventory besides its own windows (the
// crafting success card, its VNEI browser, its smelter panel), as the state they are in. This
// stand-in draws none of them; whoever shows one sets it.
using UnityEngine;

namespace LanlaNia.Inv
{
    /// <summary>The card SeneaL UI shows after a craft.</summary>
    public sealed class SuccessView
    {
        public bool Shown { get; set; }
    }

    /// <summary>SeneaL UI's own drawing of VNEI's browser; while it holds the tooltip, tooltips go to its canvas.</summary>
    public static class VneiView
    {
        public static bool TipHost { get; set; }
    }

    /// <summary>SeneaL UI's smelter and kiln panel.</summary>
    public static class SmelterView
    {
        public static bool IsOpen { get; set; }
    }
}
