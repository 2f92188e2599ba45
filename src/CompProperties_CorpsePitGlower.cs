/*
 * Props that make the game create CompCorpsePitGlower for this glower.
 */
using RimWorld;

namespace CorpsePit
{
    public class CompProperties_CorpsePitGlower : CompProperties_Glower
    {
        public CompProperties_CorpsePitGlower()
        {
            this.compClass = typeof(CompCorpsePitGlower);
        }
    }
}
