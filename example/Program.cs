// Does HugsLib's part, creating each ModBase subclass in the mod's assembly (which applies the
// patches), then the game's part: calls the patched methods for a few pawns.
using System;
using System.Collections.Generic;
using System.Linq;
using CombatExtended;
using HugsLib;
using Verse;

// Every type in the mod's assembly that derives from ModBase, at any depth, is created with its
// parameterless constructor before anything below runs. This way every later call reaches the
// patched methods.
foreach (Type type in typeof(CEFixes.CEFixes).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ModBase))))
{
    Console.WriteLine("Loaded " + ((ModBase)Activator.CreateInstance(type)).ModIdentifier);
}

var map = new Map();
var ammo = new AmmoDef { defName = "Ammo_556x45mm" };
var rifle = new Thing { def = new ThingDef { defName = "Gun_AssaultRifle" } };
var colonist = new Pawn { Faction = new Faction { IsPlayer = true } };
var inventory = new CompInventory { capacity = 200 };
inventory.container.Add(new Thing { def = ammo, stackCount = 100 });
colonist.comps.Add(inventory);
colonist.equipment.Primary = rifle;
map.Spawn(colonist, new IntVec3(0, 0));
// With 100 rounds carried, DropTests expect the larger of slot 50 and hold record 80 to be kept,
// so 20 drop.
LoadoutManager.AssignedLoadouts[colonist] = new Loadout { Slots = { new LoadoutSlot(ammo, 50) } };
LoadoutManager.HoldRecords[colonist] = new List<HoldRecord> { new HoldRecord(ammo, 80) };
var raider = new Pawn { Faction = new Faction() };
map.Spawn(raider, new IntVec3(20, 0));

// A null job prints as "no job", since the patched methods can return null.
string Describe(Job job) => job == null ? "no job" : job.def + " at " + job.targetA.Cell.x + "," + job.targetA.Cell.z;

colonist.GetExcessThing(out Thing dropThing, out int dropCount);
Console.WriteLine($"Colonist carrying {inventory.container[0]}, slot 50, hold record 80: drops {dropCount} from its stack of {dropThing}");
// The loadout names only ammo, yet the rifle is expected to stay.
Console.WriteLine("Colonist drops its rifle: " + colonist.GetExcessEquipment(out Thing _));
Console.WriteLine("Colonist under fire: " + Describe(SuppressionUtility.GetRunForCoverJob(colonist)));
// Set between the two calls so that the same colonist shows both the undrafted and the drafted
// case.
colonist.Drafted = true;
Console.WriteLine("Drafted colonist under fire: " + Describe(SuppressionUtility.GetRunForCoverJob(colonist)));
// The raider has no CurJob, so it counts as idle.
Console.WriteLine("Idle raider under fire: " + Describe(SuppressionUtility.GetRunForCoverJob(raider)));
Console.WriteLine("Hunker down: " + Describe(JobMaker.MakeJob(CE_JobDefOf.HunkerDown, raider.Position)));

var gunner = new Pawn { Faction = colonist.Faction };
var gun = new Thing { def = rifle.def };
gun.comps.Add(new CompAmmoUser { Props = new CompProperties_AmmoUser { magazineSize = 30, ammoSet = new AmmoSetDef { ammoTypes = { new AmmoLink { ammo = ammo } } } } });
gunner.equipment.Primary = gun;
// AmmoTests expect a slot of three magazines, which is 90 rounds here. The 30 held leave 60 to
// fetch, well within the 170 free items, and the nearest stack is in the colonist's inventory two
// cells away.
gunner.comps.Add(new CompInventory { capacity = 200, container = { new Thing { def = ammo, stackCount = 30 } } });
map.Spawn(gunner, new IntVec3(2, 0));
LoadoutSlot slot = new JobGiver_UpdateLoadout().GetPrioritySlot(gunner, out var priority, out Thing closest, out int count, out Pawn carrier);
Console.WriteLine($"Gunner carrying 30 rounds: slot of {slot.count} {slot.thingDef}, picks up {count} from the stack of {closest} ({priority}), carried by the colonist: {carrier == colonist}");
