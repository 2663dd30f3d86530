/*
 * Adds two extra equipment cells to the PoV gear layer by patching PovGear with Harmony. Patch
 * first checks that each cell id is known to the Valheiman equipment API and that all eight
 * PovGear methods resolve. It returns a reason string on the first failure and null once
 * everything is patched. ReadPostfix appends the cells to the slot list PovGear builds. The
 * prefixes answer slot queries for the routed cell through the Valheiman API and let the original
 * run for any other slot. Every hook shares _broken, which gates IdOf and is passed by reference
 * to Plugin.Guard; the prefixes recheck it after each guarded call.
 */
using System.Collections.Generic;
using HarmonyLib;
using LanlaNia.Mods;
using UnityEngine;
using Valheiman.Api;
using static HarmonyLib.AccessTools;

namespace LanlaNia.PovSkills
{
    internal static class NewCells
    {
        private const string Part = "New equipment cells";

        /// <summary>
        /// Slot is the PoV slot number, Id the Valheiman cell id and Word the key given to
        /// PovGear.Word for the shown name; Route marks cells whose PovGear queries are answered
        /// here.
        /// </summary>
        private struct NewCell
        {
            public int Slot;
            public string Id;
            public string Word;
            public string English;
            public bool Route;
        }

        /// <summary>
        /// Only the belt lantern has Route set, so the quiver's queries reach the original PovGear
        /// code, while ReadPostfix still lists both cells.
        /// </summary>
        private static readonly NewCell[] Cells = new[]
        {
            new NewCell { Slot = 7, Id = "quiver", Word = "Quiver", English = "Quiver" },
            new NewCell { Slot = 60, Id = "belt.lantern", Word = "BeltLantern", English = "Belt lantern", Route = true },
        };

        /// <summary>
        /// Starts true so that IdOf answers null, and no prefix intercepts anything, until Patch
        /// has installed every patch.
        /// </summary>
        private static bool _broken = true;

        internal static string Patch(Harmony harmony)
        {
            // The first cell id the API doesn't know is reported, and nothing is patched.
            foreach (NewCell cell in Cells)
            {
                if (Valheiman.Api.Equipment.Cell(cell.Id) == null)
                {
                    return "PoV cell " + cell.Id;
                }
            }
            // Reflect.Missing is checked once after all eight lookups, so a single failed lookup
            // aborts before any Harmony patch is applied.
            Reflect.Begin();
            var type = typeof(PovGear);
            var readMethod = Reflect.Method(type, "Read", null, true);
            var hasCellMethod = Reflect.Method(type, "HasCell", null, true);
            var isOpenMethod = Reflect.Method(type, "IsOpen", null, true);
            var takeOutMethod = Reflect.Method(type, "TakeOut", null, true);
            var cellMethod = Reflect.Method(type, "Cell", null, true);
            var acceptsMethod = Reflect.Method(type, "Accepts", null, true);
            var assignMethod = Reflect.Method(type, "Assign", null, true);
            var routedMethod = Reflect.Method(type, "Routed", null, true);
            if (Reflect.Missing != null)
            {
                return Reflect.Missing;
            }
            harmony.Patch(readMethod,
                postfix: new HarmonyMethod(typeof(NewCells), nameof(ReadPostfix)));
            harmony.Patch(hasCellMethod, prefix: new HarmonyMethod(typeof(NewCells), nameof(HasCellPrefix)));
            harmony.Patch(isOpenMethod, prefix: new HarmonyMethod(typeof(NewCells), nameof(IsOpenPrefix)));
            harmony.Patch(takeOutMethod, prefix: new HarmonyMethod(typeof(NewCells), nameof(TakeOutPrefix)));
            harmony.Patch(cellMethod, prefix: new HarmonyMethod(typeof(NewCells), nameof(CellPrefix)));
            harmony.Patch(acceptsMethod, prefix: new HarmonyMethod(typeof(NewCells), nameof(AcceptsPrefix)));
            harmony.Patch(assignMethod, prefix: new HarmonyMethod(typeof(NewCells), nameof(AssignPrefix)));
            // Routed reuses HasCellPrefix, so for the routed slot both report true and skip the
            // original.
            harmony.Patch(routedMethod, prefix: new HarmonyMethod(typeof(NewCells), nameof(HasCellPrefix)));
            _broken = false;
            return null;
        }

        /// <summary>
        /// Maps a slot number to a routed cell id: 60 gives "belt.lantern", while 7 gives null
        /// because the quiver has no Route. Null tells each prefix to run the original.
        /// </summary>
        private static string IdOf(int slot)
        {
            if (_broken)
            {
                return null;
            }
            foreach (NewCell cell in Cells)
            {
                if (cell.Route && cell.Slot == slot)
                {
                    return cell.Id;
                }
            }
            return null;
        }

