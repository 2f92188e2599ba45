/*
 * Props that make the game create the corpse pit's fire overlay comp.
 */
using RimWorld;

namespace CorpsePit
{
    public class CompProperties_CorpsePitFireOverlay : CompProperties_FireOverlay
    {
        public CompProperties_CorpsePitFireOverlay()
        {
            this.compClass = typeof(CompCorpsePitFireOverlay);
        }
    }
}
