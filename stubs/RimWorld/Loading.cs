// Stand-in of the game's mod loading (namespace Verse): it reads each mod folder's About.xml, loads
// its Assemblies/*.dll, creates its Mod class, loads its Defs by reflection and its English Keyed
// strings, runs its [StaticConstructorOnStartup] classes, and finds textures under Textures/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse;

/// <summary>
/// The loaded packs, Mod instances, defs and keyed strings sit in static lists that LoadMods clears
/// and refills. DefDatabase, ModsConfig, ContentFinder, Translate and GenTypes read those lists.
/// </summary>
public class ModContentPack
{
    public string RootDir, PackageId, Name;
    public readonly List<Assembly> assemblies = new List<Assembly>();
}

public abstract class Mod
{
    public ModContentPack Content;

    protected Mod(ModContentPack content) { Content = content; }
}

[AttributeUsage(AttributeTargets.Class)]
public class StaticConstructorOnStartup : Attribute { }

public static class LoadedModManager
{
    public static readonly List<ModContentPack> RunningMods = new List<ModContentPack>();
    public static readonly List<Mod> ModHandles = new List<Mod>();
    public static readonly List<Def> Defs = new List<Def>();
    public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

    /// <summary>Loads the mod folders in this order, in place of whatever was loaded before.</summary>
    public static void LoadMods(params string[] folders)
    {
        RunningMods.Clear();
        ModHandles.Clear();
        Defs.Clear();
        Keyed.Clear();
        // In this stub the game's own defs are only these four, built in code, where RimWorld
        // reads its core defs from XML files.
        Defs.AddRange(new Def[] { ThingDefOf.Human, ThingDefOf.Corpse_Human, ThingDefOf.Steel, ThingDefOf.Filth_Blood });
        foreach (string folder in folders)
        {
            XElement about = XElement.Load(Path.Combine(folder, "About", "About.xml"));
            var pack = new ModContentPack { RootDir = Path.GetFullPath(folder), PackageId = (string)about.Element("packageId"), Name = (string)about.Element("name") };
            foreach (string dll in Files(pack, "Assemblies", "*.dll"))
            {
                string name = AssemblyName.GetAssemblyName(dll).Name;
                pack.assemblies.Add(AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(dll));
            }
            RunningMods.Add(pack);
        }
        foreach (ModContentPack pack in RunningMods)
            foreach (Type type in pack.assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
                ModHandles.Add((Mod)Activator.CreateInstance(type, pack));
        foreach (ModContentPack pack in RunningMods)
        {
            foreach (XElement def in Files(pack, "Defs", "*.xml").SelectMany(f => XElement.Load(f).Elements()))
                if (Read(def, TypeNamed(def.Name.LocalName)) is Def loaded) Defs.Add(loaded);
            foreach (XElement key in Files(pack, Path.Combine("Languages", "English", "Keyed"), "*.xml").SelectMany(f => XElement.Load(f).Elements()))
                Keyed[key.Name.LocalName] = key.Value;
        }
        foreach (Type type in RunningMods.SelectMany(m => m.assemblies).SelectMany(a => a.GetTypes()).Where(t => t.IsDefined(typeof(StaticConstructorOnStartup))))
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
    }

    private static IEnumerable<string> Files(ModContentPack pack, string folder, string pattern)
    {
        string path = Path.Combine(pack.RootDir, folder);
        return Directory.Exists(path) ? Directory.GetFiles(path, pattern, SearchOption.AllDirectories) : new string[0];
    }

    internal static Type TypeNamed(string name)
    {
        Type type = GenTypes.GetTypeInAnyAssembly(name);
        if (type == null) Log.Error($"Could not find a type named {name}");
        return type;
    }

    /// <summary>Makes an object of the element's Class or of the given type from its child elements.</summary>
    private static object Read(XElement element, Type type)
    {
        // Only Class, and MayRequire on list items, are honoured here; RimWorld's XML inheritance
        // through ParentName and Abstract is ignored.
        if (element.Attribute("Class") is XAttribute cls) type = TypeNamed(cls.Value);
        if (type == null) return null;
        if (type == typeof(string) || type == typeof(Type) || type.IsValueType) return ParseHelper.FromString(element.Value, type);
        object obj = Activator.CreateInstance(type);
        if (obj is IList list)
        {
            foreach (XElement li in element.Elements("li"))
                if ((!(li.Attribute("MayRequire") is XAttribute mod) || ModsConfig.IsActive(mod.Value)) && Read(li, type.GetGenericArguments()[0]) is object item)
                    list.Add(item);
            return list;
        }
        foreach (XElement child in element.Elements())
        {
            FieldInfo field = type.GetField(child.Name.LocalName);
            if (field == null) Log.Error($"{type.Name} has no field {child.Name}");
            else field.SetValue(obj, Read(child, field.FieldType));
        }
        return obj;
    }
}

public static class ModLister
{
    public static ModContentPack GetActiveModWithIdentifier(string packageId) =>
        LoadedModManager.RunningMods.FirstOrDefault(m => string.Equals(m.PackageId, packageId, StringComparison.OrdinalIgnoreCase));
}

public static class ModsConfig
{
    public static bool IsActive(string packageId) => ModLister.GetActiveModWithIdentifier(packageId) != null;
}

public static class GenTypes
{
    /// <summary>Finds a type by its full name, or by its name in Verse or RimWorld, in the game and the loaded mods.</summary>
    public static Type GetTypeInAnyAssembly(string typeName) =>
        LoadedModManager.RunningMods.SelectMany(m => m.assemblies).Prepend(typeof(Thing).Assembly)
            .SelectMany(a => new[] { typeName, "Verse." + typeName, "RimWorld." + typeName }.Select(a.GetType))
            .FirstOrDefault(t => t != null);
}

public static class DefDatabase<T> where T : Def
{
    public static T GetNamed(string defName, bool errorOnFail = true)
    {
        T def = LoadedModManager.Defs.OfType<T>().FirstOrDefault(d => d.defName == defName);
        if (def == null && errorOnFail) Log.Error($"Could not find a {typeof(T).Name} named {defName}");
        return def;
    }
}

public static class ContentFinder<T> where T : class
{
    public static T Get(string itemPath, bool reportFailure = true)
    {
        // Here a texture is found only as a .png under a loaded mod's Textures folder, and the
        // result is an empty Texture2D named after the path. RimWorld loads the image itself and
        // also searches its own content.
        if (LoadedModManager.RunningMods.Any(m => File.Exists(Path.Combine(m.RootDir, "Textures", itemPath + ".png"))))
            return new Texture2D { name = itemPath } as T;
        if (reportFailure) Log.Error($"Could not load {typeof(T).Name} at {itemPath}");
        return null;
    }
}

public static class Translator
{
    public static string Translate(this string key) => LoadedModManager.Keyed.TryGetValue(key, out string text) ? text : key;
}

public static class ParseHelper
{
    public static object FromString(string str, Type type)
    {
        if (type == typeof(string)) return str;
        if (type == typeof(Type)) return LoadedModManager.TypeNamed(str);
        if (type.IsEnum) return Enum.Parse(type, str);
        if (type == typeof(Vector3) || type == typeof(IntVec3) || type == typeof(IntVec2))
        {
            float[] n = str.Trim('(', ')', ' ').Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            if (type == typeof(Vector3)) return new Vector3(n[0], n[1], n[2]);
            return type == typeof(IntVec3) ? (object)new IntVec3((int)n[0], (int)n[1], (int)n[2]) : new IntVec2((int)n[0], (int)n[1]);
        }
        return Convert.ChangeType(str, type, CultureInfo.InvariantCulture);
    }
}
