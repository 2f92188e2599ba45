// Stand-in of the game's save and load (namespace Verse): Scribe writes the game's ticks and each
// spawned thing into an XML file and reads them back; a reference resolves to a thing already
// loaded, and the loaded things are spawned again with respawningAfterLoad.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Verse.Sound;

namespace Verse;

/// <summary>
/// Scribe holds the current mode and XML node, which Expose swaps in around each object's
/// ExposeData. The Look methods write into that node when saving and read from it when loading, and
/// GameDataSaveLoader drives both directions.
/// </summary>
public enum LoadSaveMode { Inactive, Saving, LoadingVars }
public enum LookMode { Undefined, Value, Deep, Reference }

public interface IExposable
{
    void ExposeData();
}

public interface ILoadReferenceable
{
    string GetUniqueLoadID();
}

public static class Scribe
{
    public static LoadSaveMode mode;
    internal static XElement node;
    internal static readonly Dictionary<string, ILoadReferenceable> loaded = new Dictionary<string, ILoadReferenceable>();

    internal static XElement Write(string label, IExposable obj)
    {
        var element = new XElement(label, new XAttribute("Class", obj.GetType().FullName));
        Expose(element, obj);
        return element;
    }

    internal static object Read(XElement element, Type type, object[] ctorArgs)
    {
        var obj = (IExposable)Activator.CreateInstance(GenTypes.GetTypeInAnyAssembly((string)element.Attribute("Class")) ?? type, ctorArgs);
        Expose(element, obj);
        if (obj is ILoadReferenceable referenceable) loaded[referenceable.GetUniqueLoadID()] = referenceable;
        return obj;
    }

    private static void Expose(XElement element, IExposable obj)
    {
        XElement parent = node;
        node = element;
        obj.ExposeData();
        node = parent;
    }

    internal static string Text(object value) => Convert.ToString(value, CultureInfo.InvariantCulture);
}

public static class Scribe_Values
{
    public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
    {
        if (Scribe.mode == LoadSaveMode.Saving && (forceSave || !Equals(value, defaultValue)))
            Scribe.node.Add(new XElement(label, Scribe.Text(value)));
        else if (Scribe.mode == LoadSaveMode.LoadingVars)
            value = Scribe.node.Element(label) is XElement element ? (T)ParseHelper.FromString(element.Value, typeof(T)) : defaultValue;
    }
}

public static class Scribe_Deep
{
    public static void Look<T>(ref T target, string label, params object[] ctorArgs)
    {
        if (Scribe.mode == LoadSaveMode.Saving && target != null)
            Scribe.node.Add(Scribe.Write(label, (IExposable)target));
        else if (Scribe.mode == LoadSaveMode.LoadingVars)
            target = Scribe.node.Element(label) is XElement element ? (T)Scribe.Read(element, typeof(T), ctorArgs) : default;
    }
}

public static class Scribe_Collections
{
    public static void Look<T>(ref List<T> list, string label, LookMode lookMode = LookMode.Undefined, params object[] ctorArgs)
    {
        if (Scribe.mode == LoadSaveMode.Saving && list != null)
            Scribe.node.Add(new XElement(label, list.Select(item => lookMode == LookMode.Deep ? Scribe.Write("li", (IExposable)item)
                : new XElement("li", lookMode == LookMode.Reference ? ((ILoadReferenceable)item)?.GetUniqueLoadID() : Scribe.Text(item)))));
        else if (Scribe.mode == LoadSaveMode.LoadingVars)
            list = Scribe.node.Element(label)?.Elements("li").Select(li => lookMode == LookMode.Deep ? (T)Scribe.Read(li, typeof(T), ctorArgs)
                : lookMode == LookMode.Reference ? (T)(Scribe.loaded.TryGetValue(li.Value, out ILoadReferenceable thing) ? thing : null)
                : (T)ParseHelper.FromString(li.Value, typeof(T))).ToList();
    }
}

public static class LongEventHandler
{
    private static readonly List<Action> queued = new List<Action>();

    /// <summary>Queues the action until the running load has ended.</summary>
    public static void ExecuteWhenFinished(Action action) => queued.Add(action);

    internal static void RunQueued()
    {
        List<Action> actions = queued.ToList();
        queued.Clear();
        actions.ForEach(a => a());
    }
}

public static class GameDataSaveLoader
{
    public static void SaveGame(string file)
    {
        Scribe.node = new XElement("savegame");
        ExposeGame(LoadSaveMode.Saving);
        Scribe.node.Save(file);
    }

    /// <summary>Replaces the current map with the saved one; the old map's sounds stop.</summary>
    public static void LoadGame(string file)
    {
        Sustainer.Playing.ToList().ForEach(s => s.End());
        Scribe.node = XElement.Load(file);
        Scribe.loaded.Clear();
        ExposeGame(LoadSaveMode.LoadingVars);
        LongEventHandler.RunQueued();
    }

    private static void ExposeGame(LoadSaveMode mode)
    {
        Scribe.mode = mode;
        int ticks = Find.TickManager.TicksGame, mapSize = Find.CurrentMap.Size.x;
        List<Thing> things = Find.CurrentMap.things.ToList();
        Scribe_Values.Look(ref ticks, "ticks");
        Scribe_Values.Look(ref mapSize, "mapSize");
        Scribe_Collections.Look(ref things, "things", LookMode.Deep);
        Scribe.mode = LoadSaveMode.Inactive;
        if (mode == LoadSaveMode.Saving) return;
        Find.TickManager.TicksGame = ticks;
        Find.CurrentMap = new Map(mapSize);
        things.ForEach(t => GenSpawn.Spawn(t, t.Position, Find.CurrentMap, true));
    }
}
