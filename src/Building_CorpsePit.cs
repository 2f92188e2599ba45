/*
 * Runs a corpse pit that keeps each stored corpse at a random offset and tilt, can burn its
 * contents on a timer, or can be filled in and removed. corpsePositions and corpseRotations are
 * keyed by the corpse Thing. They are filled when a corpse is accepted, drawn or loaded, pruned in
 * Tick, and cleared on eject or destruction. The gizmos hand a job to the first fit colonist;
 * StartBurningJob then sets isVisuallyBurning and burnStartTick, Tick keeps the fire sound alive
 * and calls CompleteBurning once BurnDurationTicks have passed, and CompleteBurning destroys every
 * corpse. FillInJob destroys the corpses and then the pit itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;
using System;

namespace CorpsePit
{
    /// <summary>
    /// Holds only the CompProperties_CorpsePit that the pit reads its corpse limit from; its
    /// overrides only pass through to the base.
    /// </summary>
    public class CompCorpsePit : ThingComp
    {
        public CompProperties_CorpsePit Props => (CompProperties_CorpsePit)props;

        public override void PostSpawnSetup(bool respawningAfterLoad)
        {
            base.PostSpawnSetup(respawningAfterLoad);
        }

        public override void PostExposeData()
        {
            base.PostExposeData();
        }
    }

    public class Building_CorpsePit : Building_CorpseCasketMass
    {
        /// <summary>
        /// Per-corpse draw offset from the pit's centre in the x and z plane; keys are removed when
        /// a corpse leaves, by EjectCorpse, EjectContents, DestroyCorpses or the pruning in Tick.
        /// </summary>
        private readonly Dictionary<Thing, Vector3> corpsePositions = new Dictionary<Thing, Vector3>();
        private readonly Dictionary<Thing, float> corpseRotations = new Dictionary<Thing, float>();
        private bool isVisuallyBurning = false;
        /// <summary>
        /// Game tick the burn began, or -1 when no burn is running; CalculateProgress and
        /// GetInspectString measure elapsed time from it.
        /// </summary>
        private int burnStartTick = -1;
        /// <summary>
        /// Looping fire sound; it is not saved, so SpawnSetup recreates it after a load, and
        /// CompleteBurning or DeSpawn ends it.
        /// </summary>
        private Sustainer fireSustainer;
        private static readonly Vector3 CorpseDrawOffset = new Vector3(0, 0, 0.3f); // Draw corpses 0.3 units north (up on screen)

        private CompCorpsePit compCorpsePit;

        private ThingDef_CorpsePit CorpsePitDef => def as ThingDef_CorpsePit;
        /// <summary>
        /// Falls back to 60 ticks when the def is not a ThingDef_CorpsePit.
        /// </summary>
        private int BurnDurationTicks => CorpsePitDef?.burnDurationTicks ?? 60;

        public bool IsCustomFireCurrentlyBurning => isVisuallyBurning;
        /// <summary>
        /// Uses the comp's maxCorpses, or 10 before SpawnSetup has fetched the comp or when the def
        /// has none.
        /// </summary>
        public override int MaxCorpseCapacity => compCorpsePit?.Props.maxCorpses ?? 10;

        // --- Core logic ---
        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            // Cached here because MaxCorpseCapacity, Accepts and GetInspectString all read it.
            compCorpsePit = GetComp<CompCorpsePit>();

            // Log version information
            LogVersionInfo();

            // After a load, corpses whose saved position did not come back get a fresh one, and
            // the fire sound and comp signal are rebuilt from the saved isVisuallyBurning.
            if (respawningAfterLoad)
            {
                // Restore missing corpse positions and rotations
                foreach (Thing thing in innerContainer)
                {
                    if (thing is Corpse && !corpsePositions.ContainsKey(thing))
                    {
                        AssignRandomPosition(thing);
                    }
                }

                // Restore burning state
                if (isVisuallyBurning)
                {
                    // Redraws the cell, then waits until the load's long event has finished before
                    // starting the fire sound.
                    Map.mapDrawer.MapMeshDirty(Position, MapMeshFlagDefOf.Things);

                    // Delay sound effect
                    LongEventHandler.ExecuteWhenFinished(() =>
                    {
                        fireSustainer = SoundDefOf.FireBurning.TrySpawnSustainer(
                            SoundInfo.InMap(new TargetInfo(Position, Map, false)));
                    });

                    // Broadcasts the restored state to the building's comps, matching what
                    // StartBurningJob and CompleteBurning send.
                    BroadcastCompSignal("CorpsePitFireStarted");
                }
                else
                {
                    Map.mapDrawer.MapMeshDirty(Position, MapMeshFlagDefOf.Things);
                    BroadcastCompSignal("CorpsePitFireStopped");
                }
            }
        }

        /// <summary>
        /// Picks a point inside an ellipse inset 0.3 from the pit's edges; taking the square root
        /// of a uniform value spreads points evenly over the area. For a 3x3 pit, maxX and maxZ are
        /// 1.5 - 0.3 = 1.2, and a random value of 0.25 gives radius 0.5, so the corpse sits up to
        /// 0.6 from the centre.
        /// </summary>
        private void AssignRandomPosition(Thing thing)
        {
            // Ensure universal position offset, prevent corpses from overlapping exactly
            float padding = 0.3f;
            float maxX = def.size.x * 0.5f - padding;
            float maxZ = def.size.z * 0.5f - padding;

            // Use physically random distribution, simulate stacking in pit
            float angle = Rand.Range(0f, 2f * Mathf.PI);
            float radius = Mathf.Sqrt(Rand.Range(0f, 1f)); // Close in center, some scattered at edges

            float offsetX = Mathf.Cos(angle) * maxX * radius;
            float offsetZ = Mathf.Sin(angle) * maxZ * radius;

            corpsePositions[thing] = new Vector3(offsetX, 0f, offsetZ);

            // Random rotation for more natural appearance
            corpseRotations[thing] = Rand.Range(-45f, 45f);
        }

        public override bool TryAcceptThing(Thing thing, bool allowSpecialEffects = true)
        {
            // The base decides acceptance; offsets and blood are added only once the corpse is
            // really inside.
            bool wasAccepted = base.TryAcceptThing(thing, allowSpecialEffects);

            if (wasAccepted)
            {
                if (thing is Corpse)
                {
                    AssignRandomPosition(thing);

                    // Random blood effect
                    if (Rand.Chance(0.7f) && Map != null) // 70% chance to generate blood
                    {
                        int bloodCount = Rand.RangeInclusive(1, 3); // Random 1-3 blood pools

                        for (int i = 0; i < bloodCount; i++)
                        {
                            // Indices 1 to 8 of the radial pattern skip index 0, the pit's own
                            // cell, and land on one of the eight cells around it; InBounds drops
                            // those past the map edge.
                            IntVec3 cell = Position + GenRadial.RadialPattern[Rand.RangeInclusive(1, 8)]; // Random cell near center
                            if (cell.InBounds(Map))
                            {
                                FilthMaker.TryMakeFilth(cell, Map, ThingDefOf.Filth_Blood, 1);
                            }
                        }
                    }
                }
                return true;
            }
            return false;
        }

        protected override void Tick()
        {
            base.Tick();

            // Handle fire burning state
            if (isVisuallyBurning)
            {
                // The sustainer is kept alive by this per-tick call; it may still be null before
                // the delayed restore in SpawnSetup has run.
                fireSustainer?.Maintain();

                // For example, a burn started at tick 1000 with a 60-tick duration completes at
                // tick 1060.
                if (Find.TickManager.TicksGame >= burnStartTick + BurnDurationTicks)
                {
                    CompleteBurning();
                }
            }

            // Regular validity check (every 250 ticks approximately 4 seconds)
            if (Find.TickManager.TicksGame % 250 == 0)
            {
                // Remove invalid entries
                List<Thing> toRemove = new List<Thing>();
                // Stale keys are gathered first and removed afterwards, because a dictionary
                // cannot change while its Keys are being enumerated.
                foreach (var thing in corpsePositions.Keys)
                {
                    if (!innerContainer.Contains(thing))
                    {
                        toRemove.Add(thing);
                    }
                }

                foreach (var thing in toRemove)
                {
                    corpsePositions.Remove(thing);
                    corpseRotations.Remove(thing);
                }
            }
        }

        private float CalculateProgress()
        {
            // Fraction of the burn elapsed, clamped to 0..1; 30 of 60 ticks gives 0.5.
            return Mathf.Clamp01((float)(Find.TickManager.TicksGame - burnStartTick) / BurnDurationTicks);
        }

        public override bool Accepts(Thing thing)
        {
            // Adds a corpse-only rule on top of the base checks: anything that is not a Corpse is
            // refused, and the comp's maxCorpses caps the count when the comp is present.
            if (!base.Accepts(thing)) return false;
            if (thing is Corpse)
            {
                int currentCorpses = GetCorpseCount(); // Count corpses only
                // Check corpse limit when the comp is available
                if (compCorpsePit != null)
                {
                    if (currentCorpses >= compCorpsePit.Props.maxCorpses)
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        // Corpse drawing logic - using manageable overlap positions
        public override void DynamicDrawPhaseAt(DrawPhase phase, Vector3 drawLoc, bool flip = false)
        {
            base.DynamicDrawPhaseAt(phase, drawLoc, flip);

            try
            {
                // Draw all corpses - using manageable overlap
                foreach (Thing thing in innerContainer)
                {
                    if (thing is Corpse corpse)
                    {
                        // Get or create corpse position
                        if (!corpsePositions.TryGetValue(thing, out Vector3 cellOffset))
                        {
                            // A corpse with no stored offset gets one here, so later frames draw
                            // it in the same place; the offset is added to drawLoc together with
                            // CorpseDrawOffset.
                            AssignRandomPosition(thing);
                            cellOffset = corpsePositions[thing];
                        }

                        // Get or create random rotation angle
                        if (!corpseRotations.TryGetValue(thing, out float rotation))
                        {
                            rotation = Rand.Range(-45f, 45f);
                            corpseRotations[thing] = rotation;
                        }

                        // Calculate corpse drawing position with small offset
                        Vector3 pos = drawLoc + cellOffset + CorpseDrawOffset;

                        // Set corpse rotation
                        if (corpse.InnerPawn != null && corpse.InnerPawn.Drawer != null &&
                            corpse.InnerPawn.Drawer.renderer != null)
                        {
                            // Applies the stored tilt through the pawn renderer's wiggler before
                            // the corpse draws itself.
                            corpse.InnerPawn.Drawer.renderer.wiggler.SetToCustomRotation(rotation);
                        }

                        // Use standard drawing method
                        corpse.DynamicDrawPhaseAt(phase, pos, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than thrown, so the pit's own drawing above stands;
                // corpses after the failing one are skipped for that frame.
                Log.Error($"[CorpsePit] Error drawing corpses: {ex.Message}");
            }
        }

        // Base drawing method
        protected override void DrawAt(Vector3 drawLoc, bool flip = false)
        {
            base.DrawAt(drawLoc, flip);
        }

        public override void ExposeData()
        {
            base.ExposeData();

            // The dictionaries are saved as parallel lists: corpse references, their offsets, and
            // rotations in the same order, with 0 written for any corpse lacking a rotation.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                // Save corpse positions and rotations
                List<Thing> thingKeys = corpsePositions.Keys.ToList();
                List<Vector3> positions = corpsePositions.Values.ToList();

                // Process rotation angles
                List<float> rotations = new List<float>();
                foreach (var key in thingKeys)
                {
                    if (corpseRotations.TryGetValue(key, out float rotation))
                    {
                        rotations.Add(rotation);
                    }
                    else
                    {
                        rotations.Add(0f);
                    }
                }

                Scribe_Collections.Look(ref thingKeys, "corpses", LookMode.Reference);
                Scribe_Collections.Look(ref positions, "positions", LookMode.Value);
                Scribe_Collections.Look(ref rotations, "rotations", LookMode.Value);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                List<Thing> thingKeys = new List<Thing>();
                List<Vector3> positions = new List<Vector3>();
                List<float> rotations = new List<float>();

                Scribe_Collections.Look(ref thingKeys, "corpses", LookMode.Reference);
                Scribe_Collections.Look(ref positions, "positions", LookMode.Value);
                Scribe_Collections.Look(ref rotations, "rotations", LookMode.Value);

                // Rebuild the dictionaries
                corpsePositions.Clear();
                corpseRotations.Clear();

                // Entries are rebuilt only when the corpse and position lists have equal length;
                // otherwise both maps stay empty and positions are reassigned on spawn or draw. A
                // missing rotation is rerolled in the same -45 to 45 degree range.
                if (thingKeys != null && positions != null && thingKeys.Count == positions.Count)
                {
                    for (int i = 0; i < thingKeys.Count; i++)
                    {
                        if (thingKeys[i] != null)
                        {
                            corpsePositions[thingKeys[i]] = positions[i];

                            if (rotations != null && i < rotations.Count)
                            {
                                corpseRotations[thingKeys[i]] = rotations[i];
                            }
                            else
                            {
                                corpseRotations[thingKeys[i]] = Rand.Range(-45f, 45f);
                            }
                        }
                    }
                }
            }

            // Saved outside the mode checks, so the burn state is both written and read back.
            Scribe_Values.Look(ref isVisuallyBurning, "isBurning", false);
            Scribe_Values.Look(ref burnStartTick, "burnStartTick", -1);
        }

        public override string GetInspectString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(base.GetInspectString());

            if (compCorpsePit != null)
            {
                sb.AppendLine();
                sb.Append($"Corpses: {GetCorpseCount()}/{compCorpsePit.Props.maxCorpses}");
            }

            if (isVisuallyBurning)
            {
                float progress = CalculateProgress();
                // For example, a 60-tick duration with 20 ticks elapsed leaves 40; Max keeps the
                // value from going negative.
                int remainingTicks = Mathf.Max(0, BurnDurationTicks - (Find.TickManager.TicksGame - burnStartTick));

                sb.AppendLine();
                sb.Append($"Burning progress: {progress:P0}");
                sb.AppendLine();
                sb.Append("Time remaining: " + remainingTicks.ToStringTicksToPeriod());
            }

            return sb.ToString();
        }

        public override void PostMake()
        {
            base.PostMake();
            // Makes sure corpses are allowed in the new pit's filter on top of the def's defaults.
            storageSettings?.filter.SetAllow(ThingCategoryDefOf.Corpses, true);
            // Starts the comps in the not-burning state.
            BroadcastCompSignal("CorpsePitFireStopped");
        }

        // Corpse ejection logic updated to clear positions
        public void EjectCorpse(Corpse corpse)
        {
            // Only a corpse actually in the container is dropped, and its draw data is removed
            // with it.
            if (innerContainer.Contains(corpse))
            {
                // Clear position
                corpsePositions.Remove(corpse);
                corpseRotations.Remove(corpse);

                // Eject corpse
                innerContainer.TryDrop(corpse, ThingPlaceMode.Near, out _);
            }
        }

        // Eject all corpses but keep building
        public override void EjectContents()
        {
            innerContainer.TryDropAll(InteractionCell, Map, ThingPlaceMode.Near);
            corpsePositions.Clear();
            corpseRotations.Clear();
            // Marks the contents as known after emptying the pit.
            contentsKnown = true;
        }

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (var c in base.GetGizmos()) yield return c;

            // "Start Fire" button
            if (HasCorpse && !isVisuallyBurning)
            {
                // Both fire and fill-in are offered only when there is a corpse and no burn is
                // running, so neither can start mid-burn.
                yield return new Command_Action
                {
                    defaultLabel = "Start Fire",
                    defaultDesc = "Have Colonist to start fire in this pit.",
                    icon = ContentFinder<Texture2D>.Get("UI/Designators/StartFire"),
                    action = StartBurningGizmo
                };
            }

            // "Fill in Pit" button
            if (HasCorpse && !isVisuallyBurning)
            {
                yield return new Command_Action
                {
                    defaultLabel = "Fill in Pit",
                    defaultDesc = "Fill in the pit with corpses. No mood penalties.",
                    icon = ExtTexture.FillInPit,
                    action = FillInGizmo
                };
            }

            // Compatibility status logging
            if (Prefs.DevMode)
            {
                yield return new Command_Action
                {
                    defaultLabel = "DEV: Log compatibility",
                    action = () => ModCompatibilityDebugger.LogFullCompatibilityStatus(this)
                };
            }
        }

        private void StartBurningGizmo()
        {
            // InterruptForced drops whatever the chosen colonist was doing; if no colonist
            // qualifies, the player only gets a rejection message.
            Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("CorpsePit_StartFire"), this);
            Pawn pawn = FindColonistForJob();
            if (pawn != null)
            {
                pawn.jobs.StartJob(job, JobCondition.InterruptForced);
                Messages.Message("A colonist will start the fire in the corpse pit.", MessageTypeDefOf.NeutralEvent, false);
            }
            else
            {
                Messages.Message("No available colonist to start the fire.", MessageTypeDefOf.RejectInput, false);
            }
        }

        private void FillInGizmo()
        {
            Job job = JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("CorpsePit_FillIn"), this);
            Pawn pawn = FindColonistForJob();
            if (pawn != null)
            {
                pawn.jobs.StartJob(job, JobCondition.InterruptForced);
                Messages.Message("A colonist will fill in the corpse pit.", MessageTypeDefOf.NeutralEvent, false);
            }
            else
            {
                Messages.Message("No available colonist to fill in the pit.", MessageTypeDefOf.RejectInput, false);
            }
        }

        private Pawn FindColonistForJob()
        {
            // Returns the first spawned free colonist who is not downed, has the Manipulation
            // capacity, and can reserve and reach the pit with some danger allowed, or null.
            return Map.mapPawns.FreeColonistsSpawned
                .Where(p => !p.Downed && p.health.capacities.CapableOf(PawnCapacityDefOf.Manipulation)
                &&
                p.CanReserveAndReach(this, PathEndMode.Touch, Danger.Some))
                .FirstOrDefault();
        }

        public void StartBurningJob()
        {
            // Starts the burn clock; from here Tick counts toward BurnDurationTicks and the gizmos
            // are hidden.
            isVisuallyBurning = true;
            burnStartTick = Find.TickManager.TicksGame;

            // Dirties both the things and buildings mesh layers so the pit redraws in its burning
            // state.
            Map.mapDrawer.MapMeshDirty(Position, MapMeshFlagDefOf.Things | MapMeshFlagDefOf.Buildings);
            fireSustainer = SoundDefOf.FireBurning.TrySpawnSustainer(SoundInfo.InMap(new TargetInfo(Position, Map, false)));
            BroadcastCompSignal("CorpsePitFireStarted");
        }

        public void FillInJob()
        {
            if (Map != null)
            {
                // The effect and corpse removal come first, while the pit is still on the map; the
                // collapse sound plays only if destroying the corpses left the pit intact, and the
                // pit itself then vanishes.
                EffecterDefOf.ImpactSmallDustCloud.Spawn(Position, Map).Cleanup();
            }
            DestroyCorpses();
            if (!Destroyed)
            {
                SoundDefOf.PitBurrow_Collapse.PlayOneShot(this);
            }
            Destroy(DestroyMode.Vanish);
        }

        private void CompleteBurning()
        {
            // State is reset before the corpses go, so a burn completes at most once.
            isVisuallyBurning = false;
            burnStartTick = -1;

            BroadcastCompSignal("CorpsePitFireStopped");

            if (fireSustainer != null)
            {
                fireSustainer.End();
                fireSustainer = null;
            }

            Map.mapDrawer.MapMeshDirty(Position, MapMeshFlagDefOf.Things | MapMeshFlagDefOf.Buildings);
            DestroyCorpses();
        }

        private void DestroyCorpses()
        {
            // Corpses are copied out first because destroying one removes it from innerContainer,
            // which cannot change while it is being enumerated.
            List<Thing> corpsesToDestroy = new List<Thing>();
            foreach (Thing thing in innerContainer)
            {
                if (thing is Corpse)
                {
                    corpsesToDestroy.Add(thing);
                }
            }

            foreach (Thing corpse in corpsesToDestroy)
            {
                // Clear position
                corpsePositions.Remove(corpse);
                corpseRotations.Remove(corpse);

                Corpse.allowDestroyNonDestroyable = true;
                corpse.Destroy(DestroyMode.Vanish);
                Corpse.allowDestroyNonDestroyable = false;
            }
        }

        /// <summary>
        /// Ends the fire loop before leaving the map so it does not keep playing for a pit that is
        /// gone.
        /// </summary>
        public override void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            if (fireSustainer != null)
            {
                fireSustainer.End();
                fireSustainer = null;
            }
            base.DeSpawn(mode);
        }


        // Log version information
        private void LogVersionInfo()
        {
            // Reports a version label chosen by whether a CompGlower is present.
            var glower = GetComp<CompGlower>();
            string version = glower != null ? "v1.6" : "v1.5";
            Log.Message($"[CorpsePit] Loading CORPSEPIT mod {version} configuration");
        }
    }
}
