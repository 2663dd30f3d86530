/*
 * Adds two extra cells from the equipment API to the gear add-on's cell list by hooking that
 * add-on's PovGear methods with Harmony. Patch first checks that each cell is known to Equipment
 * and that every target method resolves. It then adds a postfix that appends cells when slots are
 * read, plus prefixes that answer questions about a routed slot. Each prefix maps the slot number
 * to a cell id through IdOf; a null id lets the original method run unchanged. Calls into
 * Equipment go through Plugin.Guard with the shared _broken flag, and if the flag is set when the
 * call returns, the prefix also falls back to the original. An optional postfix on
 * InventoryView.QuiverSource replaces that method's text when the gear add-on is active.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Inv;
using LanlaNia.Mods;
using Valheiman.Api;

namespace LanlaNia.PovSkills
{
    // Every prefix is keyed on IdOf, which is null for anything not ours - so it delegates at once and the other cell add-ons keep their own cells.
    internal static class NewCells
    {
        /// <summary>
        /// Label passed to Plugin.Guard for every guarded call in this class.
        /// </summary>
        const string Part = "New equipment cells";
        /// <summary>
        /// Scratch fields read and written by the cached ReadPov and CellAt delegates, so those
        /// lambdas capture nothing.
        /// </summary>
        static bool _pov;
        static Player _cellPlayer;
        static string _cellId;
        static Vector2i _cellAt;

        /// <summary>
        /// Slot is the number the gear add-on uses for the cell. Only Route entries are answered by
        /// IdOf, so the quiver appears only through ReadPostfix.
        /// </summary>
        static readonly NewCell[] Cells =
        {
            new NewCell { Slot = 7, Id = "quiver", Word = "Quiver", English = "Quiver" },
            new NewCell { Slot = 60, Id = "belt.lantern", Word = "BeltLantern", English = "Belt lantern", Route = true },
        };
        /// <summary>
        /// Starts true so IdOf returns null, and every prefix delegates, until all required patches
        /// are in place.
        /// </summary>
        static bool _broken = true;

        static readonly Action ReadPov = () => _pov = AzuModel.Pov;
        static readonly Action CellAt = () => _cellAt = Equipment.GridPosition(_cellPlayer, _cellId);

        struct NewCell
        {
            public int Slot;
            public string Id;
            public string Word;
            public string English;
            public bool Route;
        }

        internal static string Patch(Harmony harmony)
        {
            // Any cell unknown to Equipment stops Patch and returns that cell's id as the error,
            // before anything is patched.
            foreach (var cell in Cells)
                if (Equipment.Cell(cell.Id) == null) return "PoV cell " + cell.Id;
            Reflect.Begin();
            var gear = typeof(PovGear);
            var read = Reflect.Method(gear, "Read", null, true);
            var hasCell = Reflect.Method(gear, "HasCell", null, true);
            var isOpen = Reflect.Method(gear, "IsOpen", null, true);
            var takeOut = Reflect.Method(gear, "TakeOut", null, true);
            var cellOf = Reflect.Method(gear, "Cell", null, true);
            var accepts = Reflect.Method(gear, "Accepts", null, true);
            var assign = Reflect.Method(gear, "Assign", null, true);
            var routed = Reflect.Method(gear, "Routed", null, true);
            // Reflect.Missing names a method that did not resolve; in that case nothing has been
            // patched yet.
            if (Reflect.Missing != null) return Reflect.Missing;
            harmony.Patch(read, postfix: new HarmonyMethod(typeof(NewCells), nameof(ReadPostfix)));
            harmony.Patch(hasCell, prefix: new HarmonyMethod(typeof(NewCells), nameof(HasCellPrefix)));
            harmony.Patch(isOpen, prefix: new HarmonyMethod(typeof(NewCells), nameof(IsOpenPrefix)));
            harmony.Patch(takeOut, prefix: new HarmonyMethod(typeof(NewCells), nameof(TakeOutPrefix)));
            harmony.Patch(cellOf, prefix: new HarmonyMethod(typeof(NewCells), nameof(CellPrefix)));
            harmony.Patch(accepts, prefix: new HarmonyMethod(typeof(NewCells), nameof(AcceptsPrefix)));
            harmony.Patch(assign, prefix: new HarmonyMethod(typeof(NewCells), nameof(AssignPrefix)));
            // Routed shares HasCellPrefix, so it reports true for a routed slot.
            harmony.Patch(routed, prefix: new HarmonyMethod(typeof(NewCells), nameof(HasCellPrefix)));
            // The prefixes are live from here. The quiver hook below is optional: if it fails,
            // Patch only logs a warning and still returns null.
            _broken = false;

            Reflect.Begin();
            var quiver = Reflect.Method(typeof(InventoryView), "QuiverSource", null, true);
            if (Reflect.Missing != null)
            {
                Plugin.Log.LogWarning("New equipment cells: " + Reflect.Missing + " is missing; the empty quiver cell keeps TalmeVik UI's credit.");
                return null;
            }
            try
            {
                harmony.Patch(quiver, postfix: new HarmonyMethod(typeof(NewCells), nameof(QuiverSourcePostfix)));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("New equipment cells: TalmeVik InventoryView.QuiverSource could not be patched (" + ex.Message + "); the empty quiver cell keeps TalmeVik UI's credit.");
            }
            return null;
        }

        static void QuiverSourcePostfix(ref string __result)
        {
            // Reset before the guarded read, so a read that fails leaves the text unchanged.
            _pov = false;
            Plugin.Guard(ref _broken, Part, ReadPov);
            if (_pov) __result = "Path of Valheiman";
        }

        // ---- reading a slot -----------------------------------------------------------

        static string IdOf(int slot)
        {
            if (_broken) return null;
            // Example: slot 60 gives "belt.lantern". Slot 7 gives null because the quiver is not
            // routed.
            foreach (var c in Cells) if (c.Route && c.Slot == slot) return c.Id;
            return null;
        }

        /// <summary>
        /// __result arrives as the number of slots the original filled. New slots are appended to
        /// into, reusing pool entries starting at that index.
        /// </summary>
        static void ReadPostfix(Player player, List<AzuSlot> into, List<AzuSlot> pool, ref int __result)
        {
            int i = __result;
            // If the original produced no slots, or there is no player, nothing is added.
            if (i == 0 || !player) return;
            Plugin.Guard(ref _broken, Part, () =>
            {
                var inv = player.GetInventory();
                foreach (var c in Cells)
                {
                    // Skips a cell whose Pov number is already in the list, so calling this twice
                    // adds no duplicates.
                    if (into.Find(other => other.Pov == c.Slot) != null) continue;
                    bool open = Equipment.IsOpen(player, c.Id);
                    var at = Equipment.GridPosition(player, c.Id);
                    // A negative x means the cell has no grid position.
                    if (at.x < 0) continue;
                    // A closed cell still appears while it holds an item; only a closed, empty
                    // cell is left out.
                    if (!open && inv.GetItemAt(at.x, at.y) == null) continue;
                    // Grows the pool by one when i reaches its end. With 3 pooled slots and i = 3,
                    // a new slot is added and then taken as pool[3].
                    if (pool.Count <= i) pool.Add(new AzuSlot());
                    var slot = pool[i++];
                    slot.Index = c.Slot;
                    slot.Name = PovGear.Word(c.Word);
                    slot.Original = c.English;
                    slot.Quick = false;
                    slot.Equip = true;
                    slot.Custom = false;
                    slot.Grid = at;
                    // Row-major index. For example, (2,1) in an 8-wide inventory gives 10.
                    slot.Linear = at.y * inv.GetWidth() + at.x;
                    slot.Item = inv.GetItemAt(at.x, at.y);
                    slot.Occupied = slot.Item != null;
                    slot.Kind = 0;
                    slot.Pov = c.Slot;
                    slot.KindIndex = 0;
                    slot.Our = 0;
                    slot.QuickIndex = -1;
                    slot.Closed = false;
                    into.Add(slot);
                }
                // Runs backwards so RemoveAt does not skip the next entry. It drops closed, empty
                // slots with Pov 48 to 53.
                for (int k = into.Count - 1; k >= 0; k--)
                {
                    var s = into[k];
                    if (s.Pov >= 48 && s.Pov < 54 && s.Closed && s.Item == null) into.RemoveAt(k);
                }
            });
            // Set even when the guarded block returns early, so the count always matches the list.
            __result = into.Count;
        }

        // ---- answering a question -----------------------------------------------------

        static bool HasCellPrefix(int slot, ref bool __result)
        {
            if (IdOf(slot) == null) return true;
            __result = true;
            return false;
        }

        static bool IsOpenPrefix(Player p, int slot, ref bool __result)
        {
            var id = IdOf(slot);
            if (id == null) return true;
            bool open = false;
            // `p &&` uses Unity's object check, so a destroyed or missing player gives false.
            Plugin.Guard(ref _broken, Part, () => open = p && Equipment.IsOpen(p, id));
            if (_broken) return true;
            __result = open;
            return false;
        }

        static bool TakeOutPrefix(Player p, int slot, ref bool __result)
        {
            var id = IdOf(slot);
            if (id == null) return true;
            Plugin.Guard(ref _broken, Part, () => { if (p) Equipment.TakeOut(p, id); });
            if (_broken) return true;
            // Converts the player to true when it exists.
            __result = p;
            return false;
        }

        static bool CellPrefix(Inventory inv, int slot, ref Vector2i __result)
        {
            var id = IdOf(slot);
            var p = Player.m_localPlayer;
            // Only the local player's own inventory is answered here; any other inventory goes to
            // the original.
            if (id == null || !p || p.GetInventory() != inv) return true;
            // Resets to (-1,-1) so a lookup that does not overwrite the field returns no position
            // rather than the last cell's.
            _cellPlayer = p; _cellId = id; _cellAt = new Vector2i(-1, -1);
            Plugin.Guard(ref _broken, Part, CellAt);
            if (_broken) return true;
            __result = _cellAt;
            return false;
        }

        static bool AcceptsPrefix(Player p, int slot, ItemDrop.ItemData item, ref bool __result)
        {
            var id = IdOf(slot);
            if (id == null) return true;
            bool ok = false;
            // The cell must both take this kind of item and be open.
            Plugin.Guard(ref _broken, Part, () => ok = p && item != null && Equipment.Accepts(id, item) && Equipment.IsOpen(p, id));
            if (_broken) return true;
            __result = ok;
            return false;
        }

        static bool AssignPrefix(Player p, int slot, ItemDrop.ItemData item, ref bool __result)
        {
            var id = IdOf(slot);
            if (id == null) return true;
            bool ok = false;
            // Uses Equipment.Put's own result for success.
            Plugin.Guard(ref _broken, Part, () => ok = p && item != null && Equipment.Put(p, id, item));
            if (_broken) return true;
            __result = ok;
            return false;
        }
    }
}
