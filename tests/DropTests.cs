/*
 * Checks that creating the mod registers Harmony patches under its ID on both drop methods, the
 * cover method and MakeJob, then checks the drop rules. GetExcessThing is expected to drop only
 * the part of a stack beyond what the pawn should keep. It drops nothing when the stack is unnamed
 * or matched by a generic slot, or when the pawn lacks hold records, an inventory or a loadout.
 * GetExcessEquipment is expected never to drop anything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CombatExtended;
using HarmonyLib;
using Verse;
using Xunit;

namespace CEFixes.Tests
{
    public class DropTests : ModTest
    {
        [Fact]
        public void CreatingTheModPatchesTheDropAndCoverMethods()
        {
            MethodBase[] patched =
            {
                typeof(Utility_HoldTracker).GetMethod("GetExcessThing"),
                typeof(Utility_HoldTracker).GetMethod("GetExcessEquipment"),
                typeof(SuppressionUtility).GetMethod("GetRunForCoverJob"),
                typeof(JobMaker).GetMethod("MakeJob", new[] { typeof(JobDef), typeof(LocalTargetInfo) })
            };
            // Owners lists the Harmony IDs of every patch on the method. These patches exist only
            // because the static constructor of ModTest created the mod.
            Assert.All(patched, m => Assert.Contains("com.example.rimworld.cefixes", Harmony.GetPatchInfo(m).Owners));
        }

        [Fact]
        public void DropsWhatIsCarriedBeyondTheLargerOfSlotAndHoldRecord()
        {
            Thing ammo = Stack(AmmoA, 100);
            Pawn pawn = MakePawn(Player, 0, ammo);
            // 100 are carried, the slot says 50 and the hold record says 80. The larger, 80, is
            // kept, so 20 are dropped from the same stack object.
            Give(pawn, new List<HoldRecord> { new HoldRecord(AmmoA, 80) }, new LoadoutSlot(AmmoA, 50));

            Assert.True(pawn.GetExcessThing(out Thing dropThing, out int dropCount));
            Assert.Same(ammo, dropThing);
            Assert.Equal(20, dropCount);
        }

        [Fact]
        public void DropsNothingThatNoSlotNamesOrWithoutRecordsInventoryOrLoadout()
        {
            // A generic slot that matches any AmmoDef. AmmoA fits it, yet nothing is expected to
            // drop.
            var anyAmmo = new LoadoutGenericDef { lambda = def => def is AmmoDef };
            var records = new List<HoldRecord>();
            Pawn unnamed = MakePawn(Player, 0, Stack(AmmoA, 100));
            Give(unnamed, records, new LoadoutSlot(AmmoB, 10));
            Pawn generic = MakePawn(Player, 0, Stack(AmmoA, 100));
            Give(generic, records, new LoadoutSlot(anyAmmo, 10));
            Pawn noRecords = MakePawn(Player, 0, Stack(AmmoA, 100));
            Give(noRecords, null, new LoadoutSlot(AmmoA, 10));
            // Built without MakePawn, so this pawn has no CompInventory and is not on the map.
            Pawn noInventory = new Pawn { Faction = Player };
            Give(noInventory, records, new LoadoutSlot(AmmoA, 10));
            Pawn noLoadout = MakePawn(Player, 0, Stack(AmmoA, 100));
            LoadoutManager.HoldRecords[noLoadout] = records;

            foreach (Pawn pawn in new[] { unnamed, generic, noRecords, noInventory, noLoadout })
            {
                Assert.False(pawn.GetExcessThing(out Thing dropThing, out int dropCount));
                Assert.Null(dropThing);
                Assert.Equal(0, dropCount);
            }
        }

        [Fact]
        public void ASlotWhoseStackIsNotInTheContainerGivesWayToTheNextSlot()
        {
            Pawn pawn = MakePawn(Player, 0, Stack(AmmoA, 60));
            pawn.equipment.Primary = new Thing { def = Rifle };
            // The rifle slot's thing is equipment, not in the container, so the AmmoA slot is
            // checked next: 60 carried minus 50 leaves 10 to drop.
            Give(pawn, new List<HoldRecord>(), new LoadoutSlot(Rifle, 0), new LoadoutSlot(AmmoA, 50));

            Assert.True(pawn.GetExcessThing(out Thing dropThing, out int dropCount));
            Assert.Equal(AmmoA, dropThing.def);
            Assert.Equal(10, dropCount);
        }

        [Fact]
        public void EquipmentIsNeverDropped()
        {
            Pawn pawn = MakePawn(Player, 0);
            pawn.equipment.Primary = new Thing { def = Rifle };
            // No slot names the rifle, yet it is expected to stay.
            Give(pawn, new List<HoldRecord>(), new LoadoutSlot(AmmoA, 10));

            Assert.False(pawn.GetExcessEquipment(out Thing dropEquipment));
            Assert.Null(dropEquipment);
        }
    }
}