        /// <summary>
        /// Read's result is the number of pool entries already placed into into. The extra cells
        /// take the following pool entries, and the new total is written back.
        /// </summary>
        private static void ReadPostfix(Player player, List<AzuSlot> into,
            List<AzuSlot> pool, ref int __result)
        {
            // count is captured by the delegate, so the increments made inside Guard are visible
            // when __result is set.
            int count = __result;
            if (count == 0 || !player)
            {
                return;
            }
            Plugin.Guard(ref _broken, Part, delegate
            {
                Inventory inv = player.GetInventory();
                foreach (NewCell cell in Cells)
                {
                    // A cell already present in into is skipped, so it is never listed twice.
                    if (into.Find(delegate (AzuSlot slot) { return slot.Pov == cell.Slot; }) != null)
                    {
                        continue;
                    }
                    bool open = Valheiman.Api.Equipment.IsOpen(player, cell.Id);
                    Vector2i grid = Valheiman.Api.Equipment.GridPosition(player, cell.Id);
                    // A negative x means the cell has no grid position. A closed cell is listed
                    // only while an item still sits at its position.
                    if (grid.x < 0 || (!open && inv.GetItemAt(grid.x, grid.y) == null))
                    {
                        continue;
                    }
                    // pool is reused across reads and grows only when no spare entry exists at
                    // index count.
                    if (pool.Count <= count)
                    {
                        pool.Add(new AzuSlot());
                    }
                    AzuSlot slot2 = pool[count++];
                    slot2.Index = cell.Slot;
                    slot2.Name = PovGear.Word(cell.Word);
                    slot2.Original = cell.English;
                    slot2.Quick = false;
                    slot2.Equip = true;
                    slot2.Custom = false;
                    slot2.Grid = grid;
                    // Row-major index: with width 8, grid (3, 2) gives 2 * 8 + 3 = 19.
                    slot2.Linear = grid.y * inv.GetWidth() + grid.x;
                    slot2.Item = inv.GetItemAt(grid.x, grid.y);
                    slot2.Occupied = slot2.Item != null;
                    slot2.Kind = (int)ItemDrop.ItemData.ItemType.None;
                    slot2.Pov = cell.Slot;
                    slot2.KindIndex = (int)ItemDrop.ItemData.ItemType.None;
                    slot2.Our = (int)AzuSlot.Belongs.None;
                    slot2.QuickIndex = -1;
                    slot2.Closed = false;
                    into.Add(slot2);
                }
            });
            __result = count;
        }

        /// <summary>
        /// Returning false skips the original method; returning true lets it run.
        /// </summary>
        private static bool HasCellPrefix(int slot, ref bool __result)
        {
            if (IdOf(slot) == null)
            {
                return true;
            }
            __result = true;
            return false;
        }

        private static bool IsOpenPrefix(Player p, int slot, ref bool __result)
        {
            string id = IdOf(slot);
            if (id == null)
            {
                return true;
            }
            bool open = false;
            Plugin.Guard(ref _broken, Part, delegate { open = p && Valheiman.Api.Equipment.IsOpen(p, id); });
            // If _broken is set after the guarded call, the computed value is discarded and the
            // original runs instead.
            if (_broken)
            {
                return true;
            }
            __result = open;
            return false;
        }

        private static bool TakeOutPrefix(Player p, int slot, ref bool __result)
        {
            string id = IdOf(slot);
            if (id == null)
            {
                return true;
            }
            Plugin.Guard(ref _broken, Part, delegate
            {
                if (p)
                {
                    Valheiman.Api.Equipment.TakeOut(p, id);
                }
            });
            if (_broken)
            {
                return true;
            }
            // Unity's bool conversion makes the result true only when a player was present.
            __result = p;
            return false;
        }

        private static bool CellPrefix(Inventory inv, int slot, ref Vector2i __result)
        {
            string id = IdOf(slot);
            Player p = Player.m_localPlayer;
            // Only the local player's inventory is redirected; any other inventory keeps the
            // original lookup.
            if (id == null || !p || p.GetInventory() != inv)
            {
                return true;
            }
            Vector2i grid = new Vector2i(-1, -1);
            Plugin.Guard(ref _broken, Part, delegate
            {
                grid = Valheiman.Api.Equipment.GridPosition(p, id);
            });
            if (_broken)
            {
                return true;
            }
            __result = grid;
            return false;
        }

        private static bool AcceptsPrefix(Player p, int slot, ItemDrop.ItemData item, ref bool __result)
        {
            string id = IdOf(slot);
            if (id == null)
            {
                return true;
            }
            bool ok = false;
            Plugin.Guard(ref _broken, Part, delegate
            {
                // Accepted only if the cell allows the item and the cell is currently open.
                ok = p && item != null && Valheiman.Api.Equipment.Accepts(id, item)
                    && Valheiman.Api.Equipment.IsOpen(p, id);
            });
            if (_broken)
            {
                return true;
            }
            __result = ok;
            return false;
        }

        private static bool AssignPrefix(Player p, int slot, ItemDrop.ItemData item, ref bool __result)
        {
            string id = IdOf(slot);
            if (id == null)
            {
                return true;
            }
            bool ok = false;
            Plugin.Guard(ref _broken, Part, delegate
            {
                // The result is whatever Put reports, or false for a missing player or item.
                ok = p && item != null && Valheiman.Api.Equipment.Put(p, id, item);
            });
            if (_broken)
            {
                return true;
            }
            __result = ok;
            return false;
        }
    }
}
