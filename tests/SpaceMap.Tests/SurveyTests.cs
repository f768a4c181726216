/*
 * Covers surveys across scans: each scan saves one to the store, and a later scan diffs against an
 * earlier one. The headline, the folder deltas and the start page's history all come from that
 * diff. It also checks retention when saving straight through the store, and how an outcome picks
 * its baseline from earlier surveys. RefAt builds survey references in memory.
 */
using SpaceMap.Interop;
using SpaceMap.Models;

namespace SpaceMap.Tests;

public unsafe class SurveyTests
{
    const long Day = 86_400_000;
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    static string FileOf(SmSurveyRef r) => NativeStrings.Fixed(r.File, 1024);

    static SmSurveyRef RefAt(long scannedAtMs, string file = "")
    {
        var r = new SmSurveyRef();
        var bytes = NativeStrings.Utf8Z(file);
        // Copies the zero-terminated UTF-8 path into the fixed File buffer byte by byte.
        for (var i = 0; i < bytes.Length; i++) r.File[i] = bytes[i];
        r.Meta.ScannedAtUnixMs = scannedAtMs;
        return r;
    }

    // Sparse: the logical size grows without writing the bytes.
    static void Grow(string file, long bytes)
    {
        using var f = new FileStream(file, FileMode.OpenOrCreate);
        f.SetLength(bytes);
    }

    [Fact]
    public void SecondScanComparesWithTheFirstAndTheStartPageShowsIt()
    {
        Runtime.Start();
        using var dir = new TempDir();
        var root = dir.Make("Projects");
        dir.Make("Projects/notes.txt", 1000);
        // A name with the survey file's escape and its line break in it, loaded back as it was saved.
        const string media = "me\\dia\n";
        var big = Path.Combine(dir.Make($"Projects/{media}/raw"), "take.mov");
        Grow(big, 10_000_000);
        // Other grows past the headline's threshold, logs under it; small is under the survey's MinBytes.
        var other = dir.Make("Projects/Other/x.bin", 2_000_000);
        var logs = dir.Make("Projects/logs/a.log", 2_000_000);
        dir.Make("Projects/small/n.txt", 1000);
        var session = new ScanSession();
        Assert.True(session.Open(dir.Make("surveys")));
        var pump = new Pump();
        // Logical size mode makes the sparse files count at their set length, and the folder list
        // gives Projects its folder entry on the start page.
        var settings = new AppSettings { SizeMode = "logical", Folders = [root] };

        Assert.Equal(Phase.Done, pump.Scan(session, root, settings));
        using var first = session.TakeOutcome();
        Assert.True(File.Exists(FileOf(first.Current)));
        Assert.Empty(first.Earlier);

        // Growth between the scans is +400 MB, +200 MB and +2 MB, which makes the 602,000,000
        // total.
        Grow(big, 410_000_000);
        Grow(other, 202_000_000);
        Grow(logs, 4_000_000);
        Assert.Equal(Phase.Done, pump.Scan(session, root, settings));
        using var second = session.Outcome;
        // Baseline 0 is the first scan's survey.
        Assert.Equal(0, second.Baseline);
        Assert.Equal(first.Current.Meta.ScannedAtUnixMs, second.BeforeAtMs);
        SmHeadline h;
        Assert.Equal(0, Native.DiffHeadline(second.Diff, &h));
        Assert.Equal(602_000_000, h.Total);
        // The deepest folder that holds most of the growth, not its parent, and the biggest first.
        Assert.Equal($"since {Format.ShortDate(second.BeforeAtMs)}. Most of it is {media}/raw (+400 MB) and Other (+200 MB).",
            string.Concat(Format.HeadlineParts(h, 0).Select(p => p.Text)));
        var deltas = new SmDirDelta[Native.DiffDeltas(second.Diff, null, 0)];
        // Count first, then fill; the top delta is the media folder, with +400 MB and IsNew 0.
        fixed (SmDirDelta* p = deltas) Assert.Equal(3, Native.DiffDeltas(second.Diff, p, deltas.Length));
        var top = deltas[0];
        Assert.Equal((media, 400_000_000, 0), (NativeStrings.Fixed(top.Path, 1024), top.After - top.Before, top.IsNew));

        // compare-at finds a survey by its file's stem.
        Assert.Equal(0, second.IndexOfSurvey(Path.GetFileName(FileOf(first.Current))));
        Assert.Equal(-1, second.IndexOfSurvey("survey-none"));
        // A survey that cannot be loaded leaves the comparison as it was.
        var diff = second.Diff;
        // A reference to a file that does not exist, at index 1, gives CompareWith a survey it
        // cannot load.
        second.Earlier.Add(RefAt(1, Path.Combine(dir.Path, "gone")));
        Assert.Null(second.CompareWith(1));
        Assert.Equal((0, diff), (second.Baseline, second.Diff));

        var entry = session.ListVolumes(settings).Single(v => v.Folder);
        // The folder entry's history counts both surveys, and Mostly is raw, the base name of the
        // deepest folder that grew.
        Assert.Equal(("Projects", 2), (entry.Label, entry.History.SurveyCount));
        Assert.Equal(second.Current.Meta.ScannedAtUnixMs, entry.History.LastAtMs);
        Assert.Equal((602_000_000, first.Current.Meta.ScannedAtUnixMs, "raw"),
            (entry.History.Delta, entry.History.DeltaSinceMs, entry.History.Mostly));
        session.Close();
    }

