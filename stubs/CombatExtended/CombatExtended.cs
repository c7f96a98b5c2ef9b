// Stand-in for the Combat Extended mod (assembly CombatExtended): only the members that the mod
// calls or patches, each with a plain rule of its own. Patched methods are not inlined, so that
// callers always reach the patch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Verse;

namespace CombatExtended
{
    public class Integer
    {
        public int value;
    }

    public class HoldRecord
    {
        public ThingDef thingDef;
        public int count;

        public HoldRecord(ThingDef thingDef, int count)
        {
            this.thingDef = thingDef;
            this.count = count;
        }
    }

    public class LoadoutGenericDef : Def
    {
        public Func<ThingDef, bool> lambda;
    }

    public class LoadoutSlot
    {
        public ThingDef thingDef;
        public LoadoutGenericDef genericDef;
        public int count;

        public LoadoutSlot(ThingDef def, int count)
        {
            thingDef = def;
            this.count = count;
        }

        public LoadoutSlot(LoadoutGenericDef def, int count)
        {
            genericDef = def;
            this.count = count;
        }

        public bool isSameDef(LoadoutSlot other)
        {
            return thingDef == other.thingDef && genericDef == other.genericDef;
        }

        internal bool Fits(ThingDef def)
        {
            return def == thingDef || (genericDef != null && genericDef.lambda(def));
        }
    }

    public class Loadout
    {
        public List<LoadoutSlot> Slots = new List<LoadoutSlot>();
    }

    // A pawn is given a loadout and hold records by adding them here.
    public static class LoadoutManager
    {
        public static Dictionary<Pawn, Loadout> AssignedLoadouts = new Dictionary<Pawn, Loadout>();
        public static Dictionary<Pawn, List<HoldRecord>> HoldRecords = new Dictionary<Pawn, List<HoldRecord>>();

        public static List<HoldRecord> GetHoldRecords(Pawn pawn)
        {
            HoldRecords.TryGetValue(pawn, out List<HoldRecord> records);
            return records;
        }
    }

    public static class Utility_Loadouts
    {
        public static Loadout GetLoadout(this Pawn pawn)
        {
            LoadoutManager.AssignedLoadouts.TryGetValue(pawn, out Loadout loadout);
            return loadout;
        }
    }

    // The inventory's capacity is counted in items.
    public class CompInventory : ThingComp
    {
        public List<Thing> container = new List<Thing>();
        public int capacity;

        public bool CanFitInInventory(Thing thing, out int count)
        {
            count = Math.Max(0, Math.Min(thing.stackCount, capacity - container.Sum(t => t.stackCount)));
            return count > 0;
        }
    }

    public class AmmoDef : ThingDef
    {
    }

    public class AmmoLink
    {
        public AmmoDef ammo;
    }

    public class AmmoSetDef : Def
    {
        public List<AmmoLink> ammoTypes = new List<AmmoLink>();
    }

    public class CompProperties_AmmoUser
    {
        public int magazineSize;
        public AmmoSetDef ammoSet;
    }

    public class CompAmmoUser : ThingComp
    {
        public CompProperties_AmmoUser Props;

        public bool UseAmmo { get { return Props.ammoSet != null; } }
    }

    public static class Utility_HoldTracker
    {
        // What the pawn holds, counted by def: its inventory and its primary weapon.
        public static Dictionary<ThingDef, Integer> GetStorageByThingDef(Pawn pawn)
        {
            var storage = new Dictionary<ThingDef, Integer>();
            var held = new List<Thing>(pawn.TryGetComp<CompInventory>()?.container ?? new List<Thing>());
            if (pawn.equipment.Primary != null)
            {
                held.Add(pawn.equipment.Primary);
            }
            foreach (Thing thing in held)
            {
                if (!storage.TryGetValue(thing.def, out Integer count))
                {
                    storage[thing.def] = count = new Integer();
                }
                count.value += thing.stackCount;
            }
            return storage;
        }

        // A stack that no loadout slot names is dropped whole.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetExcessThing(this Pawn pawn, out Thing dropThing, out int dropCount)
        {
            dropThing = pawn.TryGetComp<CompInventory>()?.container.FirstOrDefault(t => Unnamed(pawn, t));
            dropCount = dropThing == null ? 0 : dropThing.stackCount;
            return dropThing != null;
        }

        // A primary weapon that no loadout slot names is dropped.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetExcessEquipment(this Pawn pawn, out Thing dropEquipment)
        {
            dropEquipment = Unnamed(pawn, pawn.equipment.Primary) ? pawn.equipment.Primary : null;
            return dropEquipment != null;
        }

        private static bool Unnamed(Pawn pawn, Thing thing)
        {
            Loadout loadout = pawn.GetLoadout();
            return loadout != null && thing != null && !loadout.Slots.Any(s => s.Fits(thing.def));
        }
    }

    public class JobGiver_UpdateLoadout
    {
        public enum ItemPriority : byte
        {
            None,
            Low,
            Proximity
        }

        // Stacks this many cells away or nearer are rated proximity.
        public const float ProximityRadius = 5f;

        // The nearest stack on the pawn's map that fits the slot, lying loose or carried by
        // another pawn.
        public void FindPickup(Pawn pawn, LoadoutSlot curSlot, int findCount, out ItemPriority curPriority, out Thing curThing, out Pawn curCarrier)
        {
            curThing = null;
            curCarrier = null;
            float nearest = float.MaxValue;
            foreach (Thing thing in pawn.Map.things)
            {
                Pawn carrier = thing as Pawn;
                IEnumerable<Thing> stacks = carrier == null ? new[] { thing } : carrier == pawn ? new Thing[0] : carrier.TryGetComp<CompInventory>()?.container ?? new List<Thing>();
                float distance = thing.Position.DistanceTo(pawn.Position);
                Thing stack = stacks.FirstOrDefault(t => curSlot.Fits(t.def));
                if (stack != null && distance < nearest)
                {
                    nearest = distance;
                    curThing = stack;
                    curCarrier = carrier;
                }
            }
            curPriority = curThing == null ? ItemPriority.None : nearest <= ProximityRadius ? ItemPriority.Proximity : ItemPriority.Low;
        }

        // The first loadout slot that the pawn holds too few of and that a stack can be found for.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public LoadoutSlot GetPrioritySlot(Pawn pawn, out ItemPriority priority, out Thing closestThing, out int count, out Pawn carriedBy)
        {
            Dictionary<ThingDef, Integer> storage = Utility_HoldTracker.GetStorageByThingDef(pawn);
            foreach (LoadoutSlot slot in pawn.GetLoadout()?.Slots ?? new List<LoadoutSlot>())
            {
                count = slot.count - storage.Where(p => slot.Fits(p.Key)).Sum(p => p.Value.value);
                if (count > 0)
                {
                    FindPickup(pawn, slot, count, out priority, out closestThing, out carriedBy);
                    if (priority != ItemPriority.None)
                    {
                        return slot;
                    }
                }
            }
            priority = ItemPriority.None;
            closestThing = null;
            count = 0;
            carriedBy = null;
            return null;
        }
    }

    public static class CE_JobDefOf
    {
        public static JobDef HunkerDown = new JobDef { defName = "HunkerDown" };
        public static JobDef RunForCover = new JobDef { defName = "RunForCover" };
    }

    public static class SuppressionUtility
    {
        // The search for cover is not rebuilt: the job targets the pawn's own cell.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Job GetRunForCoverJob(Pawn pawn)
        {
            return JobMaker.MakeJob(CE_JobDefOf.RunForCover, pawn.Position);
        }
    }
}
