/*
 * Job that sends a pawn to a corpse pit, works beside it for a fixed time and then fills the pit
 * in. The pawn walks until it touches the pit. It then spends WorkTimeTicks facing the pit with a
 * progress bar, a digging sound and dirt effects, and a final instant toil calls FillInJob. The
 * job fails if the pit is despawned, null or burning as an ordinary fire.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace CorpsePit
{
    public class JobDriver_FillCorpsePit : JobDriver
    {
        private const TargetIndex CorpsePitIndex = TargetIndex.A;
        private const int WorkTimeTicks = 600;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // One claimant on the pit, so two pawns cannot fill the same pit at once. A failed
            // reservation returns false and the job does not start.
            return pawn.Reserve(job.GetTarget(CorpsePitIndex), job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDespawnedOrNull(CorpsePitIndex);
            this.FailOnBurningImmobile(CorpsePitIndex);

            yield return Toils_Goto.GotoThing(CorpsePitIndex, PathEndMode.Touch);

            Toil fillPit = new Toil
            {
                initAction = delegate
                {
                    pawn.rotationTracker.FaceTarget(job.GetTarget(CorpsePitIndex));
                },
                tickAction = delegate
                {
                    pawn.rotationTracker.FaceTarget(job.GetTarget(CorpsePitIndex));
                    // The Delay toil counts ticksLeftThisToil down from 600, so the dirt effect
                    // appears whenever the count is a multiple of 100, about once per 100 ticks.
                    if (ticksLeftThisToil % 100 == 0)
                    {
                        EffecterDefOf.ConstructDirt.Spawn(
                            job.GetTarget(CorpsePitIndex).Thing.Position,
                            pawn.Map,
                            1f
                        );
                    }
                },
                defaultCompleteMode = ToilCompleteMode.Delay,
                defaultDuration = WorkTimeTicks
            };

            fillPit.WithProgressBarToilDelay(CorpsePitIndex);
            fillPit.PlaySustainerOrSound(SoundDefOf.Interact_ConstructDirt);

            yield return fillPit;

            yield return new Toil
            {
                initAction = delegate
                {
                    Building_CorpsePit corpsePit = job.GetTarget(CorpsePitIndex).Thing as Building_CorpsePit;

                    // The pit can be destroyed during the work, so FillInJob runs only on a pit
                    // that still exists.
                    if (corpsePit != null && !corpsePit.Destroyed)
                    {
                        corpsePit.FillInJob();
                    }
                },
                defaultCompleteMode = ToilCompleteMode.Instant
            };
        }
    }
}
