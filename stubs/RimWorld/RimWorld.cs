// Stand-in of the game's RimWorld namespace: the casket, storage settings and their filter,
// glowers, fire overlays, contents tabs, filth, and the game's defs that the mod names, made here
// in code.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Verse;

namespace RimWorld;

/// <summary>
/// Holds storage filters and settings, the one-thing casket, glowers, fire overlays, tabs, filth
/// and fixed defs for the mod's building and the harness to use.
/// </summary>
public interface IHaulDestination { }
public interface IHaulEnroute { }

public interface IStoreSettingsParent
{
    StorageSettings GetParentStoreSettings();
}

/// <summary>Allows the things of the thing categories it names.</summary>
public class ThingFilter : IExposable
{
    public List<string> categories = new List<string>();

    /// <summary>
    /// In this stub a thing passes when one of its own category names is listed; RimWorld also
    /// counts child categories and filters by individual defs, hit points and quality.
    /// </summary>
    public bool Allows(Thing t) => t.def.thingCategories.Any(categories.Contains);

    public void SetAllow(ThingCategoryDef category, bool allow)
    {
        categories.Remove(category.defName);
        if (allow) categories.Add(category.defName);
    }

    public void ExposeData() => Scribe_Collections.Look(ref categories, "categories", LookMode.Value);
}

public class StorageSettings : IExposable
{
    public ThingFilter filter = new ThingFilter();
    private readonly IStoreSettingsParent owner;

    public StorageSettings() { }
    public StorageSettings(IStoreSettingsParent owner) { this.owner = owner; }

    public bool AllowedToAccept(Thing t) => filter.Allows(t) && (owner?.GetParentStoreSettings()?.filter.Allows(t) ?? true);
    public void CopyFrom(StorageSettings other) => filter.categories = other.filter.categories.ToList();
    public void ExposeData() => Scribe_Deep.Look(ref filter, "filter");
}

public class BuildingProperties
{
    public StorageSettings fixedStorageSettings, defaultStorageSettings;
}

/// <summary>A building that holds one thing.</summary>
public class Building_Casket : Building
{
    protected ThingOwner innerContainer;
    public bool contentsKnown;

    public Building_Casket() { innerContainer = new ThingOwner(this); }

    public virtual bool Accepts(Thing thing) => innerContainer.Count == 0;
    public virtual bool TryAcceptThing(Thing thing, bool allowSpecialEffects = true) => Accepts(thing) && innerContainer.TryAdd(thing);
    public ThingOwner GetDirectlyHeldThings() => innerContainer;

    public virtual void EjectContents()
    {
        innerContainer.TryDropAll(InteractionCell, Map, ThingPlaceMode.Near);
        contentsKnown = true;
    }

    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_Deep.Look(ref innerContainer, "innerContainer", this);
        Scribe_Values.Look(ref contentsKnown, "contentsKnown");
    }
}

public class CompProperties_Glower : CompProperties
{
    public float glowRadius;
}

/// <summary>Glows is whether it lights its surroundings; UpdateLit asks ShouldBeLitNow.</summary>
public class CompGlower : ThingComp
{
    public bool Glows;

    protected virtual bool ShouldBeLitNow => true;

    /// <summary>
    /// ShouldBeLitNow is always true here, where RimWorld's glower also checks the parent's power,
    /// fuel and switch.
    /// </summary>
    public void UpdateLit(Map map) => Glows = ShouldBeLitNow;
    public override void PostSpawnSetup(bool respawningAfterLoad) => UpdateLit(parent.Map);
}

public class CompProperties_FireOverlay : CompProperties
{
    public Vector3 offset;
}

public class CompFireOverlayBase : ThingComp
{
    protected int startedGrowingAtTick = -1;

    public override void PostExposeData() => Scribe_Values.Look(ref startedGrowingAtTick, "startedGrowingAtTick", -1);
}

public class CompFireOverlay : CompFireOverlayBase
{
    public static readonly Graphic FireGraphic = new Graphic { path = "Fire" };
}

public abstract class ITab
{
    public string labelKey;

    protected Thing SelThing => Find.Selected;
}

public class ITab_Storage : ITab { }

public abstract class ITab_ContentsBase : ITab
{
    public string containedItemsKey;
    public bool canRemoveThings;

    public abstract IList<Thing> container { get; }
    public virtual bool UseDiscardMessage => true;

    /// <summary>The tab's remove button: drops the thing beside its holder.</summary>
    public void OnDropThing(Thing t)
    {
        if (canRemoveThings) t.holdingOwner.TryDrop(t, ThingPlaceMode.Near, out _);
    }
}

public static class FilthMaker
{
    public static bool TryMakeFilth(IntVec3 c, Map map, ThingDef filthDef, int count = 1)
    {
        // This stub spawns a new filth thing for each count and always returns true, whereas
        // RimWorld thickens filth already in the cell and can fail.
        for (int i = 0; i < count; i++) GenSpawn.Spawn(ThingMaker.MakeThing(filthDef), c, map);
        return true;
    }
}

public static class GenDate
{
    public const int TicksPerHour = 2500;

    /// <summary>
    /// This stub always reports hours with two decimals, so 3750 ticks gives "1.50 hours"; RimWorld
    /// chooses days, hours and other units according to the length.
    /// </summary>
    public static string ToStringTicksToPeriod(this int numTicks) => ((float)numTicks / TicksPerHour).ToString("0.00", CultureInfo.InvariantCulture) + " hours";
}

public static class ThingDefOf
{
    public static ThingDef Human = new ThingDef { defName = "Human", thingClass = typeof(Pawn), category = ThingCategory.Pawn, tickerType = TickerType.Normal };
    public static ThingDef Corpse_Human = new ThingDef { defName = "Corpse_Human", thingClass = typeof(Corpse), category = ThingCategory.Item, thingCategories = { "Corpses" } };
    public static ThingDef Steel = new ThingDef { defName = "Steel", label = "steel", category = ThingCategory.Item, thingCategories = { "ResourcesRaw" } };
    public static ThingDef Filth_Blood = new ThingDef { defName = "Filth_Blood", label = "blood", category = ThingCategory.Filth };
}

public static class ThingCategoryDefOf
{
    public static ThingCategoryDef Corpses = new ThingCategoryDef { defName = "Corpses" };
}

public static class PawnCapacityDefOf
{
    public static PawnCapacityDef Manipulation = new PawnCapacityDef { defName = "Manipulation" };
}

public static class MessageTypeDefOf
{
    public static MessageTypeDef NeutralEvent = new MessageTypeDef { defName = "NeutralEvent" };
    public static MessageTypeDef RejectInput = new MessageTypeDef { defName = "RejectInput" };
}

public static class SoundDefOf
{
    public static SoundDef FireBurning = new SoundDef { defName = "FireBurning" };
    public static SoundDef PitBurrow_Collapse = new SoundDef { defName = "PitBurrow_Collapse" };
    public static SoundDef Interact_ConstructDirt = new SoundDef { defName = "Interact_ConstructDirt" };
    public static SoundDef Interact_Ignite = new SoundDef { defName = "Interact_Ignite" };
}

public static class EffecterDefOf
{
    public static EffecterDef ImpactSmallDustCloud = new EffecterDef { defName = "ImpactSmallDustCloud" };
    public static EffecterDef ConstructDirt = new EffecterDef { defName = "ConstructDirt" };
    public static EffecterDef ConstructMetal = new EffecterDef { defName = "ConstructMetal" };
}
