/*
 * Turns a mass casket into a corpse store that hauling and the storage tab can target. Accepts
 * runs three checks in turn: the base casket's rules, the player's storage filter in
 * storageSettings, and a cap on how many corpses innerContainer already holds, counted by
 * GetCorpseCount. PostMake builds storageSettings from the def's defaults and ExposeData saves it,
 * so a building needs one of these before Accepts can read its filter.
 */
using RimWorld;
using Verse;

public abstract class Building_CorpseCasketMass : Building_CasketMass, IHaulDestination, IStoreSettingsParent, IHaulEnroute, ILoadReferenceable
{
    /// <summary>
    /// Player-editable filter owned by this building; PostMake creates it and ExposeData restores
    /// it.
    /// </summary>
    protected StorageSettings storageSettings;
    
    public virtual bool StorageTabVisible => true;
    
    // IHaulDestination implementation
    public bool HaulDestinationEnabled => true;
    
    public bool HasCorpse => GetCorpseCount() > 0;

    /// <summary>
    /// Counts only Corpse entries, so other things in innerContainer never use up capacity.
    /// </summary>
    public int GetCorpseCount()
    {
        int count = 0;
        for (int i = 0; i < innerContainer.Count; i++)
        {
            if (innerContainer[i] is Corpse)
            {
                count++;
            }
        }
        return count;
    }

    // First corpse in the container
    public Corpse Corpse
    {
        get
        {
            for (int i = 0; i < innerContainer.Count; i++)
            {
                if (innerContainer[i] is Corpse corpse)
                {
                    return corpse;
                }
            }
            return null;
        }
    }

    // IStoreSettingsParent implementation
    public StorageSettings GetStoreSettings()
    {
        return storageSettings;
    }

    /// <summary>
    /// The def's fixed settings are the outer bounds that the player's filter is nested under.
    /// </summary>
    public StorageSettings GetParentStoreSettings()
    {
        return def.building.fixedStorageSettings;
    }

    // IStoreSettingsParent implementation
    public void Notify_SettingsChanged()
    {
    }

    // Maximum corpse capacity
    public virtual int MaxCorpseCapacity => 10;

    // Calculate remaining space - only count corpses
    public virtual int SpaceRemainingFor(ThingDef thingDef)
    {
        // Pawns and corpses share the corpse budget; for example, capacity 10 with 7 corpses
        // inside leaves 3.
        if (thingDef.category == ThingCategory.Pawn || thingDef.IsCorpse)
        {
            return MaxCorpseCapacity - GetCorpseCount();
        }
        // Other items cannot be accepted
        return 0;
    }

    // Receiving logic
    public override bool Accepts(Thing thing)
    {
        // First check basic conditions
        if (!base.Accepts(thing))
        {
            return false;
        }

        // Then check storage settings
        if (!storageSettings.AllowedToAccept(thing))
        {
            return false;
        }

        // Finally check special capacity limits
        if (thing.def.category == ThingCategory.Pawn || thing.def.IsCorpse)
        {
            // Checked after the filter, so a full pit refuses corpses even when the filter allows
            // them.
            if (GetCorpseCount() >= MaxCorpseCapacity)
            {
                return false;
            }
        }

        return true;
    }

    // Override PostMake to set up storage
    public override void PostMake()
    {
        base.PostMake();
        storageSettings = new StorageSettings(this);
        if (def.building.defaultStorageSettings != null)
        {
            storageSettings.CopyFrom(def.building.defaultStorageSettings);
        }
    }

    // Save data
    public override void ExposeData()
    {
        base.ExposeData();
        Scribe_Deep.Look(ref storageSettings, "storageSettings", this);
    }
}
