/*
 * Checks GetRunForCoverJob and JobMaker.MakeJob once the mod is created. An undrafted colonist
 * gets a RunForCover job at its own cell. Drafted pawns and non-player pawns with no current job
 * get null. HunkerDown jobs come back null, while other defs still get jobs.
 */
using CombatExtended;
using Verse;
using Xunit;

namespace CEFixes.Tests
{
    public class CoverTests : ModTest
    {
        [Fact]
        public void AnUndraftedColonistRunsForCover()
        {
            Pawn colonist = MakePawn(Player, 3);

            Job job = SuppressionUtility.GetRunForCoverJob(colonist);

            Assert.Equal(CE_JobDefOf.RunForCover, job.def);
            Assert.Equal(colonist.Position, job.targetA.Cell);
        }

        [Fact]
        public void DraftedPawnsAndIdleNonColonistsDoNotRunForCover()
        {
            Pawn drafted = MakePawn(Player, 0);
            drafted.Drafted = true;
            Pawn idleRaider = MakePawn(new Faction(), 0);
            Pawn busyRaider = MakePawn(new Faction(), 0);
            // Any CurJob that is set counts as busy, and that is what keeps this raider's job.
            busyRaider.CurJob = new Job();

            Assert.Null(SuppressionUtility.GetRunForCoverJob(drafted));
            Assert.Null(SuppressionUtility.GetRunForCoverJob(idleRaider));
            Assert.NotNull(SuppressionUtility.GetRunForCoverJob(busyRaider));
        }

        [Fact]
        public void HunkerDownJobsAreNotMade()
        {
            var cell = new IntVec3(1, 2);

            Assert.Null(JobMaker.MakeJob(CE_JobDefOf.HunkerDown, cell));
            Assert.Equal(CE_JobDefOf.RunForCover, JobMaker.MakeJob(CE_JobDefOf.RunForCover, cell).def);
        }
    }
}
