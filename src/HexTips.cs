/*
 * Postfixes PassiveTree.Gems.HexView.Tip so that after each call the hex's own UITooltip is
 * disabled and the hex is bound once to BridgeTips. The bound provider, Of, reads the bubble at
 * hover time. It builds an item tip with mouse hints when ItemTooltip.OwnerOf finds an item, and
 * otherwise copies the game bubble into a Tip cache kept per hex. Patch only logs and leaves Tip
 * unpatched when a type or member is missing or patching throws.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PassiveTree.UI;
using LanlaNia.Components;

namespace LanlaNia.PovSkills
{
  // PoV fills its own UITooltip bubble on every Gems board hex; route these hexes to the shared tooltip instead.
  internal static class HexTips
  {
    static FieldInfo _tip;
    static Func<UITooltip, ItemDrop.ItemData> _owner;
    static bool _broken;

    internal static void Patch(Harmony harmony)
    {
      Reflect.Begin();
      Type hexView = Reflect.Type("PassiveTree.Gems.HexView");
      // The later lookups need the type, so a missing one ends here with the Reflect.Missing text
      // logged.
      if (hexView == null)
      {
        Plugin.Log.LogError("gem board tooltips: off (" + Reflect.Missing + ")");
        return;
      }

      MethodInfo tip = Reflect.Method(hexView, "Tip");
      _tip = Reflect.Info(hexView, "tip");
      _owner = Reflect.Call<Func<UITooltip, ItemDrop.ItemData>>(typeof(ItemTooltip), "OwnerOf", new[] { typeof(UITooltip) });
      if (Reflect.Missing != null)
      {
        Plugin.Log.LogError("gem board tooltips: off (" + Reflect.Missing + ")");
        return;
      }

      try
      {
        harmony.Patch(tip, postfix: new HarmonyMethod(typeof(HexTips), nameof(TipPostfix)));
      }
      catch (Exception ex)
      {
        Plugin.Log.LogError("gem board tooltips: off (" + ex.Message + ")");
      }
    }

    static void TipPostfix(MonoBehaviour __instance)
    {
      if (_broken)
      {
        return;
      }
      Plugin.Guard(ref _broken, "gem board tooltips", () =>
      {
        // Turn off PoV's bubble and bind the hex to the shared tooltip once.
        UITooltip bubble = _tip.GetValue(__instance) as UITooltip;
        // Checked on every call, since Tip can run again and enable the bubble.
        if (bubble && bubble.enabled)
        {
          bubble.enabled = false;
        }

        // One binding per hex; later calls only disable the bubble.
        if (BridgeTips.Has(__instance))
        {
          return;
        }
        MonoBehaviour hex = __instance;
        // Captured by the closure, so each hex reuses its own cache across hovers.
        Tip cache = new Tip();
        BridgeTips.Bind((RectTransform)hex.transform, () => Of(hex, cache));
      });
    }

    static Tip Of(MonoBehaviour hex, Tip cache)
    {
      // A destroyed hex or a missing bubble gives null instead of a tip.
      UITooltip bubble = hex ? _tip.GetValue(hex) as UITooltip : null;
      if (!bubble)
      {
        return null;
      }

      ItemDrop.ItemData item = _owner(bubble);
      if (item == null)
      {
        return BridgeTips.FromGame(cache, bubble);
      }
      return BridgeTips.Item(item, BridgeTips.Lmb, "Switch on or off", BridgeTips.Rmb, "Take on the cursor");
    }
  }
}
