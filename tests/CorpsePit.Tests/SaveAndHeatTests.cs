// Jobs 10, 11 and 12: saving and loading a pit, the heat mod following the fire, and the DEV
// compatibility report with and without the heat mod.
using CorpsePit;
using RimWorld;
using Verse;
using Verse.Sound;
using Xunit;

public class SaveAndHeatTests
{
    [Fact]
    public void ABurningPitLoadsStillBurningAndFinishesItsBurn()
    {
        Game.Start();
        var pit = Game.Pit(2);
        Game.Colonist("Ann");
        pit.StartBurningJob();
        // 1000 of the 2500 burn ticks pass before saving, and the 1500 after loading finish the
        // burn, so the elapsed burn time survives the save.
        Game.Tick(1000);
        string inspect = pit.GetInspectString();
        List<string> draws = Game.Draw(pit);
        var loaded = Game.SaveAndLoadInANewGame();
        // The loaded pit reports and draws exactly as before, and its glow and fire sound are
        // running again.
        Assert.Equal(inspect, loaded.GetInspectString());
        Assert.Equal(draws, Game.Draw(loaded));
        Assert.True(loaded.GetComp<CompGlower>().Glows);
        Assert.Equal(SoundDefOf.FireBurning, Assert.Single(Sustainer.Playing).def);
        Assert.Equal("Ann", Assert.Single(Find.CurrentMap.things.OfType<Pawn>()).Label);
        Game.Tick(1500);
        Assert.Equal(0, loaded.GetCorpseCount());
        Assert.Empty(Sustainer.Playing);
    }

    [Fact]
    public void AnUnlitPitLoadsUnlitWithItsCorpsesAndFilter()
    {
        Game.Start();
        var pit = Game.Pit(2);
        // Turning off the Corpses category must survive the load, so the late corpse is refused.
        pit.GetStoreSettings().filter.SetAllow(ThingCategoryDefOf.Corpses, false);
        List<string> draws = Game.Draw(pit);
        var loaded = Game.SaveAndLoadInANewGame();
        Assert.False(loaded.IsCustomFireCurrentlyBurning || loaded.GetComp<CompGlower>().Glows);
        Assert.Empty(Sustainer.Playing);
        Assert.Equal(draws, Game.Draw(loaded));
        Assert.False(Game.Haul(loaded, Game.Corpse("Late")));
    }

    [Fact]
    public void TheHeatModsCompIsOnOnlyWhileItsOwnPitBurns()
    {
        Game.Start(heatMod: true);
        var pit = Game.Pit(1);
        // The heat mod's comp is found by its full type name, since the test code never names the
        // type.
        ThingComp heat = pit.AllComps.Single(c => c.GetType().FullName == "ProxyHeat.CompTemperatureSource");
        Assert.Equal("heat off", heat.CompInspectStringExtra());
        pit.StartBurningJob();
        Assert.Equal("heat on: 30 degrees over 29 cells", heat.CompInspectStringExtra());
        // A second pit spawned unlit gets its own comp, which stays off while the first pit's comp
        // stays on. Each comp follows only its own pit's fire.
        var unlit = (ThingWithComps)GenSpawn.Spawn(ThingMaker.MakeThing(pit.def), new IntVec3(30, 0, 30), Find.CurrentMap);
        Assert.Equal("heat off", unlit.AllComps.Single(c => c.GetType() == heat.GetType()).CompInspectStringExtra());
        Assert.Equal("heat on: 30 degrees over 29 cells", heat.CompInspectStringExtra());
        // 2500 ticks end the burn, and the comp turns off with it.
        Game.Tick(2500);
        Assert.Equal("heat off", heat.CompInspectStringExtra());
    }

    [Fact]
    public void TheDevReportFindsTheHeatCompAndLogsItsConfig()
    {
        Game.Start(heatMod: true);
        var pit = Game.Pit();
        Prefs.DevMode = true;
        Game.Click(pit, "DEV: Log compatibility");
        // With DevMode on, the DEV gizmo logs whether the pit has the comp, along with the comp's
        // config values.
        Assert.Contains("[CorpsePit] corpse pit has ProxyHeat comp: True", Log.Lines);
        Assert.Contains("[CorpsePit] ProxyHeat Config - Radius: 3, TempOutcome: 30, MaxTemp: 50, SmeltRadius: 3", Log.Lines);
        Assert.True(ModCompatibilityDebugger.IsProxyHeatWorkingOn(pit));
    }

    [Fact]
    public void WithoutTheHeatModTheReportFindsNoneAndNothingFails()
    {
        Game.Start();
        var pit = Game.Pit(1);
        Prefs.DevMode = true;
        pit.StartBurningJob();
        // The pit burns out before the report, so both the burn and the report run without the
        // heat mod. Not one warning or error line may appear anywhere in the log.
        Game.Tick(2500);
        Game.Click(pit, "DEV: Log compatibility");
        Assert.Contains("[CorpsePit] ProxyHeat mod loaded: False", Log.Lines);
        Assert.Contains("[CorpsePit] corpse pit has ProxyHeat comp: False", Log.Lines);
        Assert.False(ModCompatibilityDebugger.IsProxyHeatCompatible() || ModCompatibilityDebugger.IsProxyHeatWorkingOn(pit));
        Assert.DoesNotContain(Log.Lines, l => l.StartsWith("Warning") || l.StartsWith("Error"));
    }
}
