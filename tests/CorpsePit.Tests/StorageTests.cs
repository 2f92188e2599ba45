// Jobs 1 to 6 and the corpses' half of 9: loading the mod, building a pit, storing, inspecting,
// the contents tab, ejecting and drawing the stored corpses.
using System.Globalization;
using System.Text.RegularExpressions;
using CorpsePit;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

public class StorageTests
{
    [Fact]
    public void LoadingTheModFolderLoadsItsModDefsStringsAndTextures()
    {
        Game.Start();
        // Assert.Single also requires that exactly one CorpsePitMod handle is loaded, not merely
        // at least one.
        Assert.Equal("CorpsePit.Mod", Assert.Single(LoadedModManager.ModHandles.OfType<CorpsePitMod>()).Content.PackageId);
        var def = Assert.IsType<ThingDef_CorpsePit>(DefDatabase<ThingDef>.GetNamed("CorpsePit"));
        Assert.Equal(typeof(Building_CorpsePit), def.thingClass);
        // Assert.Equal compares the sequences element by element, so the comp property classes
        // must appear in this order as well as be present.
        Assert.Equal(new[] { typeof(CompProperties_CorpsePit), typeof(CompProperties_CorpsePitFireOverlay), typeof(CompProperties_CorpsePitGlower) }, def.comps.Select(c => c.GetType()));
        Assert.Equal(new[] { typeof(ITab_Storage), typeof(ITab_CorpsePit_Contents) }, def.inspectorTabs);
        Assert.Equal(typeof(JobDriver_StartCorpsePitFire), DefDatabase<JobDef>.GetNamed("CorpsePit_StartFire").driverClass);
        Assert.Equal(typeof(JobDriver_FillCorpsePit), DefDatabase<JobDef>.GetNamed("CorpsePit_FillIn").driverClass);
        Assert.Equal(("Contents", "Corpses"), ("TabCorpsePitContents".Translate(), "ContainedCorpses".Translate()));
        Assert.NotNull(ExtTexture.FillInPit);
        Assert.NotNull(ContentFinder<Texture2D>.Get(def.commandIcons.startBurning));
        // Loading must write nothing to the log; the version line checked in the next test appears
        // only once a pit is built.
        Assert.Empty(Log.Lines);
    }

    [Fact]
    public void ABuiltPitAllowsCorpsesHasTheDefsCompsAndLogsItsVersion()
    {
        Game.Start();
        var pit = Game.Pit();
        Assert.True(pit.GetStoreSettings().AllowedToAccept(Game.Corpse("Ann")));
        Assert.Equal(new[] { typeof(CompCorpsePit), typeof(CompCorpsePitFireOverlay), typeof(CompCorpsePitGlower) }, pit.AllComps.Select(c => c.GetType()));
        Assert.Equal(new[] { "[CorpsePit] Loading CORPSEPIT mod v1.6 configuration" }, Log.Lines);
        // A def with destroyable set to false checks that Destroy leaves such a thing in place
        // instead of marking it destroyed.
        Thing rock = GenSpawn.Spawn(ThingMaker.MakeThing(new ThingDef { defName = "Rock", destroyable = false }), new IntVec3(5, 0, 5), Find.CurrentMap);
        rock.Destroy();
        Assert.False(rock.Destroyed);
    }

    [Fact]
    public void ThePitStoresCorpsesUpToItsCapAndBloodFallsAroundIt()
    {
        Game.Start();
        var pit = Game.Pit(10);
        // The pit already holds its ten corpses, so an eleventh haul is refused and the count
        // stays at the cap.
        Assert.False(Game.Haul(pit, Game.Corpse("Extra")));
        Assert.Equal(10, pit.GetCorpseCount());
        // Ten corpses, each with a 70% chance of blood: none at all would happen once in 170,000 runs.
        var blood = Find.CurrentMap.things.Where(t => t.def == ThingDefOf.Filth_Blood).ToList();
        Assert.NotEmpty(blood);
        // The pit sits on cell (20, 20); a Chebyshev distance of exactly 1 means every blood splat
        // lands in the ring of eight cells touching it, never on the pit itself.
        Assert.All(blood, b => Assert.Equal(1, Math.Max(Math.Abs(b.Position.x - 20), Math.Abs(b.Position.z - 20))));
    }

