/*
 * Props for CompCorpsePit. maxCorpses defaults to 20 when the def does not set it.
 */
using Verse;

namespace CorpsePit
{
    public class CompProperties_CorpsePit : CompProperties
    {
        public int maxCorpses = 20;

        public CompProperties_CorpsePit()
        {
            compClass = typeof(CompCorpsePit);
        }
    }
}
