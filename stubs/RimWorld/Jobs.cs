// Stand-in of the game's jobs (namespace Verse.AI): a pawn's job tracker makes the job's driver,
// asks its reservations and runs its toils one after another, tick by tick, checking its end
// conditions. Reservations are held per map, one pawn a thing, until the job ends.
using System;
using System.Collections.Generic;
using System.Linq;
using Verse.Sound;

namespace Verse.AI;

public enum TargetIndex { A }
public enum PathEndMode { Touch }
public enum Danger { Some }
public enum JobCondition { None, Succeeded, Incompletable, InterruptForced }
public enum ToilCompleteMode { Instant, Delay }

public class ReservationLayerDef : Def { }

public class Job
{
    public JobDef def;
    public LocalTargetInfo targetA;

    public LocalTargetInfo GetTarget(TargetIndex ind) => targetA;
}

public static class JobMaker
{
    public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job { def = def, targetA = targetA };
}

public class Toil
{
    public Pawn actor;
    public Action initAction, tickAction;
    public ToilCompleteMode defaultCompleteMode;
    public int defaultDuration;
    public SoundDef sustainSound;
}

public static class ToilEffects
{
    /// <summary>The bar is the game's interface; there is none here to draw it on.</summary>
    public static Toil WithProgressBarToilDelay(this Toil toil, TargetIndex ind) => toil;

    public static Toil PlaySustainerOrSound(this Toil toil, SoundDef soundDef)
    {
        toil.sustainSound = soundDef;
        return toil;
    }
}

public static class ToilFailConditions
{
    public static JobDriver FailOnDespawnedOrNull(this JobDriver f, TargetIndex ind)
    {
        f.AddFailCondition(() => f.job.GetTarget(ind).Thing?.Spawned != true);
        return f;
    }

    public static JobDriver FailOnBurningImmobile(this JobDriver f, TargetIndex ind)
    {
        f.AddFailCondition(() => f.job.GetTarget(ind).Thing.IsBurning());
        return f;
    }
}

public static class Toils_Goto
{
    /// <summary>Brings the pawn at once to the cell where it touches the target.</summary>
    public static Toil GotoThing(TargetIndex ind, PathEndMode peMode)
    {
        var toil = new Toil();
        toil.initAction = () => toil.actor.Position = toil.actor.jobs.curJob.GetTarget(ind).Thing.InteractionCell;
        return toil;
    }
}

public static class ReservationUtility
{
    public static bool CanReserve(this Pawn p, LocalTargetInfo target) => !p.Map.reservations.TryGetValue(target.Thing, out Pawn holder) || holder == p;

    /// <summary>Every cell of a map can be reached here, so reaching needs the same map.</summary>
    public static bool CanReserveAndReach(this Pawn p, LocalTargetInfo target, PathEndMode peMode, Danger maxDanger) =>
        target.Thing.Map == p.Map && p.CanReserve(target);

    public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns = 1, int stackCount = -1, ReservationLayerDef layer = null, bool errorOnFailed = true)
    {
        if (!p.CanReserve(target))
        {
            if (errorOnFailed) Log.Error($"{p.Label} could not reserve {target.Thing.Label}: it is reserved by {p.Map.reservations[target.Thing].Label}");
            return false;
        }
        p.Map.reservations[target.Thing] = p;
        return true;
    }
}

public abstract class JobDriver
{
    public Pawn pawn;
    public Job job;
    public int ticksLeftThisToil;
    private readonly List<Func<bool>> failConditions = new List<Func<bool>>();
    private List<Toil> toils;
    private int curToilIndex = -1;
    private Sustainer sustainer;

    public abstract bool TryMakePreToilReservations(bool errorOnFailed);
    protected abstract IEnumerable<Toil> MakeNewToils();

    public void AddFailCondition(Func<bool> condition) => failConditions.Add(condition);

    internal void Start()
    {
        toils = MakeNewToils().ToList();
        ReadyForNextToil();
    }

    /// <summary>Starts the next toil; instant toils run through at once, and after the last the job has succeeded.</summary>
    private void ReadyForNextToil()
    {
        EndSustainer();
        while (++curToilIndex < toils.Count)
        {
            Toil toil = toils[curToilIndex];
            toil.actor = pawn;
            ticksLeftThisToil = toil.defaultDuration;
            toil.initAction?.Invoke();
            if (pawn.jobs.curDriver != this) return;
            if (toil.defaultCompleteMode == ToilCompleteMode.Delay)
            {
                sustainer = toil.sustainSound?.TrySpawnSustainer(pawn);
                return;
            }
        }
        pawn.jobs.EndCurrentJob(JobCondition.Succeeded);
    }

    internal void DriverTick()
    {
        if (failConditions.Any(f => f()))
        {
            pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
            return;
        }
        toils[curToilIndex].tickAction?.Invoke();
        sustainer?.Maintain();
        if (--ticksLeftThisToil <= 0) ReadyForNextToil();
    }

    internal void EndSustainer()
    {
        sustainer?.End();
        sustainer = null;
    }
}

public class Pawn_JobTracker
{
    private readonly Pawn pawn;
    public Job curJob;
    public JobDriver curDriver;

    public Pawn_JobTracker(Pawn pawn) { this.pawn = pawn; }

    public void StartJob(Job newJob, JobCondition lastJobEndCondition = JobCondition.None)
    {
        EndCurrentJob(lastJobEndCondition);
        curJob = newJob;
        curDriver = (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
        curDriver.pawn = pawn;
        curDriver.job = newJob;
        if (curDriver.TryMakePreToilReservations(true)) curDriver.Start();
        else EndCurrentJob(JobCondition.Incompletable);
    }

    /// <summary>Ends the job with its sound and frees what the pawn reserved.</summary>
    public void EndCurrentJob(JobCondition condition)
    {
        if (curJob == null) return;
        Log.Message($"Job: {pawn.Label} ended {curJob.def.defName}: {condition}");
        curDriver.EndSustainer();
        foreach (Thing thing in pawn.Map.reservations.Where(r => r.Value == pawn).Select(r => r.Key).ToList()) pawn.Map.reservations.Remove(thing);
        curJob = null;
        curDriver = null;
    }

    public void JobTrackerTick() => curDriver?.DriverTick();
}
