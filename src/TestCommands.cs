/*
 * Adds the console command `pov_tip_dump`, which writes tooltip contents for items to a text file
 * under the BepInEx root. `TestCommands.Patch` hooks terminal setup, and `Register` creates the
 * command once. `TipDump.All` gathers either the local player's inventory items or clones of
 * matching item prefabs. For each item, it writes the summon data, both PoV model variants walked
 * by reflection, the game's localized tooltip, and TalmeVik's tip rows and key footer.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace LanlaNia.PovSkills {
  /// <summary>Console command pov_tip_dump [text], for testing tooltips.</summary>
  internal static class TestCommands {
    /// <summary>
    /// Terminal setup can run more than once, and this flag keeps the command from being created a
    /// second time.
    /// </summary>
    static bool _registered;

    internal static string Patch(Harmony harmony) {
      Reflect.Begin();
      MethodInfo init = Reflect.Method(typeof(global::Terminal), "InitTerminal", null, true);
      if (Reflect.Missing != null) return Reflect.Missing;
      // Unlike the tile patches, an exception here is not caught and goes to the caller.
      harmony.Patch(init, postfix: new HarmonyMethod(typeof(TestCommands), nameof(Register)));
      return null;
    }

    static void Register() {
      if (_registered) return;
      _registered = true;
      new global::Terminal.ConsoleCommand("pov_tip_dump",
        "[text] - writes PoV's and TalmeVik's tooltip contents for every bag item (or every item prefab whose name matches the regex) to BepInEx/povtip-dump.txt",
        (args) => {
          // Without a local player, the command returns without writing a file or printing a
          // message.
          var p = global::Player.m_localPlayer;
          if (!p) return;
          var path = Path.Combine(BepInEx.Paths.BepInExRootPath, "povtip-dump.txt");
          // `args[1]` is the optional filter; the whole file is rewritten on each run.
          File.WriteAllText(path, TipDump.All(p, args.Length > 1 ? args[1] : null));
          args.Context.AddString("written: " + path);
        });
    }
  }

  /// <summary>
  /// Dumps what a tooltip shows for each item: PoV's model fields, the game's localized
  /// text, and TalmeVik's tip with rows, source and keys. The model is walked by reflection.
  /// </summary>
  internal static class TipDump {
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// An empty or null `text` dumps the player's inventory; otherwise `text` is used as a
    /// case-insensitive regex against prefab names.
    /// </summary>
    internal static string All(global::Player p, string text = null) {
      var sb = new System.Text.StringBuilder();
      PovModel.Resolve();
      var items = new System.Collections.Generic.List<global::ItemDrop.ItemData>();
      if (string.IsNullOrEmpty(text)) items.AddRange(p.GetInventory().GetAllItems());
      else {
        foreach (var prefab in global::ObjectDB.instance.m_items) {
          var drop = prefab ? prefab.GetComponent<global::ItemDrop>() : null;
          // Prefabs with no `ItemDrop` or an empty icon list are skipped before the name test.
          if (!drop || drop.m_itemData.m_shared.m_icons == null || drop.m_itemData.m_shared.m_icons.Length == 0) continue;
          if (!System.Text.RegularExpressions.Regex.IsMatch(prefab.name, text, System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;
          // The cloned item gets its prefab set so the header can show the prefab name.
          var it = drop.m_itemData.Clone();
          it.m_dropPrefab = prefab;
          items.Add(it);
        }
      }
      foreach (var item in items) {
        // A failure in `Summon` is written into the dump and does not stop the item's remaining
        // sections.
        try { sb.AppendLine("-- summon: " + Summon(item)); }
        catch (Exception e) { sb.AppendLine("-- summon: failed " + e.Message); }
        sb.AppendLine("==== " + item.m_shared.m_name + " (" + (item.m_dropPrefab ? item.m_dropPrefab.name : "?") + ")");
        // The PoV model is dumped twice, first without details and then with them.
        foreach (var details in new[] { false, true }) {
          sb.AppendLine(details ? "-- PoV model, details" : "-- PoV model");
          Walk(sb, PovModel.Raw(item, details), 1);
        }
        // Newlines are escaped so each tooltip stays on one line of the file.
        sb.AppendLine("-- game text: " + global::Localization.instance.Localize(item.GetTooltip(-1)).Replace("\n", "\\n"));
        sb.AppendLine("-- TalmeVik tooltip");
        var tip = LanlaNia.Inv.Tips.ForItem(item, 0, false, 0);
        sb.AppendLine("  Title: " + tip.Title + " | Sub: " + tip.Sub + " | Source: " + tip.Source);
        // Head rows print as a bracketed label; other rows print as label = value, with " ~ small"
        // added only when `Small` is non-empty.
        foreach (var row in tip.Rows) sb.AppendLine(row.Head ? "  [" + row.Label + "]" : "  " + row.Label + " = " + row.Value + (string.IsNullOrEmpty(row.Small) ? "" : " ~ " + row.Small));
        foreach (var k in tip.Footer) sb.AppendLine("  key " + k.Keys + ": " + k.Text);
        sb.AppendLine();
      }
      return sb.ToString();
    }

    // Lists each attack's projectile and, where it spawns creatures, the spawn ability and its prefabs.
    static string Summon(global::ItemDrop.ItemData item) {
      string r = "";
      // Both the primary and secondary attacks are checked, and a null attack or one without a
      // projectile adds nothing.
      foreach (var atk in new[] { item.m_shared.m_attack, item.m_shared.m_secondaryAttack }) {
        var proj = atk != null ? atk.m_attackProjectile : null;
        if (!proj) continue;
        var onHit = proj.GetComponent<global::Projectile>() ? proj.GetComponent<global::Projectile>().m_spawnOnHit : null;
        // The spawn ability is looked for on the on-hit prefab if there is one, otherwise on the
        // projectile itself.
        var spawn = (onHit ? onHit : proj).GetComponent<global::SpawnAbility>();
        r += " [" + atk.m_attackAnimation + " eitr " + atk.m_attackEitr + " health% " + atk.m_attackHealthPercentage
          + " shot " + proj.name + (onHit ? " onHit " + onHit.name : "");
        if (spawn) {
          r += " max " + spawn.m_maxSpawned + " maxFromLevel " + spawn.m_setMaxInstancesFromWeaponLevel + " skill " + spawn.m_copySkill;
          foreach (var prefab in spawn.m_spawnPrefab) {
            var c = prefab ? prefab.GetComponent<global::Character>() : null;
            r += " spawn " + (prefab ? prefab.name : "null") + (c ? " hp " + c.m_health + " tameable "
              + (bool)prefab.GetComponent<global::Tameable>() : "");
          }
        }
        r += "]";
      }
      // An item whose attacks have no projectiles yields "-".
      return r.Length > 0 ? r : "-";
    }

    static void Walk(System.Text.StringBuilder sb, object o, int depth) {
      // The walk starts at depth 1 and stops past 4, so it goes at most four levels deep,
      // indenting two spaces per level.
      if (o == null || depth > 4) return;
      var pad = new string(' ', depth * 2);
      foreach (var f in o.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
        var v = f.GetValue(o);
        // Null values and Unity objects print nothing.
        if (v == null || v is UnityEngine.Object) continue;   // Unity objects are skipped
        if (v is string s) { if (s.Length > 0) sb.AppendLine(pad + f.Name + ": " + s.Replace("\n", "\\n")); continue; }
        // Empty strings and false bools are left out, so only set values appear.
        if (v is bool) { if ((bool)v) sb.AppendLine(pad + f.Name + ": true"); continue; }
        if (v is System.Collections.IEnumerable en) {
          int i = 0;
          foreach (var item in en) {
            if (item is string t) sb.AppendLine(pad + f.Name + "[" + i + "]: " + t);
            else if (item != null && !item.GetType().IsPrimitive) { sb.AppendLine(pad + f.Name + "[" + i + "]"); Walk(sb, item, depth + 1); }
            i++;
          }
          continue;
        }
        if (f.FieldType.IsEnum) { sb.AppendLine(pad + f.Name + ": " + v); continue; }
        // Numeric and other non-enum value-type fields print nothing; only string, bool, enum and
        // class fields are shown.
        if (f.FieldType.IsClass) Walk(sb, v, depth + 1);
      }
    }
  }
}
