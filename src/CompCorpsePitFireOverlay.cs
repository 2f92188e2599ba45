/*
 * Draws the vanilla fire graphic over a corpse pit only while the pit reports its custom fire
 * burning. CompTick keeps startedGrowingAtTick in step with the pit, and PostDraw draws only when
 * the pit is burning and that tick is set.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace CorpsePit
{
    /// <summary>
    /// Custom fire overlay comp : on hérite de CompFireOverlayBase
    /// et on réutilise FireGraphic (statique de CompFireOverlay)
    /// tant que le feu de la fosse brûle.
    /// </summary>
    public class CompCorpsePitFireOverlay : CompFireOverlayBase
    {
        private Building_CorpsePit ParentPit => parent as Building_CorpsePit;

        public CompProperties_FireOverlay ResolvedProps => (CompProperties_FireOverlay)props;

        public override void PostDraw()
        {
            base.PostDraw();
            if (ParentPit != null && ParentPit.IsCustomFireCurrentlyBurning)
            {
                if (startedGrowingAtTick >= 0)
                {
                    Vector3 drawPos = parent.DrawPos + ResolvedProps.offset;
                    drawPos.y += 0.03846154f;
                    CompFireOverlay.FireGraphic.Draw(drawPos, parent.Rotation, parent, startedGrowingAtTick);
                }
            }
        }

        public override void CompTick()
        {
            if (ParentPit != null && ParentPit.IsCustomFireCurrentlyBurning)
            {
                if (startedGrowingAtTick < 0)
                {
                    // Set only on the first burning tick, so the flame animation keeps one start
                    // tick for the whole burn; going out resets it to -1 for the next ignition.
                    startedGrowingAtTick = GenTicks.TicksAbs;
                }
            }
            else
            {
                if (startedGrowingAtTick >= 0)
                {
                    startedGrowingAtTick = -1;
                }
            }
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
        }
    }
}
