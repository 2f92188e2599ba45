// Stand-in of the game's Verse namespace: defs, things made from them, maps, containers, ticks,
// pawns and what the player sees. Nothing is drawn, heard or shown: each drawing, effect and message
// is written to Log.Lines, where the start prints it and a test reads it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse.AI;

namespace Verse;

public enum ThingCategory { None, Pawn, Item, Building, Filth }
public enum TickerType { Never, Normal }
public enum DestroyMode { Vanish }
public enum ThingPlaceMode { Near }
public enum DrawPhase { Draw }

public struct IntVec3
{
    public int x, y, z;

    public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

    public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);

    public override string ToString() => $"({x}, {y}, {z})";
}

public struct IntVec2
{
    public int x, z;

    public IntVec2(int x, int z) { this.x = x; this.z = z; }
}

public struct Rot4
{
    public int asInt;
}

public struct LocalTargetInfo
{
    public Thing Thing;

    public static implicit operator LocalTargetInfo(Thing thing) => new LocalTargetInfo { Thing = thing };
}

public struct TargetInfo
{
    public IntVec3 Cell;

    /// <summary>
    /// The map and allowNullMap arguments are dropped here and only the cell is kept, while the
    /// game's TargetInfo also holds the map.
    /// </summary>
    public TargetInfo(IntVec3 cell, Map map, bool allowNullMap = false) { Cell = cell; }
}

public class Def
{
    public string defName, label, description;
}

public class ThingDef : Def
{
    public Type thingClass = typeof(Thing);
    public ThingCategory category;
    public TickerType tickerType;
    public IntVec2 size = new IntVec2(1, 1);
    public string designationCategory;
    public GraphicData graphicData;
    public RimWorld.BuildingProperties building;
    public List<CompProperties> comps = new List<CompProperties>();
    public List<Type> inspectorTabs = new List<Type>();
    public List<string> thingCategories = new List<string>();
    public bool destroyable = true;

    public bool IsCorpse => typeof(Corpse).IsAssignableFrom(thingClass);
}

public class JobDef : Def
{
    public Type driverClass;
}

public class ThingCategoryDef : Def { }
public class PawnCapacityDef : Def { }
public class MessageTypeDef : Def { }
public class SoundDef : Def { }

public class EffecterDef : Def
{
    /// <summary>
    /// This ignores map and scale and only logs the def's name and cell, unlike the game, which
    /// starts a visible effect.
    /// </summary>
    public Effecter Spawn(IntVec3 target, Map map, float scale = 1f)
    {
        Log.Message($"Effect: {defName} at {target}");
        return new Effecter();
    }
}

/// <summary>A running effect; the stand-in shows none, so there is nothing to clean up.</summary>
public class Effecter
{
    public void Cleanup() { }
}

public class GraphicData
{
    public string texPath;
    public Type graphicClass;
}

public class Graphic
{
    public string path;

    public void Draw(Vector3 loc, Rot4 rot, Thing thing, float extraRotation = 0f) => Log.Message($"Draw: {path} at {loc}");
}

public class Graphic_Single : Graphic { }

public class CompProperties
{
    public Type compClass = typeof(ThingComp);
}

public class ThingComp
{
    public ThingWithComps parent;
    public CompProperties props;

    public virtual void PostSpawnSetup(bool respawningAfterLoad) { }
    public virtual void PostExposeData() { }
    public virtual void CompTick() { }
    public virtual void PostDraw() { }
    public virtual void ReceiveCompSignal(string signal) { }
    public virtual string CompInspectStringExtra() => null;
}

public class Thing : IExposable, ILoadReferenceable
{
    /// <summary>Lets Destroy remove things whose def is not destroyable while it is set.</summary>
    public static bool allowDestroyNonDestroyable;
    public ThingDef def;
    public int thingIDNumber;
    public IntVec3 Position;
    public Rot4 Rotation;
    public ThingOwner holdingOwner;
    public bool Destroyed;
    private Map map;

    public Map Map => map;
    public bool Spawned => map != null;
    public virtual string Label => def.label ?? def.defName;
    public Vector3 DrawPos => new Vector3(Position.x + 0.5f, 0f, Position.z + 0.5f);
    /// <summary>The cell just below the thing's footprint, where a pawn stands to touch it.</summary>
    public IntVec3 InteractionCell => new IntVec3(Position.x, 0, Position.z - (def.size.z + 1) / 2);

