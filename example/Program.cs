// The start. It does the host's part: it loads the mod folders named on its command line, makes a
// map, then reads the player's commands from standard input, one a line, and prints what each
// does, with what the game logged, played, drew or showed meanwhile (lines behind "|").
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CorpsePit;
using RimWorld;
using Verse;
using Verse.Sound;

// Each input line is split into words, the selected pit is looked up again, and Run dispatches on
// the first word; Haul, NewPawn, CorpseOf, Cell and ContentsTab serve Run's cases. The only state
// shared between commands is the game's own. Find.Selected is the pit that pit commands act on,
// and Find.CurrentMap is the map, which a load replaces. Flush runs after loading and after every
// command, so each log line prints under the command that caused it.
LoadedModManager.LoadMods(args);
Find.CurrentMap = new Map(40);
Console.WriteLine($"loaded: {string.Join(", ", LoadedModManager.RunningMods.Select(m => m.Name))}");
Flush();
string line;
while ((line = Console.ReadLine()) != null)
{
    // RemoveEmptyEntries keeps doubled spaces from making empty words, and a blank line gives no
    // words and is skipped.
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    Console.WriteLine("> " + line);
    string rest = string.Join(" ", words.Skip(1));
    // A selected pit that is no longer spawned counts as none, so pit commands are refused instead
    // of running on it.
    var pit = Find.Selected is Building_CorpsePit { Spawned: true } selected ? selected : null;
    try
    {
        // Run dereferences pit for each command in this list, so a new command that uses pit must
        // be added here too.
        if (pit == null && "corpse item allow inspect gizmos click tab remove eject".Split(' ').Contains(words[0]))
            Console.WriteLine("no pit: build one with pit X Z");
        else Run(words[0], words, rest, pit);
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is IOException)
    {
        // Only bad numbers, missing words and file errors are reported before the loop goes on;
        // for example, "tick" with no count reads past words and lands here.
        Console.WriteLine($"cannot {line}: {e.Message}");
    }
    Flush();
}

