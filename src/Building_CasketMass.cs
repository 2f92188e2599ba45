/*
 * A casket that holds many things where the base casket holds one. Accepts refuses only a thing
 * that is already inside; subclasses add their own rules on top.
 */
using RimWorld;
using Verse;

public abstract class Building_CasketMass : Building_Casket
{
    public override bool Accepts(Thing thing)
    {
        return !innerContainer.Contains(thing);
    }
}