    public bool Occupies(IntVec3 c) => Math.Abs(c.x - Position.x) <= (def.size.x - 1) / 2 && Math.Abs(c.z - Position.z) <= (def.size.z - 1) / 2;
    public bool IsBurning() => Spawned && map.things.Any(t => t.def.defName == "Fire" && Occupies(t.Position));
    public string GetUniqueLoadID() => "Thing_" + def.defName + thingIDNumber;

    public virtual void PostMake() { }

    public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
    {
        this.map = map;
        map.things.Add(this);
    }

    public virtual void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
    {
        map.things.Remove(this);
        map = null;
    }

    public virtual void Destroy(DestroyMode mode = DestroyMode.Vanish)
    {
        if (Destroyed) return;
        if (!def.destroyable && !allowDestroyNonDestroyable) { Log.Error($"Tried to destroy non-destroyable {Label}"); return; }
        if (Spawned) DeSpawn(mode);
        holdingOwner?.Remove(this);
        Destroyed = true;
    }

    public void DoTick() => Tick();
    protected virtual void Tick() { }
    public virtual void DynamicDrawPhaseAt(DrawPhase phase, Vector3 drawLoc, bool flip = false) => DrawAt(drawLoc, flip);
    protected virtual void DrawAt(Vector3 drawLoc, bool flip = false) => Log.Message($"Draw: {Label} at {drawLoc}");
    public virtual string GetInspectString() => "";
    public virtual IEnumerable<Gizmo> GetGizmos() { yield break; }

    public virtual void ExposeData()
    {
        string defName = def?.defName;
        Scribe_Values.Look(ref defName, "def");
        if (Scribe.mode == LoadSaveMode.LoadingVars) def = DefDatabase<ThingDef>.GetNamed(defName);
        Scribe_Values.Look(ref thingIDNumber, "id");
        Scribe_Values.Look(ref Position, "pos");
        // Things made after a load get IDs past the loaded ones.
        ThingMaker.nextID = Math.Max(ThingMaker.nextID, thingIDNumber);
    }
}

public class ThingWithComps : Thing
{
    private List<ThingComp> comps = new List<ThingComp>();

    public List<ThingComp> AllComps => comps;

    public T GetComp<T>() where T : ThingComp => comps.OfType<T>().FirstOrDefault();

    public void InitializeComps() => comps = def.comps.Select(p =>
    {
        var comp = (ThingComp)Activator.CreateInstance(p.compClass);
        comp.parent = this;
        comp.props = p;
        return comp;
    }).ToList();

    public void BroadcastCompSignal(string signal) => comps.ForEach(c => c.ReceiveCompSignal(signal));

    public override void PostMake()
    {
        base.PostMake();
        InitializeComps();
    }

    public override void SpawnSetup(Map map, bool respawningAfterLoad)
    {
        base.SpawnSetup(map, respawningAfterLoad);
        comps.ForEach(c => c.PostSpawnSetup(respawningAfterLoad));
    }

    protected override void Tick() => comps.ForEach(c => c.CompTick());

    protected override void DrawAt(Vector3 drawLoc, bool flip = false)
    {
        base.DrawAt(drawLoc, flip);
        comps.ForEach(c => c.PostDraw());
    }

    public override string GetInspectString() => string.Join("\n", comps.Select(c => c.CompInspectStringExtra()).Where(s => s != null));

    public override void ExposeData()
    {
        base.ExposeData();
        if (Scribe.mode == LoadSaveMode.LoadingVars) InitializeComps();
        comps.ForEach(c => c.PostExposeData());
    }
}

public class Building : ThingWithComps { }

public class Pawn : ThingWithComps
{
    public string Name;
    public bool Downed;
    public Pawn_HealthTracker health = new Pawn_HealthTracker();
    public Pawn_DrawTracker Drawer = new Pawn_DrawTracker();
    public Pawn_RotationTracker rotationTracker;
    public Pawn_JobTracker jobs;

    public Pawn()
    {
        rotationTracker = new Pawn_RotationTracker(this);
        jobs = new Pawn_JobTracker(this);
    }

    public override string Label => Name;