    [Fact]
    public void ThePitRefusesItemsAndCorpsesItsFilterDisallows()
    {
        Game.Start();
        var pit = Game.Pit();
        // Steel is refused even while the default filter is in place, before corpses are
        // disallowed below.
        Assert.False(pit.TryAcceptThing(ThingMaker.MakeThing(ThingDefOf.Steel)));
        pit.GetStoreSettings().filter.SetAllow(ThingCategoryDefOf.Corpses, false);
        Assert.False(Game.Haul(pit, Game.Corpse("Ann")));
        Assert.Equal(0, pit.GetCorpseCount());
    }

    [Fact]
    public void InspectingThePitCountsItsCorpses()
    {
        Game.Start();
        // The count line is preceded by a newline, so the string starts with it.
        Assert.Equal("\nCorpses: 2/10", Game.Pit(2).GetInspectString());
    }

    [Fact]
    public void TheContentsTabListsOnlyCorpsesAndRemovesOneBesideThePit()
    {
        Game.Start();
        var pit = Game.Pit(2);
        // Steel is put straight into the holder, past TryAcceptThing, so the tab itself must leave
        // out anything that is not a corpse.
        pit.GetDirectlyHeldThings().TryAdd(ThingMaker.MakeThing(ThingDefOf.Steel));
        Find.Selected = pit;
        var tab = new ITab_CorpsePit_Contents();
        Assert.Equal(new[] { "corpse of C0", "corpse of C1" }, tab.container.Select(t => t.Label));
        Thing removed = tab.container[0];
        tab.OnDropThing(removed);
        // A corpse taken out through the tab lands two cells from the pit, one ring beyond where
        // blood falls.
        Assert.Equal(2, Math.Max(Math.Abs(removed.Position.x - 20), Math.Abs(removed.Position.z - 20)));
        Assert.Equal(new[] { "corpse of C1" }, tab.container.Select(t => t.Label));
        // The removed corpse's draw entry is saved until the 250-tick check prunes it.
        Assert.Equal(2, SavedCorpseEntries());
        Game.Tick(250);
        Assert.Equal(1, SavedCorpseEntries());
    }

    [Fact]
    public void EjectingPutsOneOrAllCorpsesBackOnTheMap()
    {
        Game.Start();
        var pit = Game.Pit(3);
        Corpse first = pit.Corpse;
        pit.EjectCorpse(first);
        Assert.True(first.Spawned);
        Assert.EndsWith("Corpses: 2/10", pit.GetInspectString());
        pit.EjectContents();
        Assert.EndsWith("Corpses: 0/10", pit.GetInspectString());
        // All three corpses, the one ejected singly and the two ejected together, must lie on
        // cells outside the pit's footprint.
        Assert.Equal(3, Find.CurrentMap.things.OfType<Corpse>().Count(c => !pit.Occupies(c.Position)));
    }

    [Fact]
    public void StoredCorpsesAreDrawnInsideThePitAtTheirOwnOffsetAndTilt()
    {
        Game.Start();
        var pit = Game.Pit(3);
        List<string> draws = Game.Draw(pit);
        // A second draw gives the same lines, so each corpse keeps one offset and tilt rather than
        // getting new ones every frame.
        Assert.Equal(draws, Game.Draw(pit));
        Assert.Equal("Draw: corpse pit at (20.5, 0, 20.5)", draws[0]);
        Assert.Equal(3, draws.Count(l => l.StartsWith("Draw: corpse of")));
        foreach (string line in draws.Skip(1))
        {
            // The numbers after " at " are read as x, y, z and then the tilt angle, with the
            // invariant culture so that '.' is always the decimal point.
            float[] n = Regex.Matches(line.Substring(line.IndexOf(" at ")), @"-?[\d.]+").Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();
            // The allowed area is centred 0.3 above the pit's centre on z; for example, a corpse
            // drawn at (21.0, 0, 21.3) gives dx 0.5 and dz 0.5, a squared distance of 0.5, inside
            // 1.44.
            float dx = n[0] - 20.5f, dz = n[2] - 20.5f - 0.3f;
            // The 0.001 allows for float rounding at the edge of the 1.2 radius.
            Assert.True(dx * dx + dz * dz <= 1.2f * 1.2f + 0.001f, line);
            Assert.InRange(n[3], -45f, 45f);
        }
    }

    /// <summary>
    /// Counts saved draw entries by saving the game to a temporary file and counting the children
    /// of its single "corpses" element, then deleting the file.
    /// </summary>
    private static int SavedCorpseEntries()
    {
        string file = Path.GetTempFileName();
        GameDataSaveLoader.SaveGame(file);
        int count = System.Xml.Linq.XElement.Load(file).Descendants("corpses").Single().Elements().Count();
        File.Delete(file);
        return count;
    }
}
