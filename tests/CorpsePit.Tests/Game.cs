// Starts the game as the start does, with the repository root loaded as a mod, and plays the
// player's and the hauling's part. The game's state is static, so the tests run one at a time.
using CorpsePit;
using RimWorld;
using Verse;
using Verse.Sound;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Game
{
    /// <summary>
    /// Five levels up from a build output folder such as
    /// tests/CorpsePit.Tests/bin/Debug/&lt;framework&gt;/ is the repository root.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

    /// <summary>
    /// Start clears the static state the tests read: the log, the playing sustainers and DevMode.
    /// The new TickManager restarts TicksGame at 0, which the tests' tick counts rely on, and the
    /// map is 40 by 40 cells.
    /// </summary>
    public static void Start(bool heatMod = false)
    {
        Log.Lines.Clear();
        Sustainer.Playing.Clear();
        Prefs.DevMode = false;
        LoadedModManager.LoadMods(heatMod ? new[] { Root, Path.Combine(Root, "stubs", "HeatMod") } : new[] { Root });
        Find.TickManager = new TickManager();
        Find.CurrentMap = new Map(40);
    }

    public static Building_CorpsePit Pit(int corpses = 0)
    {
        // The pit is spawned at (20, 0, 20), so its interaction cell and the placement ring around
        // it fit well inside the map. Each haul is asserted to succeed.
        var pit = (Building_CorpsePit)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("CorpsePit")), new IntVec3(20, 0, 20), Find.CurrentMap);
        for (int i = 0; i < corpses; i++) Assert.True(Haul(pit, Corpse("C" + i)));
        return pit;
    }

    public static Corpse Corpse(string name)
    {
        var corpse = (Corpse)ThingMaker.MakeThing(ThingDefOf.Corpse_Human);
        corpse.InnerPawn = (Pawn)ThingMaker.MakeThing(ThingDefOf.Human);
        corpse.InnerPawn.Name = name;
        return corpse;
    }

    public static Pawn Colonist(string name)
    {
        var pawn = (Pawn)ThingMaker.MakeThing(ThingDefOf.Human);
        pawn.Name = name;
        return (Pawn)GenSpawn.Spawn(pawn, new IntVec3(5, 0, 5), Find.CurrentMap);
    }

    public static bool Haul(Building_CorpsePit pit, Thing thing)
    {
        // The thing is put down by the pit first, then the pit's checks run in order. If any check
        // is false, the thing stays spawned on the map and TryAcceptThing is never called.
        GenPlace.TryPlaceThing(thing, pit.InteractionCell, Find.CurrentMap, ThingPlaceMode.Near);
        return pit.HaulDestinationEnabled && pit.SpaceRemainingFor(thing.def) > 0 && pit.Accepts(thing) && pit.TryAcceptThing(thing);
    }

    public static List<string> Gizmos(Building_CorpsePit pit) => pit.GetGizmos().Cast<Command_Action>().Select(g => g.defaultLabel).ToList();

    /// <summary>
    /// Single throws unless exactly one gizmo has the label, so clicking a gizmo that is not
    /// offered fails the test.
    /// </summary>
    public static void Click(Building_CorpsePit pit, string label) => pit.GetGizmos().Cast<Command_Action>().Single(g => g.defaultLabel == label).action();

    public static void Tick(int ticks)
    {
        for (int i = 0; i < ticks; i++) Find.TickManager.DoSingleTick();
    }

    public static List<string> Lines(string start) => Log.Lines.Where(l => l.StartsWith(start)).ToList();

    public static List<string> Draw(Thing thing)
    {
        // Draw clears the log first, so the result holds only this draw's lines, and every earlier
        // line is lost.
        Log.Lines.Clear();
        thing.DynamicDrawPhaseAt(DrawPhase.Draw, thing.DrawPos);
        return Log.Lines.ToList();
    }

    public static Building_CorpsePit SaveAndLoadInANewGame()
    {
        string file = Path.GetTempFileName();
        GameDataSaveLoader.SaveGame(file);
        // Start wipes the static state and loads the mods without the heat mod before the file is
        // read back.
        Start();
        GameDataSaveLoader.LoadGame(file);
        File.Delete(file);
        return Find.CurrentMap.things.OfType<Building_CorpsePit>().Single();
    }
}