    protected override void Tick()
    {
        base.Tick();
        jobs.JobTrackerTick();
    }

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_Values.Look(ref Name, "name");
        Scribe_Values.Look(ref Downed, "downed");
        Scribe_Collections.Look(ref health.capacities.lost, "lostCapacities", LookMode.Value);
    }
}

public class Pawn_HealthTracker
{
    public PawnCapacitiesHandler capacities = new PawnCapacitiesHandler();
}

public class PawnCapacitiesHandler
{
    /// <summary>defNames of the capacities this pawn has lost.</summary>
    public List<string> lost = new List<string>();

    public bool CapableOf(PawnCapacityDef capacity) => !lost.Contains(capacity.defName);
}

public class Pawn_DrawTracker
{
    public PawnRenderer renderer = new PawnRenderer();
}

public class PawnRenderer
{
    public PawnDownedWiggler wiggler = new PawnDownedWiggler();
}

public class PawnDownedWiggler
{
    public float downedAngle;

    public void SetToCustomRotation(float rot) => downedAngle = rot;
}

public class Pawn_RotationTracker
{
    private readonly Pawn pawn;

    public Pawn_RotationTracker(Pawn pawn) { this.pawn = pawn; }

    public void FaceTarget(LocalTargetInfo target)
    {
        int dx = target.Thing.Position.x - pawn.Position.x, dz = target.Thing.Position.z - pawn.Position.z;
        pawn.Rotation = new Rot4 { asInt = Math.Abs(dx) > Math.Abs(dz) ? (dx > 0 ? 1 : 3) : (dz > 0 ? 0 : 2) };
    }
}

public class Corpse : ThingWithComps
{
    public Pawn InnerPawn;

    public override string Label => "corpse of " + InnerPawn?.Label;

    protected override void DrawAt(Vector3 drawLoc, bool flip = false) =>
        Log.Message(FormattableString.Invariant($"Draw: {Label} at {drawLoc}, tilt {InnerPawn.Drawer.renderer.wiggler.downedAngle}"));

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_Deep.Look(ref InnerPawn, "innerPawn");
    }
}

/// <summary>Holds things off the map for their owner, and drops them back onto it.</summary>
public class ThingOwner : IEnumerable<Thing>, IExposable
{
    private readonly Thing owner;
    private List<Thing> innerList = new List<Thing>();

    public ThingOwner(Thing owner) { this.owner = owner; }

    public int Count => innerList.Count;
    public Thing this[int index] => innerList[index];
    public bool Contains(Thing thing) => innerList.Contains(thing);

    /// <summary>
    /// This always returns true here, after despawning the thing and taking it out of any other
    /// owner; the game's ThingOwner can refuse an item and return false.
    /// </summary>
    public bool TryAdd(Thing thing)
    {
        if (thing.Spawned) thing.DeSpawn();
        thing.holdingOwner?.Remove(thing);
        thing.holdingOwner = this;
        innerList.Add(thing);
        return true;
    }

    public void Remove(Thing thing)
    {
        if (innerList.Remove(thing)) thing.holdingOwner = null;
    }

    public bool TryDrop(Thing thing, ThingPlaceMode mode, out Thing lastResultingThing)
    {
        lastResultingThing = thing;
        return Drop(thing, owner.Position, owner.Map, mode);
    }

    public bool TryDropAll(IntVec3 dropLoc, Map map, ThingPlaceMode mode) => innerList.ToList().All(t => Drop(t, dropLoc, map, mode));

    private bool Drop(Thing thing, IntVec3 cell, Map map, ThingPlaceMode mode)
    {
        Remove(thing);
        return GenPlace.TryPlaceThing(thing, cell, map, mode);
    }

    public IEnumerator<Thing> GetEnumerator() => innerList.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void ExposeData()
    {
        Scribe_Collections.Look(ref innerList, "innerList", LookMode.Deep);
        innerList.ForEach(t => t.holdingOwner = this);
    }
}

public static class ThingMaker
{
    public static int nextID;

    public static Thing MakeThing(ThingDef def)
    {
        var thing = (Thing)Activator.CreateInstance(def.thingClass);
        thing.def = def;
        thing.thingIDNumber = ++nextID;
        thing.PostMake();
        return thing;
    }
}

public static class GenSpawn
{
    public static Thing Spawn(Thing newThing, IntVec3 loc, Map map, bool respawningAfterLoad = false)
    {
        newThing.Position = loc;
        newThing.SpawnSetup(map, respawningAfterLoad);
        return newThing;
    }
}