void Run(string command, string[] words, string rest, Building_CorpsePit pit)
{
    Map map = Find.CurrentMap;
    switch (command)
    {
        case "pit":
            // Cell reads words[1] and words[2], so "pit 5 7" builds at (5, 0, 7); the new pit then
            // becomes the selection.
            Find.Selected = GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("CorpsePit")), Cell(words), map);
            Console.WriteLine($"corpse pit built at {Find.Selected.Position} and selected");
            break;
        case "colonist":
            Pawn colonist = NewPawn(words[1]);
            colonist.Downed = words.Contains("downed");
            if (words.Contains("noarms")) colonist.health.capacities.lost.Add(PawnCapacityDefOf.Manipulation.defName);
            // Skipping the name shifts the words so that Cell reads the two after it: "colonist
            // Ann 3 4 downed" stands Ann at (3, 0, 4).
            GenSpawn.Spawn(colonist, Cell(words.Skip(1).ToArray()), map);
            Console.WriteLine($"{colonist.Label} stands at {colonist.Position}");
            break;
        case "corpse":
            var corpse = (Corpse)ThingMaker.MakeThing(ThingDefOf.Corpse_Human);
            // The whole rest of the line becomes the dead pawn's name, which CorpseOf later
            // matches through the inner pawn's label.
            corpse.InnerPawn = NewPawn(rest);
            Haul(corpse, pit);
            break;
        case "item":
            // Passing false keeps an unknown name out of the game log; the miss is printed here
            // instead.
            ThingDef def = DefDatabase<ThingDef>.GetNamed(rest, false);
            if (def == null) Console.WriteLine($"no thing named {rest}");
            else Haul(ThingMaker.MakeThing(def), pit);
            break;
        case "allow":
            // Only words[2] is read, so the form is "allow corpses on"; any word other than "on"
            // forbids, and only the Corpses category changes.
            pit.GetStoreSettings().filter.SetAllow(ThingCategoryDefOf.Corpses, words[2] == "on");
            Console.WriteLine($"corpses allowed in the pit: {words[2] == "on"}");
            break;
        case "inspect":
            Console.WriteLine(pit.GetInspectString().Trim());
            break;
        case "gizmos":
            foreach (Command_Action gizmo in pit.GetGizmos()) Console.WriteLine($"[{gizmo.defaultLabel}] {gizmo.defaultDesc}");
            break;
        case "click":
            // The label must match exactly, as gizmos prints it between the brackets.
            Command_Action clicked = pit.GetGizmos().OfType<Command_Action>().FirstOrDefault(g => g.defaultLabel == rest);
            if (clicked == null) Console.WriteLine($"no gizmo {rest}");
            else clicked.action();
            break;
        case "tick":
            // The loop counts down from N, so "tick 0" or a negative count runs no tick but still
            // prints the time.
            for (int i = int.Parse(words[1]); i > 0; i--) Find.TickManager.DoSingleTick();
            Console.WriteLine($"tick {Find.TickManager.TicksGame}");
            break;
        case "tab":
            // A new tab is made from the first contents-tab type in the pit's def; it reads its
            // building through Find.Selected, which is this pit.
            ITab_ContentsBase tab = ContentsTab(pit);
            Console.WriteLine($"tab {tab.labelKey.Translate()}, {tab.containedItemsKey.Translate()}:");
            foreach (Thing thing in tab.container) Console.WriteLine("  " + thing.Label);
            break;
        case "remove":
            ITab_ContentsBase contents = ContentsTab(pit);
            if (!(CorpseOf(rest, contents.container) is Corpse removed)) Console.WriteLine($"no corpse of {rest} in the tab");
            else
            {
                // OnDropThing drops only when the tab allows removing; otherwise the corpse stays
                // in the pit, yet this line still prints.
                contents.OnDropThing(removed);
                Console.WriteLine($"{removed.Label} removed to {removed.Position}");
            }
            break;
        case "eject":
            if (rest == "all") pit.EjectContents();
            else if (CorpseOf(rest, pit.GetDirectlyHeldThings()) is Corpse ejected) pit.EjectCorpse(ejected);
            else Console.WriteLine($"no corpse of {rest} in the pit");
            Console.WriteLine($"the pit holds {pit.GetCorpseCount()} corpses");
            break;
        case "draw":
            // A copy is walked, so things spawned or removed while drawing do not change the list
            // the loop runs over.
            foreach (Thing thing in map.things.ToList()) thing.DynamicDrawPhaseAt(DrawPhase.Draw, thing.DrawPos);
            break;
        case "save":
            GameDataSaveLoader.SaveGame(rest);
            Console.WriteLine($"saved to {rest}");
            break;
        case "load":
            GameDataSaveLoader.LoadGame(rest);
            // Loading builds a new map, so the old selection is gone; the first pit on the loaded
            // map becomes the selection, or null if there is none.
            Find.Selected = Find.CurrentMap.things.OfType<Building_CorpsePit>().FirstOrDefault();
            Console.WriteLine($"loaded {rest} at tick {Find.TickManager.TicksGame}");
            break;
        case "dev":
            Prefs.DevMode = words[1] == "on";
            Console.WriteLine($"dev mode {(Prefs.DevMode ? "on" : "off")}");
            break;
        case "map":
            Console.WriteLine($"tick {Find.TickManager.TicksGame}, heat mod compatible: {ModCompatibilityDebugger.IsProxyHeatCompatible()}");
            foreach (Thing thing in map.things)
                Console.WriteLine($"  {thing.Label} at {thing.Position}" + (thing is Pawn p ? $", job {p.jobs.curJob?.def.defName ?? "none"}"
                    : thing is Building_CorpsePit b ? $", glow {(b.GetComp<CompGlower>().Glows ? "on" : "off")}, heat mod working on it: {ModCompatibilityDebugger.IsProxyHeatWorkingOn(b)}"
                        + string.Concat(b.AllComps.Select(c => c.CompInspectStringExtra()).Where(s => s != null).Select(s => ", " + s)) : ""));
            foreach (Sustainer sustainer in Sustainer.Playing) Console.WriteLine($"  sound {sustainer.def.defName} playing, maintained at tick {sustainer.lastMaintainTick}");
            break;
        default:
            Console.WriteLine($"unknown command {command}");
            break;
    }
}

// As the game's hauling does: the thing lies beside the pit, then is carried in if the pit takes it.
void Haul(Thing thing, Building_CorpsePit pit)
{
    // The thing is placed first, so a refused thing stays on the map near the interaction cell;
    // the checks run in order, and TryAcceptThing runs only when all of the earlier ones pass.
    GenPlace.TryPlaceThing(thing, pit.InteractionCell, Find.CurrentMap, ThingPlaceMode.Near);
    bool stored = pit.HaulDestinationEnabled && pit.SpaceRemainingFor(thing.def) > 0 && pit.Accepts(thing) && pit.TryAcceptThing(thing);
    Console.WriteLine(stored ? $"{thing.Label} stored in the pit" : $"{thing.Label} refused; it lies at {thing.Position}");
}

Pawn NewPawn(string name)
{
    var pawn = (Pawn)ThingMaker.MakeThing(ThingDefOf.Human);
    pawn.Name = name;
    return pawn;
}

// Returns the first corpse whose inner pawn's label equals the name, or null.
Corpse CorpseOf(string name, IEnumerable<Thing> things) => things.OfType<Corpse>().FirstOrDefault(c => c.InnerPawn.Label == name);

IntVec3 Cell(string[] words) => new IntVec3(int.Parse(words[1]), 0, int.Parse(words[2]));

ITab_ContentsBase ContentsTab(Building_CorpsePit pit) =>
    (ITab_ContentsBase)Activator.CreateInstance(pit.def.inspectorTabs.First(t => t.IsSubclassOf(typeof(ITab_ContentsBase))));

void Flush()
{
    Log.Lines.ForEach(l => Console.WriteLine("  | " + l));
    Log.Lines.Clear();
}
