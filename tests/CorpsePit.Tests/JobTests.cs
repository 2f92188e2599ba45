// Jobs 7, 8 and the fire's half of 9: the gizmos, a colonist lighting the pit and its burn, a
// colonist filling it in, and the fire overlay.
using CorpsePit;
using RimWorld;
using Verse;
using Verse.AI;
using Verse.Sound;
using Xunit;

public class JobTests
{
    [Fact]
    public void FireAndFillGizmosNeedACorpseAndNoFireAndTheDevOneNeedsDevMode()
    {
        Game.Start();
        var pit = Game.Pit();
        Assert.Empty(Game.Gizmos(pit));
        Game.Haul(pit, Game.Corpse("Ann"));
        // One corpse makes both gizmos appear, in this order. Once the pit burns, only the DEV
        // gizmo stays, and only while DevMode is on.
        Assert.Equal(new[] { "Start Fire", "Fill in Pit" }, Game.Gizmos(pit));
        Assert.All(pit.GetGizmos().Cast<Command_Action>(), g => Assert.NotNull(g.icon));
        Prefs.DevMode = true;
        pit.StartBurningJob();
        Assert.Equal(new[] { "DEV: Log compatibility" }, Game.Gizmos(pit));
    }

    [Fact]
    public void AColonistLightsThePitAndItsCorpsesBurnAway()
    {
        Game.Start();
        var pit = Game.Pit(2);
        Pawn ann = Game.Colonist("Ann");
        Game.Click(pit, "Start Fire");
        Assert.Equal(new[] { "Message (NeutralEvent): A colonist will start the fire in the corpse pit." }, Game.Lines("Message"));
        Assert.Equal(pit.InteractionCell, ann.Position);
        // The colonist's job lights the pit after exactly 300 ticks: the pit is not lit at 299 but
        // is lit at 300, and by then the job is over.
        Game.Tick(299);
        Assert.False(pit.IsCustomFireCurrentlyBurning);
        Game.Tick(1);
        Assert.True(pit.IsCustomFireCurrentlyBurning);
        Assert.Null(ann.jobs.curJob);
        Assert.Equal(3, Game.Lines("Effect: ConstructMetal").Count);
        Assert.True(pit.GetComp<CompGlower>().Glows);
        Assert.Empty(Game.Gizmos(pit));
        // The burn began at tick 300, so TicksGame is now 800 and the sustainer was maintained on
        // this very tick. 500 of 2500 burn ticks is 20%, and the 2000 ticks left are 0.80 hours at
        // 2500 ticks an hour. Replace drops the space that some cultures put before %.
        Game.Tick(500);
        Sustainer fire = Assert.Single(Sustainer.Playing);
        Assert.Equal((SoundDefOf.FireBurning, 800), (fire.def, fire.lastMaintainTick));
        Assert.EndsWith("Corpses: 2/10\nBurning progress: 20%\nTime remaining: 0.80 hours", pit.GetInspectString().Replace(" %", "%"));
        // 500 + 1999 = 2499 burn ticks still leave both corpses. The 2500th tick removes them,
        // turns the glower off and ends the fire sound.
        Game.Tick(1999);
        Assert.Equal(2, pit.GetCorpseCount());
        Game.Tick(1);
        Assert.Equal(0, pit.GetCorpseCount());
        Assert.False(pit.GetComp<CompGlower>().Glows);
        Assert.Empty(Sustainer.Playing);
        Assert.Contains("Sound: FireBurning ended", Log.Lines);
    }

    [Fact]
    public void WithNoFitColonistTheGizmosOnlySayNo()
    {
        Game.Start();
        var pit = Game.Pit(1);
        Game.Click(pit, "Start Fire");
        // The first click comes with no colonist at all. The next two come with one downed
        // colonist and one lacking Manipulation, and neither counts as available.
        Pawn downed = Game.Colonist("Bob"), armless = Game.Colonist("Cy");
        downed.Downed = true;
        armless.health.capacities.lost.Add(PawnCapacityDefOf.Manipulation.defName);
        Game.Click(pit, "Start Fire");
        Game.Click(pit, "Fill in Pit");
        Assert.Equal(new[] { "start the fire.", "start the fire.", "fill in the pit." },
            Game.Lines("Message (RejectInput): No available colonist to ").Select(l => l.Split(" to ")[1]));
        Assert.Null(downed.jobs.curJob ?? armless.jobs.curJob);
    }

    [Fact]
    public void AColonistFillsInThePitAndItVanishesWithItsCorpses()
    {
        Game.Start();
        var pit = Game.Pit(2);
        List<Thing> corpses = pit.GetDirectlyHeldThings().ToList();
        Pawn ann = Game.Colonist("Ann"), bob = Game.Colonist("Bob");
        Game.Click(pit, "Fill in Pit");
        Assert.Equal(new[] { "Message (NeutralEvent): A colonist will fill in the corpse pit." }, Game.Lines("Message"));
        // A second fill-in job on the same pit, given straight to Bob while Ann's job runs, does
        // not start.
        bob.jobs.StartJob(JobMaker.MakeJob(DefDatabase<JobDef>.GetNamed("CorpsePit_FillIn"), pit));
        Assert.Null(bob.jobs.curJob);
        // Filling takes 600 ticks. When it ends, the pit despawns and every corpse it held is
        // destroyed with it.
        Game.Tick(599);
        Assert.True(pit.Spawned);
        Game.Tick(1);
        Assert.False(pit.Spawned);
        Assert.All(corpses, c => Assert.True(c.Destroyed));
        Assert.Equal(6, Game.Lines("Effect: ConstructDirt").Count);
        Assert.Contains("Effect: ImpactSmallDustCloud at (20, 0, 20)", Log.Lines);
        Assert.Contains("Sound: PitBurrow_Collapse played at (20, 0, 20)", Log.Lines);
        Assert.Null(ann.jobs.curJob);
    }

    [Fact]
    public void FillingEndsUnfilledWhenThePitIsGoneFirst()
    {
        Game.Start();
        var pit = Game.Pit(1);
        Pawn ann = Game.Colonist("Ann");
        Game.Click(pit, "Fill in Pit");
        Game.Tick(100);
        // Destroying the pit 100 ticks into the fill ends Ann's job as Incompletable on the next
        // tick, without the collapse effects.
        pit.Destroy();
        Game.Tick(1);
        Assert.Contains("Job: Ann ended CorpsePit_FillIn: Incompletable", Log.Lines);
        Assert.Empty(Game.Lines("Effect: ImpactSmallDustCloud"));
        Assert.Null(ann.jobs.curJob);
    }

    [Fact]
    public void TheFireIsDrawnAboveThePitOnlyWhileItBurns()
    {
        Game.Start();
        var pit = Game.Pit(1);
        Assert.DoesNotContain(Game.Draw(pit), l => l.StartsWith("Draw: Fire"));
        pit.StartBurningJob();
        Game.Tick(1);
        // StartBurningJob lights the pit at once, with no colonist needed. The fire overlay is
        // drawn at the pit's centre, where x and z are 20.5.
        Assert.Contains("Draw: Fire at (20.5, 0.03846154, 20.5)", Game.Draw(pit));
        // 2500 ticks is the whole burn, so the overlay is gone afterwards.
        Game.Tick(2500);
        Assert.DoesNotContain(Game.Draw(pit), l => l.StartsWith("Draw: Fire"));
    }
}
