/*
 * Corpse pit def that adds a burn length in ticks, 60 by default, and the strings for its two
 * command icons.
 */
using RimWorld;
using Verse;

namespace CorpsePit
{
    public class ThingDef_CorpsePit : ThingDef
    {
        public int burnDurationTicks = 60;
        public CommandIcons commandIcons;

        public class CommandIcons
        {
            public string startBurning;
            public string fillIn;
        }
    }
}
