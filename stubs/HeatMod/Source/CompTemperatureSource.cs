// Stand-in of the optional heat mod's heat source: a comp that, while active and not disabled,
// works out the cells within its radius that it heats. The corpse pit reaches it by reflection.
using System.Collections.Generic;
using System.Linq;
using Verse;

namespace ProxyHeat;

public class CompProperties_TemperatureSource : CompProperties
{
    public float radius, tempOutcome, maxTemperature, smeltSnowRadius;
    public bool disabled;

    public CompProperties_TemperatureSource() { compClass = typeof(CompTemperatureSource); }
}

public class CompTemperatureSource : ThingComp
{
    private bool active;
    public List<IntVec3> affectedCells = new List<IntVec3>();

    public CompProperties_TemperatureSource Props => (CompProperties_TemperatureSource)props;

    private void SetActive(bool value) => active = value;

    public void RecalculateAffectedCells()
    {
        affectedCells.Clear();
        if (!active || Props.disabled) return;
        affectedCells.AddRange(GenRadial.RadialPattern.TakeWhile(o => o.x * o.x + o.z * o.z <= Props.radius * Props.radius)
            .Select(o => parent.Position + o).Where(c => c.InBounds(parent.Map)));
    }

    public override string CompInspectStringExtra() =>
        active && !Props.disabled && affectedCells.Count > 0 ? $"heat on: {Props.tempOutcome} degrees over {affectedCells.Count} cells" : "heat off";
}
