/*
 * Patches Combat Extended's suppression behavior: the run-for-cover job is skipped for some pawns,
 * and hunker-down jobs are blocked when the job is created.
 */
using System;
using Verse;
using HarmonyLib;
using CombatExtended;

namespace CEFixes
{
    public static class DisableSupression
    {
        public static void patch(Harmony harmony)
        {

            var original = typeof(SuppressionUtility).GetMethod("GetRunForCoverJob", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (original == null)
            {
                Log.Error("Null runforcover");
            }
            // MaybeCancel is a prefix, and returning false skips the original GetRunForCoverJob
            // body.
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(DisableSupression).GetMethod("MaybeCancel")));
            // Only the MakeJob overload that takes a JobDef and one LocalTargetInfo is patched.
            original = typeof(JobMaker).GetMethod("MakeJob", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, types: new Type[] { typeof(JobDef), typeof(LocalTargetInfo) }, null);
            harmony.Patch(original, prefix: new HarmonyMethod(typeof(DisableSupression).GetMethod("MaybeCancelMakeJob")));
        }
        public static bool MaybeCancelMakeJob(JobDef def)
        {
            // Creating a HunkerDown job through this overload is skipped no matter which code
            // requests it.
            if (def == CE_JobDefOf.HunkerDown)
            {
                return false;
            }
            return true;
        }
        public static bool MaybeCancel(Pawn pawn)
        {

            // Skipped for drafted pawns, and for pawns that are not free colonists and have no
            // current job.
            if (pawn.Drafted  || (!pawn.IsFreeColonist && pawn.CurJob == null))
            {
                return false;
            }
            return true;
        }
    }
}
