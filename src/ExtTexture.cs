/*
 * Textures the mod's gizmos show, loaded once at startup. FillInPit is the icon of the "Fill in
 * Pit" command.
 */
using UnityEngine;
using Verse;

namespace CorpsePit
{
    [StaticConstructorOnStartup]
    public static class ExtTexture
    {
        public static readonly Texture2D FillInPit = ContentFinder<Texture2D>.Get("UI/Designators/FillInPit");
    }
}
