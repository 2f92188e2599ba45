/*
 * Mod entry class; its constructor only hands the content pack to Mod.
 */
using Verse;

namespace CorpsePit
{
    public class CorpsePitMod : Mod
    {
        public CorpsePitMod(ModContentPack content) : base(content)
        {
        }
    }
}
