// Stand-in of the game's sound (namespace Verse.Sound): nothing is heard; each sound played and
// each sustainer started and ended is written to Log.Lines, and the playing sustainers are listed.
using System.Collections.Generic;

namespace Verse.Sound;

public class SoundInfo
{
    public IntVec3 cell;

    public static SoundInfo InMap(TargetInfo maker) => new SoundInfo { cell = maker.Cell };
    public static implicit operator SoundInfo(Thing thing) => new SoundInfo { cell = thing.Position };
}

public class Sustainer
{
    public static readonly List<Sustainer> Playing = new List<Sustainer>();
    public SoundDef def;
    public int lastMaintainTick;

    public void Maintain() => lastMaintainTick = Find.TickManager.TicksGame;

    public void End()
    {
        Playing.Remove(this);
        Log.Message($"Sound: {def.defName} ended");
    }
}

public static class SoundStarter
{
    public static void PlayOneShot(this SoundDef soundDef, SoundInfo info) => Log.Message($"Sound: {soundDef.defName} played at {info.cell}");

    public static Sustainer TrySpawnSustainer(this SoundDef soundDef, SoundInfo info)
    {
        var sustainer = new Sustainer { def = soundDef };
        sustainer.Maintain();
        Sustainer.Playing.Add(sustainer);
        Log.Message($"Sound: {soundDef.defName} started at {info.cell}");
        return sustainer;
    }
}
