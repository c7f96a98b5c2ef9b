/*
 * Adjusts how Combat Extended manages pawn inventory by applying Harmony patches when the mod
 * object is constructed. CEFixesPatcher looks up Combat Extended's internal types and methods by
 * reflection and stores them in static fields, then applies three patches. GetExcessThing replaces
 * the excess-item drop logic, excess-equipment dropping is skipped entirely, and a postfix on the
 * loadout job giver's slot choice looks for spare ammo for the pawn's weapon. That postfix uses
 * the job giver's private FindPickup and the hold tracker's storage listing through reflective
 * wrappers. The constructor fills the static fields, so it must run before patch or any patched
 * method.
 */
using HugsLib;
using Verse;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using CombatExtended;
using System.Linq;

namespace CEFixes
{
    public class CEFixes : HugsLib.ModBase
    {
        /// <summary>
        /// Identifier. Should be unique. For example: 'YourName.FrameworkExampleMod'
        /// </summary>
        public override string ModIdentifier { get { return "CEFixes.CEFixes"; } }
             
        /// <summary>
        /// Patching runs inside the mod constructor, so every patch is applied when this mod object
        /// is constructed.
        /// </summary>
        public CEFixes()
        {


             

            new CEFixesPatcher().patch();


        }

}
    public class CEFixesPatcher
    {
        /// <summary>
        /// One Harmony instance, also passed to DisableSupression.patch, so all patches are
        /// registered under the same id.
        /// </summary>
        public  static Harmony harmony;
        private Type utility_holdtracker;
        /// <summary>
        /// Cached reflective handles are static because the static patch methods read them through
        /// the wrappers below.
        /// </summary>
        private static MethodInfo getstoragebythingdef;
        private Type jobgiver_updateloadout;
        private Type itempriority;
        /// <summary>
        /// Boxed ItemPriority value whose underlying number is 0, used as the lowest priority and
        /// as the starting value for comparisons.
        /// </summary>
        private static object none;
        private static MethodInfo findpickup;
        public CEFixesPatcher()
        {
            harmony = new Harmony("com.example.rimworld.cefixes");
            utility_holdtracker = Type.GetType("CombatExtended.Utility_HoldTracker, CombatExtended");
            getstoragebythingdef = utility_holdtracker.GetMethod("GetStorageByThingDef");
           
            jobgiver_updateloadout = typeof(JobGiver_UpdateLoadout);
            findpickup = jobgiver_updateloadout.GetMethod("FindPickup", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            itempriority = jobgiver_updateloadout.GetNestedType("ItemPriority", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            // Enum.ToObject yields a boxed value of ItemPriority's own type, so it can be passed
            // where FindPickup expects that enum.
            none = Enum.ToObject(itempriority, 0);
        }
        public void patch()
        {
            

            // The replacement prefix returns false on every path, so Combat Extended's own
            // GetExcessThing body never runs and its result comes only from the prefix.
            var original = utility_holdtracker.GetMethod("GetExcessThing");
            if (original == null)
            {
                Log.Error("Null GetExcessThing");
            }
            var patchMethod = typeof(CEFixesPatcher).GetMethod("GetExcessThing");
            harmony.Patch(original, prefix: new HarmonyMethod(patchMethod));
            // The postfix runs after the original slot search and only fills in a slot when the
            // original found none.
            original = jobgiver_updateloadout.GetMethod("GetPrioritySlot", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
           
            patchMethod = typeof(CEFixesPatcher).GetMethod("GetPrioritySlot");
            harmony.Patch(original, postfix: new HarmonyMethod(patchMethod));
            original = utility_holdtracker.GetMethod("GetExcessEquipment");

            // cancel out excess equipment dropping
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(CEFixesPatcher).GetMethod("cancel")));
            if (original == null)
            {
                Log.Error("Null GetExcessEquipment");
            }
            DisableSupression.patch(harmony);
        }
        
        // hate this, using reflection to get private stuff
        public static Dictionary<ThingDef, Integer> GetStorageByThingDef(Pawn pawn)
        {
          // Invoked as static (null target); the returned object is cast directly, so a different
          // return type would throw InvalidCastException here.
          return (Dictionary <ThingDef, Integer>)getstoragebythingdef.Invoke(null, new object[] { pawn });
        }
        /// <summary>
        /// Calls the private instance FindPickup. Under reflection, out parameters are written back
        /// into the arguments array, so the results are read from indices 3 to 5 after the call;
        /// index 3 starts as none.
        /// </summary>
        public static void FindPickup(JobGiver_UpdateLoadout jobgiver, Pawn pawn, LoadoutSlot curSlot, int findCount, out object curPriority, out Thing curThing, out Pawn curCarrier)
        {
            
            object[] arguments = {pawn, curSlot, findCount, none, null, null };
            findpickup.Invoke(jobgiver, arguments);
            curPriority = arguments[3];
            curThing = (Thing) arguments[4];
            curCarrier = (Pawn) arguments[5];

         
        }
        // Copied from original code and modified
        private static void TryGetForSlot(JobGiver_UpdateLoadout jobgiver,CompInventory inventory, Dictionary<ThingDef, Integer> listing, LoadoutSlot curSlot, Pawn pawn, out object priority, out Thing closestThing, out int count, out Pawn carriedBy, out LoadoutSlot slot)
        {
            // Works out how much of one slot still needs picking up. It first takes matching
            // counts from listing, using the exact thingDef and then any defs the genericDef
            // predicate accepts; it changes and prunes the shared dictionary, so later calls see
            // only what is left. Anything still missing is searched for with FindPickup. slot
            // comes back non-null only when the final priority is at least 2; the other out values
            // may still be set when it is null.
            Thing failThing = null;
            var failPriority = none;
            Pawn failCarrier = null;

            int curSlotCount = curSlot.count;

            // Reserve our thing contributions
            priority = none;
            closestThing = null;
            count = 0;
            carriedBy = null;
           
            if (curSlot.thingDef != null && listing.ContainsKey(curSlot.thingDef))
            {
                // Takes the smaller of stored and wanted. Example: slot count 30 and 12 stored, so
                // 12 is allotted, the entry drops to 0 and is removed, and 18 remain to find.
                int allotted = (listing[curSlot.thingDef].value < curSlotCount ? listing[curSlot.thingDef].value : curSlotCount);
                listing[curSlot.thingDef].value -= allotted;
                curSlotCount -= allotted;
                if (listing[curSlot.thingDef].value <= 0)
                {
                    listing.Remove(curSlot.thingDef);
                }
            }
            if (curSlot.genericDef != null)
            {
                // Keys are collected and removed after the loop, because removing from the
                // dictionary while enumerating its keys would throw.
                var removeList = new List<ThingDef>();
                foreach (ThingDef td in listing.Keys.Where(td => curSlot.genericDef.lambda(td)))
                {
                    int allotted = (listing[td].value < curSlotCount ? listing[td].value : curSlotCount);
                    listing[td].value -= allotted;
                    curSlotCount -= allotted;
                    if (listing[td].value <= 0)
                    {
                        removeList.Add(td);
                    }
                    if (curSlotCount <= 0)
                    {
                        break;
                    }
                }
                foreach (ThingDef td in removeList)
                {
                    listing.Remove(td);
                }
            }
           
            if (curSlotCount > 0)
            {
                FindPickup(jobgiver, pawn, curSlot, curSlotCount, out failPriority, out failThing, out failCarrier);
                // Priorities are compared as bytes. A candidate counts only if it beats the
                // current priority and CanFitInInventory reports room, which also writes the count
                // that fits.
                if ((byte)failPriority > (byte)priority && failThing != null && inventory.CanFitInInventory(failThing, out count))
                {
                   
                    priority = failPriority;
                    slot = curSlot;
                    // Clamps to what is still missing: with 18 missing and room for 25, count
                    // becomes 18.
                    count = (count < curSlotCount ? count : curSlotCount);
                    closestThing = failThing;
                    if (failCarrier != null)
                    {
                        carriedBy = failCarrier;
                    }
                }
                // Below 2 the candidate is not returned as a slot and control falls through to
                // slot = null.
                if ((byte)priority >= 2)
                {
                    slot = curSlot;
                    return;
                }
            }
            
            slot = null;
            return;
        }
        // priority is taken as its underlying byte: Harmony hands a by-ref enum to a ref byte as it
        // is, but writes a ref object copy back to the wrong argument.
        public static void GetPrioritySlot(ref LoadoutSlot __result, JobGiver_UpdateLoadout __instance, ref Pawn pawn, ref byte priority, ref Thing closestThing, ref int count, ref Pawn carriedBy)
        {
            // Keeps the original's choice when it found a slot.
            if (__result != null)
            {
                return;
            }

            Loadout loadout = pawn.GetLoadout();
            bool usingLoadout = loadout != null && !loadout.Slots.NullOrEmpty();
            CompInventory compInventory = pawn.TryGetComp<CompInventory>();
            
            // One listing is shared across all ammo types in the loop below, so each TryGetForSlot
            // call sees what earlier calls already used up.
            var listing = GetStorageByThingDef(pawn);
            bool usesWeapons = pawn.equipment != null && pawn.equipment.Primary != null;
            CompAmmoUser compAmmo = (!usesWeapons ? null : pawn.equipment.Primary.TryGetComp<CompAmmoUser>());
          
            // Only player-faction pawns whose primary weapon uses ammo are handled; for any other
            // pawn the null result stands.
            if ((pawn.Faction.IsPlayer) && compAmmo != null && compAmmo.UseAmmo) 
            {
                if (usingLoadout)
                {
                    // If the loadout already has a slot for any of the weapon's ammo types, the
                    // postfix leaves the result null and adds nothing.
                    foreach (AmmoLink ammoType in compAmmo.Props.ammoSet.ammoTypes)
                    {
                        // The virtual slot asks for three magazines' worth of that ammo.
                        LoadoutSlot virtualSlot = new LoadoutSlot(ammoType.ammo, compAmmo.Props.magazineSize * 3);
                        if (loadout.Slots.Where(s => s.isSameDef(virtualSlot)).Any())
                        {
                            return;
                        }
                    }
                }
                // Try to get the ammo we need
                foreach (AmmoLink ammoType in compAmmo.Props.ammoSet.ammoTypes)
                {
                    LoadoutSlot virtualSlot = new LoadoutSlot(ammoType.ammo, compAmmo.Props.magazineSize * 3);
                    TryGetForSlot(__instance, compInventory, listing,  virtualSlot, pawn, out object slotPriority, out closestThing, out count, out carriedBy, out LoadoutSlot slot);
                    // priority is overwritten on each pass, so after an unsuccessful search it
                    // holds the last ammo type's priority.
                    priority = (byte)slotPriority;
                    if (slot != null)
                    {
                        // The first ammo type in ammoSet order that yields a slot wins.
                        __result = slot;
                        return;
                    }
                }
            }
            
        }
        // Always cancel (for equipment dropping)
        public static bool cancel()
        {
            // Returning false from a Harmony prefix skips the original GetExcessEquipment body.
            return false;
        }
        public static bool GetExcessThing(out bool __result, Pawn pawn, out Thing dropThing, out int dropCount)
        {
            
     
            // __result tells the caller whether something should be dropped.
            __result = false;
            CompInventory inv = pawn.TryGetComp<CompInventory>();
            Loadout loadout = pawn.GetLoadout();
            List <HoldRecord> records = LoadoutManager.GetHoldRecords(pawn);
            dropThing = null;
            dropCount = 0;
            // Without hold records, an inventory, a container or loadout slots, nothing is
            // dropped.
            if (records == null || inv == null || inv.container == null || loadout == null || loadout.Slots.NullOrEmpty())
            {
                return false;
            }
            // Take care of what's in inventory
            Dictionary<ThingDef, Integer> listing = GetStorageByThingDef(pawn);
          
            foreach (LoadoutSlot slot in loadout.Slots)
            {
                
                if(slot.thingDef != null && listing.ContainsKey(slot.thingDef) && listing[slot.thingDef].value > slot.count)
                {
                   
                    // The amount kept is the larger of the slot count and the hold record count
                    // for the same def.
                    int n = slot.count;
                    HoldRecord record = records.FirstOrDefault((HoldRecord r) => (r.thingDef == slot.thingDef));
                    if (record != null && record.count > n)
                    {
                        n = record.count;
                    }
                    // Example: slot count 10, hold record 15 and 20 stored give n = 15 and a drop
                    // of 5. With 12 stored the outer check passes, but nothing is dropped.
                    if (listing[slot.thingDef].value > n)
                    {
                        
                        // Get a thing to drop
                        dropCount = listing[slot.thingDef].value - n;
                        // The first matching thing in the container is chosen. If none is found,
                        // the scan moves on to the next slot and dropCount keeps its value.
                        dropThing = inv.container.FirstOrDefault((Thing t) => (t.def == slot.thingDef));
                        
                        if(dropThing != null)
                        {
                            __result = true;
                            return false;
                        }
                        
                    }
                }
            }
            return false;
        }
    }
  



}
