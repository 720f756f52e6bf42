/*
 * Plays whole sessions through Host.Run against a fresh temporary configuration directory and
 * checks what the plug-in logged, what the map printed and the files left in that directory. Each
 * Play builds a new host, so a second Play in one test is a restart that reads what the first left
 * behind. Output is captured by swapping Console.Out, and every map printout begins with "map:",
 * so splitting on it gives one part per map command, with part 0 holding what came before the
 * first. Scripts written as iterators run their assertions between lines, after the line before
 * them has been played.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using SolreTec.QuietMap;
using Xunit;

// The plug-in and the stand-in game hold static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One test a job of jobs.md, played through the start's host as a script; each closes the game at its end.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Each test gets a fresh directory, since xUnit builds a new instance for each test; Dispose
    /// deletes it with everything inside.
    /// </summary>
    private readonly string config = Directory.CreateTempSubdirectory("quietmap").FullName;
    /// <summary>
    /// 42 and 7 are the world id and player id set by Start.
    /// </summary>
    private string SavePath => Path.Combine(config, "QuietMap", "42-7.json");
    private static readonly string[] Start = { "world Midgard 42", "player 7 ann" };
    public void Dispose() => Directory.Delete(config, true);
    /// <summary>
    /// Plays the lines and returns what the plug-in logged and the host printed.
    /// </summary>
    private string Play(IEnumerable<string> lines)
    {
        // Both the plug-in log and the host write to the console, so one redirection catches both;
        // the finally restores it even when a script's assertion throws.
        StringWriter output = new StringWriter(); TextWriter console = Console.Out; Console.SetOut(output);
        try { new Host(config).Run(lines); } finally { Console.SetOut(console); }
        return output.ToString();
    }
    /// <summary>
    /// Prefixes Start; the other overload takes the lines as given, so a test can put lines before
    /// the world.
    /// </summary>
    private string Play(params string[] lines) => Play(Start.Concat(lines));
    /// <summary>
    /// Trim drops the carriage return left by splitting on \n alone when lines end in \r\n.
    /// </summary>
    private static string[] Pins(string output) => output.Split('\n').Where(l => l.StartsWith("pin ")).Select(l => l.Trim()).ToArray();

    [Fact]
    public void LoadStaysInactiveBesideAnotherTrackerElseGetsReady()
    {
        // The plugin line comes first, since the host creates the plug-in at the first other
        // command.
        string inactive = Play(new[] { "plugin com.oathorse.DWMP" }.Concat(Start).Append("portal 1 10 0 10 Home").Append("wait 3").Append("map"));
        Assert.Contains("inactive to prevent duplicate pins", inactive);
        Assert.Empty(Pins(inactive)); Assert.False(Directory.Exists(Path.Combine(config, "QuietMap")));
        // A second host clears the loaded plug-in list, so this run has no other tracker and the
        // plug-in gets ready.
        string ready = Play("portal 1 10 0 10 Home", "wait 1", "map");
        Assert.Contains("landmark mode ready", ready); Assert.Contains("pin 'Home' Icon4", ready);
    }

    [Fact]
    public void SessionSavesOnTimerMapSaveAndCloseThenLoadsBack()
    {
        IEnumerable<string> Script()
        {
            foreach (string line in Start) yield return line;
            // This assertion runs only when Run asks for the next line, after "wait 1" has played:
            // there is no save after one second, but there is one after ten more.
            yield return "portal 1 10 0 10 Home"; yield return "wait 1"; Assert.False(File.Exists(SavePath));
            yield return "wait 10"; Assert.Contains("\"Home\"", File.ReadAllText(SavePath));
            yield return "location StartTemple 0 0 60 10"; yield return "wait 2"; yield return "save";
            // The backup holds the save as it was before this save, so it lacks what was just
            // added.
            Assert.Contains("Sacrificial Stones", File.ReadAllText(SavePath)); Assert.DoesNotContain("Sacrificial Stones", File.ReadAllText(SavePath + ".bak"));
            yield return "rename 1 Gate";
        }
        Play(Script());
        // Rename is the last line, so only the save made on closing can hold Gate.
        Assert.Contains("\"Gate\"", File.ReadAllText(SavePath));
        string next = Play("wait 0.5", "map");
        Assert.Contains("loaded 2 known markers for world/character 42-7", next); Assert.Contains("pin 'Gate' Icon4", next);
    }

    [Fact]
    public void SaveOfAnotherVersionIsReportedOnceLeftAloneAndPausesTracking()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SavePath)); File.WriteAllText(SavePath, "{\"Version\":2,\"Records\":[]}");
        // Logging a second character in and the first one back again still reports the load only
        // once.
        string output = Play("portal 1 10 0 10 Home", "wait 3", "player 8 bo", "player 7 ann", "wait 1", "map");
        Assert.Single(output.Split('\n'), l => l.Contains("Quiet Map load:"));
        Assert.Empty(Pins(output)); Assert.Equal("{\"Version\":2,\"Records\":[]}", File.ReadAllText(SavePath));
    }

    [Fact]
    public void ImportTakesTheFormerTrackersMarkersAndLivePlacesTakeThemOver()
    {
        string file = Path.Combine(config, "DigiAutoMapPins", "Midgard-42.ann.txt"); Directory.CreateDirectory(Path.GetDirectoryName(file));
        // A header plus four entries: a portal, two known dungeons and an ore, of which the import
        // takes three.
        File.WriteAllText(file, "# type\tbiome\tx\ty\tz\nportal\t1\t10.5\t0\t10\t1\t\t90\tHome\t\t\nplace:Crypt2\t1\t40\t0\t40\t1\tC\t90\t\t\t\nplace:TrollCave02\t1\t80\t0\t-20\t1\tD\t90\t\t\t\nore:copper\t1\t5\t0\t5\t1\t\t90\t\t\t\n");
        string output = Play("portal 1 10 0 10 Home", "location Crypt2 40 0 40 10 interior", "wait 1", "map");
        Assert.Contains("Imported 3 known portal/dungeon markers", output); Assert.True(File.Exists(file));
        string[] pins = Pins(output);
        // The imported portal at 10.5 10 and the live one at 10 10 end up as one pin at the live
        // place.
        Assert.Single(pins, p => p.StartsWith("pin 'Home' Icon4 at 10 10"));
        Assert.Single(pins, p => p.StartsWith("pin 'Burial Chambers' Icon3 at 40 40 checked=True"));
        Assert.Equal(2, pins.Length);
    }

    [Fact]
    public void PortalPinsFollowTagRenameAndDestructionAndTakeOverTheOwnPin()
    {
        // Portal 2 has no tag and portal 3 lies at 300 300; the map after "destroy 2" comes
        // without a wait.
        string output = Play("pin Icon4 10 10 Home", "portal 1 10 0 10 Home", "portal 2 30 0 30", "portal 3 300 0 300 Far", "wait 1", "map",
            "rename 2 Gate", "wait 0.5", "map", "destroy 2", "map");
        string[] maps = output.Split("map:");
        // The player's own Home pin at the portal is taken over and no longer saved by the game,
        // and a copy of the game's map data is kept beside the save.
        Assert.Single(Pins(maps[1]), p => p.StartsWith("pin 'Home' Icon4 at 10 10 checked=False saved=False"));
        Assert.True(File.Exists(SavePath + ".native-map-before-portals.bin"));
        Assert.Contains("pin 'Portal' Icon4 at 30 30", maps[1]); Assert.DoesNotContain("'Far'", output);
        Assert.Contains("pin 'Gate' Icon4 at 30 30", maps[2]); Assert.DoesNotContain("'Portal'", maps[2]);
        Assert.DoesNotContain("'Gate'", maps[3]); Assert.Contains("'Home'", maps[3]);
    }

    [Fact]
    public void PortalFoundMissingOnReturnGoesAfterThreeScans()
    {
        // The first session records a portal that the second session never places, so the second
        // session finds it missing where it was seen.
        Play("portal 1 10 0 10 Home", "wait 1");
        string[] maps = Play("wait 3", "map", "wait 2", "map").Split("map:");
        // The pin survives the first three seconds and is gone after two more.
        Assert.Contains("pin 'Home'", maps[1]); Assert.DoesNotContain("pin 'Home'", maps[2]);
    }

    [Fact]
    public void LandmarksGetOnePinOrBorrowTheGamesOrYieldToThePlayersOwn()
    {
        // The dungeon setting keeps its comma and space because set splits at the first = only;
        // the two player pins near Crypt2 and StartTemple take the place of those landmarks' pins.
        string output = Play("set Additional objects.Dungeon prefabs = Old_Ruin, Other", "location Vendor_BlackForest -40 0 -40 20 icon",
            "location Crypt2 40 0 40 10 interior", "pin Icon3 40 40  burial chambers ", "location StartTemple 0 0 60 10", "pin Icon0 5 60 camp",
            "location MWL_StoneCircle1 -60 0 30", "location Old_Ruin 10 0 -50", "location Some_Hut 20 0 -20", "location TrollCave02 300 0 300",
            "wait 1", "enter Crypt2", "map");
        string[] pins = Pins(output);
        // Each name is the text between the first two quotes, sorted ordinally, so the empty name
        // of the vendor location placed with an icon comes first.
        Assert.Equal(new[] { "", "Old Ruin", "Stone Circle", "burial chambers", "camp" }, pins.Select(p => p.Split('\'')[1]).Order(StringComparer.Ordinal));
        // Entering Crypt2 checks the player's own pin there.
        Assert.Contains(pins, p => p.StartsWith("pin 'burial chambers' Icon3 at 40 40 checked=True"));
    }

    [Fact]
    public void VisitedLocationsAreCrossedOffButNotServicesOrWhenTurnedOff()
    {
        // Height 5000 over the troll cave counts as inside it, 0 0 -40 is the vendor, and 60 0 3
        // lies 3 units from StartTemple, within its radius of 10.
        string output = Play("location Crypt2 40 0 40 10 interior", "location TrollCave02 -40 0 40 10 interior", "location Vendor_BlackForest 0 0 -40 10",
            "location StartTemple 60 0 0 10", "location Eikthyrnir -60 0 0 10", "wait 1", "enter Crypt2", "map",
            "move -40 5000 40", "wait 2", "move 0 0 -40", "wait 2", "move 60 0 3", "wait 2", "map",
            "set Tracking.Cross off visited locations = false", "move -60 0 0", "wait 2", "map");
        string[] maps = output.Split("map:");
        Assert.Contains("'Burial Chambers' Icon3 at 40 40 checked=True", maps[1]); Assert.Contains("'Troll Cave' Icon3 at -40 40 checked=False", maps[1]);
        Assert.Contains("'Troll Cave' Icon3 at -40 40 checked=True", maps[2]); Assert.Contains("'Haldor' Icon3 at 0 -40 checked=False", maps[2]);
        // Eikthyr is visited only after the setting is turned off, so it stays unchecked.
        Assert.Contains("'Sacrificial Stones' Icon3 at 60 0 checked=True", maps[2]); Assert.Contains("'Eikthyr' Icon3 at -60 0 checked=False", maps[3]);
    }

    [Fact]
    public void ThePlayersDeletionsAndChecksAreKeptAcrossReloads()
    {
        // remove takes the first pin named Home, the one at 10 10, and check marks Sacrificial
        // Stones before the session saves on closing.
        Play("portal 1 10 0 10 Home", "portal 2 50 0 50 Home", "location StartTemple 0 0 60 10", "wait 1", "remove Home", "check Sacrificial Stones", "wait 1");
        string[] maps = Play("portal 1 10 0 10 Home", "portal 2 50 0 50 Home", "location StartTemple 0 0 60 10", "wait 1", "map", "use 1", "map").Split("map:");
        Assert.Contains("pin 'Sacrificial Stones' Icon3 at 0 60 checked=True", maps[1]); Assert.Contains("pin 'Home' Icon4 at 50 50", maps[1]);
        // After the player uses portal 1, its pin at 10 10 is shown again.
        Assert.DoesNotContain("at 10 10", maps[1]); Assert.Contains("pin 'Home' Icon4 at 10 10", maps[2]);
    }

    [Fact]
    public void AppearanceFollowsTheScaleAndOpacitySettings()
    {
        string[] pins = Pins(Play("set Appearance.Portal icon scale = 1.2", "set Appearance.Boss and vendor icon scale = 1.4", "set Appearance.Visited pin opacity = 0.6",
            "portal 1 10 0 10 Home", "location Vendor_BlackForest -40 0 -40 20 icon", "location Crypt2 40 0 40 10 interior", "pin Boss 30 -30 Elder", "port 20 20 Harbor",
            "wait 1", "check Home", "enter Crypt2", "wait 1", "map"));
        // The player's Boss pin stays saved but takes the boss scale; of the checked pins only the
        // dungeon is dimmed to 0.6.
        Assert.Equal(new[] {
            "pin '' Icon3 at -40 -40 checked=False saved=False opacity=1 scale=0.7", "pin 'Burial Chambers' Icon3 at 40 40 checked=True saved=False opacity=0.6 scale=1.4",
            "pin 'Elder' Boss at 30 -30 checked=False saved=True opacity=1 scale=1.4", "pin 'Harbor' Icon3 at 20 20 checked=False saved=False opacity=1 scale=1.4",
            "pin 'Home' Icon4 at 10 10 checked=True saved=False opacity=1 scale=1.2" }, pins.Order());
    }

    [Fact]
    public void SettingsTurnPinsOffAndOnWhileRunning()
    {
        // Five maps: all on, portals off, dungeons off, everything off, and everything back on.
        string[] maps = Play("portal 1 10 0 10 Home", "location StartTemple 0 0 60 10 icon", "location Crypt2 40 0 40 10", "wait 1", "move 0 0 60", "wait 2", "map",
            "set Tracking.Portals = false", "wait 2", "map", "set Tracking.Portals = true", "set Tracking.Dungeons = false", "wait 2", "map",
            "set Tracking.Dungeons = true", "set General.Enabled = false", "wait 2", "map", "set General.Enabled = true", "wait 2", "map").Split("map:");
        // StartTemple's icon pin after the player has stood on it: checked, dimmed and shrunk.
        const string dimmed = "pin '' Icon3 at 0 60 checked=True saved=False opacity=0.4 scale=0.5";
        Assert.Contains(dimmed, maps[1]); Assert.Contains("'Home'", maps[1]); Assert.Contains("'Burial Chambers'", maps[1]);
        Assert.DoesNotContain("'Home'", maps[2]); Assert.Contains("'Burial Chambers'", maps[2]);
        Assert.Contains("'Home'", maps[3]); Assert.DoesNotContain("'Burial Chambers'", maps[3]); Assert.Contains("saved=False opacity=1 scale=0.5", maps[3]);
        // With the plug-in off no tracked pin is left, and a pin is shown at scale 2 and full
        // opacity.
        Assert.Contains("saved=False opacity=1 scale=2", maps[4]); Assert.DoesNotContain("'Burial Chambers'", maps[4]); Assert.DoesNotContain("'Home'", maps[4]);
        Assert.Contains(dimmed, maps[5]); Assert.Contains("'Home'", maps[5]); Assert.Contains("'Burial Chambers'", maps[5]);
    }

    [Fact]
    public void ClosingTheGameSavesAndRemovesThePatches()
    {
        // This assertion runs after "wait 1" has played, before Run closes the game.
        IEnumerable<string> Script() { foreach (string line in Start) yield return line; yield return "portal 1 10 0 10 Home"; yield return "wait 1"; Assert.True(Harmony.HasAnyPatches(Plugin.Guid)); }
        Play(Script());
        // After Play, closing has removed every patch and written the save.
        Assert.False(Harmony.HasAnyPatches(Plugin.Guid)); Assert.Contains("\"Home\"", File.ReadAllText(SavePath));
    }
}
