/*
 * Base of the test classes. It holds defs and a player faction shared by all tests, and gives each
 * test object a map of its own. Its helpers build stacks, spawn pawns carrying them, and record
 * loadouts in LoadoutManager.
 */
using System.Collections.Generic;
using CombatExtended;
using Verse;
using Xunit;

// The patches are process-wide, and the tests share the loadout records.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CEFixes.Tests
{
    /// <summary>
    /// Creates the mod once, as HugsLib does, before any test runs; then builds pawns.
    /// </summary>
    public abstract class ModTest
    {
        protected static readonly Faction Player = new Faction { IsPlayer = true };
        protected static readonly AmmoDef AmmoA = new AmmoDef { defName = "AmmoA" };
        protected static readonly AmmoDef AmmoB = new AmmoDef { defName = "AmmoB" };
        protected static readonly ThingDef Rifle = new ThingDef { defName = "Rifle" };
        /// <summary>
        /// xUnit makes a new object for each test, so each test searches only its own map's things.
        /// </summary>
        protected readonly Map map = new Map();

        static ModTest()
        {
            // Creating the mod applies the patches, as DropTests checks. A static constructor runs
            // once, so the patches are applied only once.
            new CEFixes();
        }

        protected static Thing Stack(ThingDef def, int count)
        {
            return new Thing { def = def, stackCount = count };
        }

        protected Pawn MakePawn(Faction faction, int x, params Thing[] carried)
        {
            var inventory = new CompInventory { capacity = 100 };
            inventory.container.AddRange(carried);
            var pawn = new Pawn { Faction = faction };
            pawn.comps.Add(inventory);
            map.Spawn(pawn, new IntVec3(x, 0));
            return pawn;
        }

        protected static void Give(Pawn pawn, List<HoldRecord> records, params LoadoutSlot[] slots)
        {
            LoadoutManager.AssignedLoadouts[pawn] = new Loadout { Slots = new List<LoadoutSlot>(slots) };
            // A null list is stored as given and stands for a pawn without hold records.
            LoadoutManager.HoldRecords[pawn] = records;
        }
    }
}