    [Fact]
    public void RetentionKeepsTheNewestAndTheStoreClears()
    {
        Runtime.Start();
        using var dir = new TempDir();
        var root = dir.Make("Data");
        dir.Make("Data/a.bin", 2_000_000);
        var surveys = dir.Make("surveys");
        var session = new ScanSession();
        Assert.True(session.Open(surveys));
        Assert.Equal(Phase.Done, new Pump().Scan(session, root, new AppSettings()));
        using var o = session.TakeOutcome();
        // A second handle on the same survey folder, used directly so that each save can set its
        // own retention.
        var store = Native.StoreOpen(surveys);
        var key = NativeStrings.Utf8Z(root);

        long[] Save(long ageDays, SmSurveyRetention keep)
        {
            var meta = new SmSurveyMeta { ScannedAtUnixMs = Now - ageDays * Day, MinBytes = 1_048_576 };
            var survey = Native.SurveyFromTree(o.Tree, &meta);
            SmSurveyRef saved;
            Assert.Equal(0, Native.StoreSave(store, survey, &keep, &saved));
            Native.SurveyFree(survey);
            var refs = new SmSurveyRef[16];
            int n;
            fixed (byte* k = key) fixed (SmSurveyRef* p = refs) n = Native.StoreList(store, k, p, refs.Length);
            // Ages in whole days, rounded by adding half a day before dividing.
            return refs[..n].Select(r => (Now - r.Meta.ScannedAtUnixMs + Day / 2) / Day).ToArray();
        }

        // At most MaxPerRoot, the newest (the scan's own survey is 0 days old).
        var forever = new SmSurveyRetention { KeepForMs = -1, MaxPerRoot = 3, MinPerRoot = 2 };
        // Five saves plus the scan's own survey, with MaxPerRoot 3: only the newest three, 0, 10
        // and 20 days old, remain.
        foreach (var age in new long[] { 50, 40, 30, 20 }) Save(age, forever);
        Assert.Equal([0, 10, 20], Save(10, forever));
        // Older than KeepForMs goes, the just saved one too, but MinPerRoot stay whatever their age.
        Assert.Equal([0, 10], Save(40, new SmSurveyRetention { KeepForMs = Day, MaxPerRoot = 200, MinPerRoot = 2 }));
        // In the save just above, KeepForMs of one day drops the 40-day survey just saved and the
        // 20-day one, while MinPerRoot keeps 0 and 10. The store handle is then freed before the
        // session reads its own stats.
        Native.StoreFree(store);

        // Two surveys are left, so the stats see 2, and clearing empties the store down to zero
        // files and bytes.
        Assert.True(session.StoreStats(out var count, out var bytes));
        Assert.Equal(2, count);
        Assert.True(bytes > 0);
        Assert.True(session.StoreClear());
        Assert.True(session.StoreStats(out count, out bytes));
        Assert.Equal((0, 0), (count, bytes));
        session.Close();
    }

    [Fact]
    public void OneWeekAgoPicksTheNewestWeekOldSurveyElseFallsBack()
    {
        var o = new Outcome();
        o.Earlier.AddRange([RefAt(Now - 1 * Day), RefAt(Now - 3 * Day), RefAt(Now - 8 * Day), RefAt(Now - 10 * Day)]);
        // Earlier runs newest first. Index 2, 8 days old, is the newest one past a week, and 0
        // takes the newest outright.
        Assert.Equal(2, o.PickBaseline(1));
        Assert.Equal(0, o.PickBaseline(0));
        // None a week old: Outcome falls back on the oldest.
        o.Earlier.RemoveRange(2, 2);
        Assert.Equal(1, o.PickBaseline(1));
    }
}
