/*
 * Job that sends a pawn to light a corpse pit. The pawn touches the pit, works WorkTimeTicks
 * facing it with a progress bar, an ignition sound and sparks, and then an instant toil calls
 * StartBurningJob. The reservation and fail conditions match the fill job, so a pit already on
 * fire as an ordinary fire cancels the job.
 */
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace CorpsePit
{
    public class JobDriver_StartCorpsePitFire : JobDriver
    {
        private const TargetIndex CorpsePitIndex = TargetIndex.A;
        /// <summary>
        /// Half the fill job's 600 ticks.
        /// </summary>
        private const int WorkTimeTicks = 300;

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return pawn.Reserve(job.GetTarget(CorpsePitIndex), job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            this.FailOnDespawnedOrNull(CorpsePitIndex);
            this.FailOnBurningImmobile(CorpsePitIndex);
            yield return Toils_Goto.GotoThing(CorpsePitIndex, PathEndMode.Touch);

            Toil startFire = new Toil
            {
                initAction = delegate
                {
                    pawn.rotationTracker.FaceTarget(job.GetTarget(CorpsePitIndex));
                },
                tickAction = delegate
                {
                    pawn.rotationTracker.FaceTarget(job.GetTarget(CorpsePitIndex));
                    // With a 300-tick countdown, the effect fires whenever the remaining count is
                    // a multiple of 100, roughly three times per lighting.
                    if (ticksLeftThisToil % 100 == 0)
                    {
                        EffecterDefOf.ConstructMetal.Spawn(
                            job.GetTarget(CorpsePitIndex).Thing.Position,
                            pawn.Map,
                            1f
                        );
                    }
                },
                defaultCompleteMode = ToilCompleteMode.Delay,
                defaultDuration = WorkTimeTicks
            };

            startFire.WithProgressBarToilDelay(CorpsePitIndex);
            startFire.PlaySustainerOrSound(SoundDefOf.Interact_Ignite);

            yield return startFire;

            yield return new Toil
            {
                initAction = delegate
                {
                    Building_CorpsePit corpsePit = job.GetTarget(CorpsePitIndex).Thing as Building_CorpsePit;

                    // Only a Building_CorpsePit target is lit; any other thing in slot A is
                    // ignored.
                    if (corpsePit != null)
                    {
                        corpsePit.StartBurningJob();
                    }
                },
                defaultCompleteMode = ToilCompleteMode.Instant
            };
        }
    }
}
