/*
 * Adds two extra equipment cells, slot 7 under id "quiver" and slot 60 under id "belt.lantern", to
 * SeneaL UI's equipment block by patching PovGear. Patch first checks that Valheiman.Api.Equipment
 * knows both ids and that all eight PovGear methods exist, then installs a postfix on Read and
 * prefixes on the other seven. ReadPostfix adds or refreshes rows for the two cells in the list
 * Read builds. Each prefix maps the slot through IdOf and answers from Valheiman.Api.Equipment, or
 * lets the original run for any other slot. Once Plugin.Guard sets _broken, IdOf returns null and
 * every prefix falls through.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Mods;
using UnityEngine;

namespace LanlaNia.PovSkills;

/// <summary>Two Path of Valheiman cells SeneaL UI does not know: quiver and belt lantern.</summary>
internal static class NewCells
{
    /// <summary>
    /// Slot is the number PovGear's methods receive, Id the key for Valheiman.Api.Equipment, Word
    /// the key passed to PovGear.Word, and English the text stored in AzuSlot.Original.
    /// </summary>
    private struct NewCell
    {
        public int Slot;
        public string Id;
        public string Word;
        public string English;
    }

    private static readonly NewCell[] Cells =
    {
        new NewCell { Slot = 7, Id = "quiver", Word = "Quiver", English = "Quiver" },
        new NewCell { Slot = 60, Id = "belt.lantern", Word = "BeltLantern", English = "Belt lantern" },
    };

    /// <summary>
    /// Set by Plugin.Guard when ReadPostfix's body throws, and never cleared.
    /// </summary>
    private static bool _broken;

    /// <summary>
    /// Returns null on success or a short reason that Plugin.Part logs. Each early return happens
    /// before any harmony.Patch call.
    /// </summary>
    internal static string Patch(Harmony harmony)
    {
        foreach (NewCell cell in Cells)
            if (Valheiman.Api.Equipment.Cell(cell.Id) == null) return "PoV cell " + cell.Id;

        Type host = typeof(PovGear);
        System.Reflection.MethodInfo read = AccessTools.Method(host, "Read");
        System.Reflection.MethodInfo[] hooks =
        {
            AccessTools.Method(host, "HasCell"),
            AccessTools.Method(host, "IsOpen"),
            AccessTools.Method(host, "TakeOut"),
            AccessTools.Method(host, "Cell"),
            AccessTools.Method(host, "Accepts"),
            AccessTools.Method(host, "Assign"),
            AccessTools.Method(host, "Routed"),
        };
        // All lookups are checked before patching, so either all eight patches go in or none do.
        if (read == null || Array.IndexOf(hooks, null) >= 0) return "SeneaL PovGear routing";

        harmony.Patch(read, postfix: new HarmonyMethod(typeof(NewCells), nameof(ReadPostfix)));
        harmony.Patch(hooks[0], prefix: new HarmonyMethod(typeof(NewCells), nameof(HasCellPrefix)));
        harmony.Patch(hooks[1], prefix: new HarmonyMethod(typeof(NewCells), nameof(IsOpenPrefix)));
        harmony.Patch(hooks[2], prefix: new HarmonyMethod(typeof(NewCells), nameof(TakeOutPrefix)));
        harmony.Patch(hooks[3], prefix: new HarmonyMethod(typeof(NewCells), nameof(CellPrefix)));
        harmony.Patch(hooks[4], prefix: new HarmonyMethod(typeof(NewCells), nameof(AcceptsPrefix)));
        harmony.Patch(hooks[5], prefix: new HarmonyMethod(typeof(NewCells), nameof(AssignPrefix)));
        // Routed shares HasCell's prefix, so it answers true for both cells.
        harmony.Patch(hooks[6], prefix: new HarmonyMethod(typeof(NewCells), nameof(HasCellPrefix)));
        return null;
    }

    /// <summary>
    /// IdOf(60) gives "belt.lantern" and IdOf(5) gives null. The first matching Slot wins.
    /// </summary>
    private static string IdOf(int slot)
    {
        if (_broken) return null;
        foreach (NewCell cell in Cells)
            if (cell.Slot == slot) return cell.Id;
        return null;
    }

    /// <summary>
    /// __result counts the pool rows Read has used. Each row this method adds takes pool[used] and
    /// advances the count, so __result grows by the number of rows it adds.
    /// </summary>
    private static void ReadPostfix(Player player, List<AzuSlot> into, List<AzuSlot> pool, ref int __result)
    {
        int used = __result;
        if (!player || used == 0) return;

        Plugin.Guard(ref _broken, "New equipment cells", () =>
        {
            Inventory inventory = player.GetInventory();
            foreach (NewCell cell in Cells)
            {
                AzuSlot row = into.Find(slot => slot.Pov == cell.Slot);
                // The BowsBeforeHoes quiver is looked up only for slot 7.
                ItemDrop.ItemData quiver = cell.Slot == 7 ? Quivers.Worn(player) : null;
                // A row that already exists is left as it is, unless a BowsBeforeHoes quiver is
                // worn. In that case the row is refreshed with that quiver's grid position.
                if (row != null && quiver == null) continue;
                bool open = Valheiman.Api.Equipment.IsOpen(player, cell.Id);
                Vector2i native = quiver == null
                    ? Valheiman.Api.Equipment.GridPosition(player, cell.Id) : quiver.m_gridPos;
                // A negative x means the cell has no grid position, so the cell is skipped.
                if (native.x < 0) continue;
                // A closed cell still gets a row while an item sits at its position.
                if (!open
                    && inventory.GetItemAt(native.x, native.y) == null) continue;
                // The pool grows only when it runs out. With used 3 and pool.Count 3, one AzuSlot
                // is added, pool[3] is taken, and used becomes 4.
                if (row == null && pool.Count <= used) pool.Add(new AzuSlot());
                AzuSlot azu = row ?? pool[used++];
                azu.Index = cell.Slot;
                azu.Name = PovGear.Word(cell.Word);
                azu.Original = cell.English;
                azu.Quick = false;
                azu.Equip = true;
                azu.Custom = false;
                azu.Grid = native;
                // Linear is the row-major index. With a width of 8, grid (2,5) gives 5*8+2 = 42.
                azu.Linear = native.y * inventory.GetWidth() + native.x;
                azu.Item = inventory.GetItemAt(native.x, native.y);
                azu.Occupied = azu.Item != null;
                azu.Kind = 0;
                azu.Pov = cell.Slot;
                azu.KindIndex = 0;
                azu.Our = 0;
                azu.QuickIndex = -1;
                azu.Closed = false;
                // Only new rows are appended, because a reused row is already in into.
                if (row == null) into.Add(azu);
            }
        });
        // This runs outside the Guard, so if the body throws partway, the rows already claimed
        // stay counted.
        __result = used;
    }

    private static bool HasCellPrefix(int slot, ref bool __result)
    {
        if (IdOf(slot) == null) return true;
        __result = true;
        return false;
    }

    private static bool IsOpenPrefix(Player p, int slot, ref bool __result)
    {
        string id = IdOf(slot);
        if (id == null) return true;
        // p is tested with Unity's object truthiness, so a destroyed player gives false.
        __result = p && Valheiman.Api.Equipment.IsOpen(p, id);
        return false;
    }

    private static bool TakeOutPrefix(Player p, int slot, ref bool __result)
    {
        string id = IdOf(slot);
        if (id == null) return true;
        if (p) Valheiman.Api.Equipment.TakeOut(p, id);
        // The result is true whenever a player exists, whatever TakeOut did.
        __result = p;
        return false;
    }

    private static bool CellPrefix(Inventory inv, int slot, ref Vector2i __result)
    {
        string id = IdOf(slot);
        Player player = Player.m_localPlayer;
        // Only the local player's own inventory is answered here. Any other inventory falls
        // through to the original method.
        if (id == null || !player || player.GetInventory() != inv) return true;
        __result = Valheiman.Api.Equipment.GridPosition(player, id);
        return false;
    }

    private static bool AcceptsPrefix(Player p, int slot, ItemDrop.ItemData item, ref bool __result)
    {
        string id = IdOf(slot);
        if (id == null) return true;
        // Both the item test and the open state must hold, so a closed cell accepts nothing.
        __result = p && item != null && Valheiman.Api.Equipment.Accepts(id, item)
                   && Valheiman.Api.Equipment.IsOpen(p, id);
        return false;
    }

    private static bool AssignPrefix(Player p, int slot, ItemDrop.ItemData item, ref bool __result)
    {
        string id = IdOf(slot);
        if (id == null) return true;
        // Put does the placement. Its result is returned and the original method is skipped.
        __result = p && item != null && Valheiman.Api.Equipment.Put(p, id, item);
        return false;
    }
}
