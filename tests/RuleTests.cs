/*
 * Checks the plug-in's rule functions directly, with hand-made arguments and records and no game
 * or host around them.
 */
using System.Linq;
using SolreTec.QuietMap;
using Xunit;
using Record = SolreTec.QuietMap.Record;

/// <summary>
/// The rules that the jobs rest on.
/// </summary>
public sealed class RuleTests
{
    [Fact]
    public void ShowHidesDeletedGonePortalsAndInteriorsSeenFromOutside()
    {
        Assert.True(Policy.Show("Portal", true, false, false, false)); Assert.False(Policy.Show("Portal", false, false, false, false));
        Assert.True(Policy.Show("Landmark", false, false, false, false)); Assert.False(Policy.Show("Landmark", true, true, false, false));
        // The two dungeon cases differ only in the last argument, which alone turns the pin back
        // on.
        Assert.False(Policy.Show("Dungeon", true, false, true, false)); Assert.True(Policy.Show("Dungeon", true, false, true, true));
    }

    [Fact]
    public void OnlyThreeMissesInALoadedZoneMeanDestroyed()
    {
        // Three misses count and two do not, and each of the other two flags vetoes the result
        // even at five misses.
        Assert.True(Policy.MissingMeansDestroyed(true, true, false, 3)); Assert.False(Policy.MissingMeansDestroyed(true, true, false, 2));
        Assert.False(Policy.MissingMeansDestroyed(false, true, false, 5)); Assert.False(Policy.MissingMeansDestroyed(true, true, true, 5));
    }

    [Fact]
    public void EnteringNeedsTheInteriorOrTheRadiusAroundAndAbove()
    {
        // 2 rises to 5, while 12 stays 12.
        Assert.Equal(5f, LandmarkPolicy.EnterRadius(2f)); Assert.Equal(12f, LandmarkPolicy.EnterRadius(12f));
        Assert.True(LandmarkPolicy.Entered(true, true, true, 900f, 5f, 5000f)); Assert.False(LandmarkPolicy.Entered(true, true, false, 0f, 5f, 5000f));
        Assert.False(LandmarkPolicy.Entered(true, false, false, 0f, 5f, 0f));
        // Against radius 5, a fourth argument of 25 (five squared) passes and 26 fails.
        Assert.True(LandmarkPolicy.Entered(false, false, false, 25f, 5f, -5f)); Assert.False(LandmarkPolicy.Entered(false, false, false, 26f, 5f, 0f));
        Assert.False(LandmarkPolicy.Entered(false, false, false, 0f, 5f, 6f)); Assert.False(LandmarkPolicy.Entered(false, true, true, 0f, 5f, 0f));
    }

    [Fact]
    public void GroupsJoinTheFirstOfTheSameKindAndNameWithinFiveUnits()
    {
        Record R(string key, string kind, string name, float x) => new Record { Key = key, Kind = kind, Name = name, X = x };
        // b and d are 4 apart and join under b; e lies 9 from b, so it starts its own group, and c
        // and a differ from them in kind or name.
        var groups = ResourceGrouping.Build(new[] { R("d", "Landmark", "Cave", 4f), R("b", "Landmark", "Cave", 0f), R("c", "Portal", "Cave", 1f), R("a", "Landmark", "Hut", 0f), R("e", "Landmark", "Cave", 9f) });
        Assert.Equal(new[] { "a", "b", "c", "e" }, groups.Keys.OrderBy(k => k));
        Assert.Equal(new[] { "b", "d" }, groups["b"].Select(r => r.Key));
    }

    [Fact]
    public void MigrationReadsPortalsAndKnownPlacesAndSkipsTheRest()
    {
        // The key uses only x and z, and a blank label gives the name Portal.
        Record portal = Migration.Read("portal\t2\t10.5\t31\t-7.25\t1\tD\t1200.5\t \tportal\t");
        Assert.Equal(("legacy:portal:10.5:-7.25", "Portal", "Portal", "portal", 10.5f, -7.25f, true, true), (portal.Key, portal.Kind, portal.Name, portal.Prefab, portal.X, portal.Z, portal.Available, portal.Deleted));
        Record dungeon = Migration.Read("place:TrollCave02\t2\t1\t2\t3\t1\tCE\t0\tx\ticon\t");
        Assert.Equal(("Dungeon", "TrollCave02", true, "emptied"), (dungeon.Kind, dungeon.Prefab, dungeon.Visited, dungeon.CompletionReason));
        Record trader = Migration.Read("place:Hildir_camp\t2\t1\t2\t3\t1\t\t0\tx\ticon\t");
        Assert.Equal(("Landmark", "Hildir", false), (trader.Kind, trader.Name, trader.Visited));
        // Unlisted places, ores, the header, a line with fewer fields and a comma decimal all give
        // null.
        Assert.Null(Migration.Read("place:Meadows_Farm\t2\t1\t2\t3\t1\t\t0\tx\ticon\t")); Assert.Null(Migration.Read("ore:copper\t2\t1\t2\t3\t1\t\t0\tx\ticon\t"));
        Assert.Null(Migration.Read("# type\tbiome\tx\ty\tz\tcount\tflags\ttime\tlabel\ticon\t")); Assert.Null(Migration.Read("portal\t2\t1\t2\t3\t1\t\t0\tx"));
        Assert.Null(Migration.Read("portal\t2\t1,5\t2\t3\t1\t\t0\tx\ticon\t"));
    }
}
