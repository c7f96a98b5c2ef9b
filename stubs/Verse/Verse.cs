// Stand-in for the game RimWorld (namespace Verse), a host program that is not rebuilt: only
// the members that the mod and the Combat Extended stand-in call, holding plain data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Verse
{
    public static class Log
    {
        public static void Error(string text)
        {
            Console.Error.WriteLine(text);
        }
    }

    public class Def
    {
        public string defName;

        public override string ToString()
        {
            return defName;
        }
    }

    public class ThingDef : Def
    {
    }

    public class JobDef : Def
    {
    }

    public struct IntVec3
    {
        public int x;
        public int z;

        public IntVec3(int x, int z)
        {
            this.x = x;
            this.z = z;
        }

        public float DistanceTo(IntVec3 other)
        {
            return (float)Math.Sqrt((x - other.x) * (x - other.x) + (z - other.z) * (z - other.z));
        }
    }

    public class ThingComp
    {
    }

    public class Thing
    {
        public ThingDef def;
        public int stackCount = 1;
        public IntVec3 Position;
        public Map Map;
        public List<ThingComp> comps = new List<ThingComp>();

        public override string ToString()
        {
            return stackCount + " " + def;
        }
    }

    public static class ThingCompUtility
    {
        public static T TryGetComp<T>(this Thing thing) where T : ThingComp
        {
            return thing.comps.OfType<T>().FirstOrDefault();
        }
    }

    public class Faction
    {
        public bool IsPlayer;
    }

    public class Pawn_EquipmentTracker
    {
        public Thing Primary;
    }

    public class Pawn : Thing
    {
        public Faction Faction;
        public Pawn_EquipmentTracker equipment = new Pawn_EquipmentTracker();
        public bool Drafted;
        public Job CurJob;

        /// <summary>
        /// Only the faction is checked here. RimWorld's IsFreeColonist also requires a humanlike
        /// race and no host faction.
        /// </summary>
        public bool IsFreeColonist { get { return Faction != null && Faction.IsPlayer; } }
    }

    // A map holds the things spawned on it, pawns among them.
    public class Map
    {
        public List<Thing> things = new List<Thing>();

        public void Spawn(Thing thing, IntVec3 cell)
        {
            thing.Position = cell;
            thing.Map = this;
            things.Add(thing);
        }
    }

    public struct LocalTargetInfo
    {
        public IntVec3 Cell;

        public static implicit operator LocalTargetInfo(IntVec3 cell)
        {
            return new LocalTargetInfo { Cell = cell };
        }
    }

    public class Job
    {
        public JobDef def;
        public LocalTargetInfo targetA;
    }

    public static class JobMaker
    {
        // Not inlined, so that callers always reach the patched method.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Job MakeJob(JobDef def, LocalTargetInfo targetA)
        {
            // A new Job is made on each call, unlike RimWorld's JobMaker, which takes jobs from a
            // pool and gives each one a load ID.
            return new Job { def = def, targetA = targetA };
        }
    }

    public static class GenCollection
    {
        public static bool NullOrEmpty<T>(this IEnumerable<T> list)
        {
            return list == null || !list.Any();
        }
    }
}