public static class GenPlace
{
    /// <summary>Spawns the thing on the nearest cell that no building or item takes up.</summary>
    public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
    {
        foreach (IntVec3 offset in GenRadial.RadialPattern)
        {
            IntVec3 c = center + offset;
            if (c.InBounds(map) && !map.things.Any(t => !(t is Pawn) && t.def.category != ThingCategory.Filth && t.Occupies(c)))
            {
                GenSpawn.Spawn(thing, c, map);
                return true;
            }
        }
        return false;
    }
}

public static class GenRadial
{
    /// <summary>Offsets ordered by distance: the cell itself, then the four beside it, then the four corners, and on.</summary>
    public static readonly IntVec3[] RadialPattern =
        (from x in Enumerable.Range(-15, 31) from z in Enumerable.Range(-15, 31) orderby x * x + z * z select new IntVec3(x, 0, z)).ToArray();
}

public static class GenGrid
{
    public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;
}

public class Map
{
    public readonly IntVec3 Size;
    public readonly List<Thing> things = new List<Thing>();
    /// <summary>Each reserved thing and the one pawn that holds it.</summary>
    public readonly Dictionary<Thing, Pawn> reservations = new Dictionary<Thing, Pawn>();
    public readonly MapPawns mapPawns;
    public readonly MapDrawer mapDrawer = new MapDrawer();

    public Map(int size)
    {
        Size = new IntVec3(size, 1, size);
        mapPawns = new MapPawns(this);
    }
}

public class MapPawns
{
    private readonly Map map;

    public MapPawns(Map map) { this.map = map; }

    /// <summary>
    /// This yields every pawn in map.things, of any faction or kind, while the game's list holds
    /// only the player's free colonists.
    /// </summary>
    public IEnumerable<Pawn> FreeColonistsSpawned => map.things.OfType<Pawn>();
}

/// <summary>The map's renderer: there is no mesh here to rebuild.</summary>
public class MapDrawer
{
    public void MapMeshDirty(IntVec3 loc, ulong dirtyFlags) { }
}

public static class MapMeshFlagDefOf
{
    public const ulong Things = 1, Buildings = 2;
}

public class TickManager
{
    public int TicksGame;

    /// <summary>
    /// Each call ticks only the things on Find.CurrentMap whose tickerType is Normal, while the
    /// game ticks every map and also runs rare and long tickers on their own intervals. The list is
    /// copied so that a thing can spawn or despawn others while the loop runs. The Spawned check
    /// skips things removed earlier in the same tick.
    /// </summary>
    public void DoSingleTick()
    {
        TicksGame++;
        foreach (Thing thing in Find.CurrentMap.things.ToList())
            if (thing.Spawned && thing.def.tickerType == TickerType.Normal) thing.DoTick();
    }
}

public static class GenTicks
{
    public static int TicksAbs => Find.TickManager.TicksGame;
}

public static class Find
{
    public static TickManager TickManager = new TickManager();
    public static Map CurrentMap;
    /// <summary>The thing the player has selected; its inspect tabs show it.</summary>
    public static Thing Selected;
}

public static class Rand
{
    /// <summary>
    /// This is an unseeded System.Random, so results differ between runs and cannot be replayed;
    /// the game's Rand is seeded, and its state can be pushed and popped.
    /// </summary>
    private static readonly Random random = new Random();

    public static float Range(float min, float max) => min + (float)random.NextDouble() * (max - min);
    public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);
    public static bool Chance(float chance) => random.NextDouble() < chance;
}

public static class Log
{
    public static readonly List<string> Lines = new List<string>();

    public static void Message(string text) => Lines.Add(text);
    public static void Warning(string text) => Lines.Add("Warning: " + text);
    public static void Error(string text) => Lines.Add("Error: " + text);
}

public static class Messages
{
    /// <summary>
    /// This only logs the text with the def's name, while the game shows it on screen; historical
    /// is ignored here.
    /// </summary>
    public static void Message(string text, MessageTypeDef def, bool historical = true) => Log.Message($"Message ({def.defName}): {text}");
}

public static class Prefs
{
    public static bool DevMode;
}

public class Gizmo { }

public class Command_Action : Gizmo
{
    public string defaultLabel, defaultDesc;
    public Texture2D icon;
    public Action action;
}
