/*
 * Checks which ammo pickup GetPrioritySlot chooses once the mod is created, reading its out values
 * through the fields that PrioritySlot fills. Each test builds a gunner whose rifle takes
 * ten-round magazines, then lays ammo loose on the map or puts it in another pawn's inventory. The
 * tests expect a slot of three magazines when the gunner has no loadout entry. They expect no slot
 * for non-player pawns, guns without an ammo set, loadouts that already name the ammo, full
 * magazines, or stacks beyond ProximityRadius.
 */
using System.Collections.Generic;
using CombatExtended;
using Verse;
using Xunit;
using ItemPriority = CombatExtended.JobGiver_UpdateLoadout.ItemPriority;

namespace CEFixes.Tests
{
    public class AmmoTests : ModTest
    {
        private static readonly ThingDef Medicine = new ThingDef { defName = "Medicine" };
        /// <summary>
        /// Each PrioritySlot call writes these fields. xUnit makes a new test object for every
        /// test, so no value carries over from one test to another.
        /// </summary>
        private ItemPriority priority;
        private Thing closest;
        private int count;
        private Pawn carrier;

        // A rifle of ten-round magazines, firing AmmoA or AmmoB when useAmmo is set.
        private Pawn Gunner(Faction faction, bool useAmmo, params Thing[] carried)
        {
            Pawn pawn = MakePawn(faction, 0, carried);
            var ammoSet = new AmmoSetDef { ammoTypes = { new AmmoLink { ammo = AmmoA }, new AmmoLink { ammo = AmmoB } } };
            pawn.equipment.Primary = new Thing { def = Rifle };
            pawn.equipment.Primary.comps.Add(new CompAmmoUser { Props = new CompProperties_AmmoUser { magazineSize = 10, ammoSet = useAmmo ? ammoSet : null } });
            return pawn;
        }

        private LoadoutSlot PrioritySlot(Pawn pawn)
        {
            return new JobGiver_UpdateLoadout().GetPrioritySlot(pawn, out priority, out closest, out count, out carrier);
        }

        [Fact]
        public void APlayerGunnerGetsThreeMagazinesOfAmmoCarriedNearby()
        {
            // No loadout is given, yet a 30-round slot is expected. The gunner holds 5, which
            // leaves 25 to take from the porter's inventory two cells away, within
            // ProximityRadius.
            Pawn gunner = Gunner(Player, true, Stack(AmmoA, 5));
            Thing stack = Stack(AmmoA, 50);
            Pawn porter = MakePawn(Player, 2, stack);

            LoadoutSlot slot = PrioritySlot(gunner);

            Assert.Equal(AmmoA, slot.thingDef);
            Assert.Equal(30, slot.count);
            Assert.Equal(ItemPriority.Proximity, priority);
            Assert.Same(stack, closest);
            Assert.Same(porter, carrier);
            Assert.Equal(25, count);
        }

        [Fact]
        public void ASlotAlreadyChosenStays()
        {
            Pawn gunner = Gunner(Player, true);
            // This loadout slot is still short of its count (0 of 2), so it is returned ahead of
            // an ammo slot, even though both stacks lie one cell away.
            Give(gunner, null, new LoadoutSlot(Medicine, 2));
            map.Spawn(Stack(Medicine, 5), new IntVec3(1, 0));
            map.Spawn(Stack(AmmoA, 50), new IntVec3(1, 0));

            Assert.Equal(Medicine, PrioritySlot(gunner).thingDef);
        }

        [Fact]
        public void NoSlotForOtherFactionsAmmolessWeaponsNamedAmmoOrFullMagazines()
        {
            map.Spawn(Stack(AmmoA, 50), new IntVec3(1, 0));
            Pawn raider = Gunner(new Faction(), true);
            Pawn ammoless = Gunner(Player, false);
            Pawn named = Gunner(Player, true, Stack(AmmoA, 5));
            // The loadout already names AmmoA, and the 5 held meet its slot, so nothing is short.
            Give(named, null, new LoadoutSlot(AmmoA, 5));
            // 30 rounds fill three ten-round magazines.
            Pawn full = Gunner(Player, true, Stack(AmmoA, 30));

            Assert.All(new[] { raider, ammoless, named, full }, pawn => Assert.Null(PrioritySlot(pawn)));
        }

        [Fact]
        public void AStackBeyondProximityGivesNoSlot()
        {
            // Twenty cells is beyond ProximityRadius, so this stack is not fetched at all.
            map.Spawn(Stack(AmmoA, 50), new IntVec3(20, 0));

            Assert.Null(PrioritySlot(Gunner(Player, true)));
        }

        [Fact]
        public void AnAmmoTypeNotFoundGivesWayToTheNextCappedByWhatFits()
        {
            Thing stack = Stack(AmmoB, 50);
            map.Spawn(stack, new IntVec3(1, 0));

            // No AmmoA lies anywhere, so the AmmoB slot is chosen. Medicine takes 90 of the 100
            // inventory items, so the 30 rounds wanted are capped at the 10 that fit, as
            // CanFitInInventory counts them.
            Assert.Equal(AmmoB, PrioritySlot(Gunner(Player, true, Stack(Medicine, 90))).thingDef);
            Assert.Same(stack, closest);
            Assert.Null(carrier);
            Assert.Equal(10, count);
        }
    }
}
