/*
 * Checks which folders the field guide marks, which folders clearing refuses as protected, how
 * marking folds nested picks together, and how a run trashes or deletes paths. Survey sets the
 * test's home, scans it (or a given root) into a fresh survey folder and returns the outcome. IdOf
 * and GuideMarks turn the outcome's numeric ids into relative paths, so assertions read as text.
 * The clearing calls go to the core through Native, and errors are read back through
 * NativeStrings.LastError.
 */
using SpaceMap.Interop;
using SpaceMap.Models;

namespace SpaceMap.Tests;

/// <summary>The field guide, the protected set and the clearing model, through ScanSession's
/// outcome, and trash and delete through ClearingRun.</summary>
public unsafe class ClearingTests
{
    // Scans the test's home as the program does (the guide and the protected set read the home).
    static Outcome Survey(TempDir home, bool developer, string root = "")
    {
        Runtime.Start();
        home.Home();
        // A fresh survey folder per call, so the scan has no earlier surveys to compare with; it
        // is removed when Survey returns, after the outcome has been taken.
        using var surveys = new TempDir();
        var session = new ScanSession();
        Assert.True(session.Open(surveys.Path));
        var phase = new Pump().Scan(session, root.Length > 0 ? root : home.Path, new AppSettings { IncludeDeveloperFolders = developer });
        // The session is closed before the phase is asserted, so a scan that did not finish still
        // leaves no session open.
        var outcome = session.TakeOutcome();
        session.Close();
        Assert.Equal(Phase.Done, phase);
        return outcome;
    }

    /// <summary>
    /// Ids run from 0 to Arrays.Length - 1; Single fails the test when no node, or more than one,
    /// has that path.
    /// </summary>
    static int IdOf(Outcome o, string rel) =>
        Enumerable.Range(0, o.Arrays.Length).Single(id => o.RelativePathOf(id) == rel);

    static string[] GuideMarks(Outcome o)
    {
        // Asks for the count first and then fills a buffer of exactly that size; the fill must
        // report the same count.
        var ids = new int[Native.MarksCount(o.Marks)];
        fixed (int* p = ids) Assert.Equal(ids.Length, Native.MarksIds(o.Marks, p, ids.Length));
        var marks = new List<string>();
        foreach (var id in ids)
        {
            SmGuideRuleInfo rule;
            Assert.Equal(0, Native.MarksRuleOf(o.Marks, id, &rule));
            marks.Add(o.RelativePathOf(id) + " " + NativeStrings.Fixed(rule.Id, 64));
        }
        // Sorted so the check does not depend on the order in which the core lists its marks.
        return marks.Order().ToArray();
    }

    [Fact]
    public void GuideMarksTheFolderItselfAndDeveloperFoldersOnlyWhenAsked()
    {
        using var home = new TempDir();
        home.Make("AppData/Local/Temp/setup.tmp", 4096);
        // The inner node_modules lies inside a marked folder: it gets no mark of its own.
        home.Make("code/app/node_modules/pad/node_modules/x.js", 4096);
        using (var o = Survey(home, developer: true))
        {
            Assert.Equal(new[] { "AppData/Local/Temp temp", "code/app/node_modules node-modules" }, GuideMarks(o));
            SmGuideRuleInfo none;
            // Node 0 carries no guide mark in this tree, so asking for its rule gives ENotFound.
            Assert.Equal(Sm.ENotFound, Native.MarksRuleOf(o.Marks, 0, &none));
        }
        // The same files without developer folders: node_modules then gets no mark.
        using (var o = Survey(home, developer: false))
            Assert.Equal(new[] { "AppData/Local/Temp temp" }, GuideMarks(o));
    }

    [Fact]
    public void ClearingRefusesProtectedFoldersAndListsMarkedOnesWithTheirMessage()
    {
        using var home = new TempDir();
        home.Make("AppData/Local/Temp/setup.tmp", 4096);
        home.Make("Videos/old.mp4", 8192);
        using var o = Survey(home, developer: true);
        var c = o.Clearing;
        var appData = IdOf(o, "AppData");
        // ClearingTarget gives 0 for a folder that cannot be marked, 1 for one that can and 2 once
        // it is marked, as temp shows below. Marking a 0 fails with EState and leaves the reason
        // in LastError.
        Assert.Equal(0, Native.ClearingTarget(c, appData));
        Assert.Equal(Sm.EState, Native.ClearingMark(c, appData));
        Assert.Contains("is protected: programs keep your settings", NativeStrings.LastError());
        Assert.Equal(0, Native.ClearingTarget(c, 0));

        int temp = IdOf(o, "AppData/Local/Temp"), videos = IdOf(o, "Videos"), film = IdOf(o, "Videos/old.mp4");
        Assert.Equal(1, Native.ClearingTarget(c, temp));
        Assert.Equal(0, Native.ClearingMark(c, temp));
        Assert.Equal(2, Native.ClearingTarget(c, temp));
        // A marked folder absorbs what was marked inside it and refuses it afterwards: nothing counts twice.
        Assert.Equal(0, Native.ClearingMark(c, film));
        // Marking videos after film folds film into it, so film is refused afterwards and the list
        // holds two items, not three.
        Assert.Equal(0, Native.ClearingMark(c, videos));
        Assert.Equal(Sm.EState, Native.ClearingMark(c, film));
        var items = new SmMarkedItem[3];
        fixed (SmMarkedItem* p = items) Assert.Equal(2, Native.ClearingMarked(c, p, 3));
        fixed (SmMarkedItem* p = items)
        {
            Assert.Equal((temp, Sm.VerdictSafe), (p[0].Id, p[0].Verdict));
            Assert.Equal(Path.Combine(home.Path, "AppData", "Local", "Temp"), NativeStrings.Fixed(p[0].Path, 1024));
            Assert.Contains("Disk Cleanup", NativeStrings.Fixed(p[0].Message, 256));
            Assert.Equal((videos, Sm.VerdictReview), (p[1].Id, p[1].Verdict));
            Assert.StartsWith("Not in the field guide", NativeStrings.Fixed(p[1].Message, 256));
        }
        // The total counts film once, inside videos.
        Assert.Equal(o.BytesOf(temp) + o.BytesOf(videos), Native.ClearingMarkedBytes(c));
        Assert.Equal(0, Native.ClearingUnmark(c, temp));
        // A second unmark of the same id finds nothing to remove.
        Assert.Equal(Sm.ENotFound, Native.ClearingUnmark(c, temp));

        // A disk "C:/" as a folder of the test's: a Safe rule written from */ opens its folder inside
        // a protected root, a folder name that matches anywhere does not (npm itself stays).
        home.Make("C:/Windows/Temp/setup.tmp", 4096);
        home.Make("C:/Program Files/nodejs/node_modules/npm/index.js", 4096);
        var cwd = Directory.GetCurrentDirectory();
        // "C:/" is a relative path here, so the working directory moves to the home for the scan
        // and is restored in finally for the tests that follow.
        Directory.SetCurrentDirectory(home.Path);
        try
        {
            using var disk = Survey(home, developer: true, "C:/");
            Assert.Equal(new[] { "Program Files/nodejs/node_modules node-modules", "Windows/Temp temp" }, GuideMarks(disk));
            // Windows/Temp can be marked though it lies inside a protected root, while the
            // node_modules folder under Program Files has a guide mark yet is refused.
            Assert.Equal(1, Native.ClearingTarget(disk.Clearing, IdOf(disk, "Windows/Temp")));
            Assert.Equal(Sm.EState, Native.ClearingMark(disk.Clearing, IdOf(disk, "Program Files/nodejs/node_modules")));
            Assert.Contains("is protected: installed programs live there", NativeStrings.LastError());
        }
        finally { Directory.SetCurrentDirectory(cwd); }
    }

    [Fact]
    public void ClearingRunTrashesDeletesAndReportsEachPath()
    {
        Runtime.Start();
        using var home = new TempDir();
        // The trash checked below lies under this home, so Home() comes before the run.
        home.Home();
        var old = home.Make("Downloads/old");
        home.Make("Downloads/old/a.bin", 100);
        var gone = home.Make("Downloads/gone.bin", 100);
        var missing = Path.Combine(home.Path, "missing");
        // A second folder of the same name: the trash keeps both.
        var again = home.Make("Documents/old");
        Assert.Equal(1, Native.TrashAvailable());

        // Run returns one result per path, in the order given, whatever each path's outcome.
        var trashed = ClearingRun.Run([old, missing, again], trash: true);
        var trash = Path.Combine(home.Path, ".local", "share", "Trash");
        Assert.Equal(Sm.ClearTrashed, trashed[0].Outcome);
        fixed (byte* to = trashed[0].TrashedTo) Assert.Equal(Path.Combine(trash, "files", "old"), NativeStrings.Fixed(to, 1024));
        // The second folder named old lands as old.2 beside the first.
        fixed (byte* to = trashed[2].TrashedTo) Assert.Equal(Path.Combine(trash, "files", "old.2"), NativeStrings.Fixed(to, 1024));
        Assert.True(File.Exists(Path.Combine(trash, "files", "old", "a.bin")));
        Assert.False(Directory.Exists(old));
        // The matching .trashinfo records where the folder came from.
        Assert.Contains("Path=" + old + "\n", File.ReadAllText(Path.Combine(trash, "info", "old.trashinfo")));
        Assert.Equal(Sm.ClearFailed, trashed[1].Outcome);
        fixed (byte* why = trashed[1].Message) Assert.Contains(missing, NativeStrings.Fixed(why, 256));

        // With trash false the file is removed outright, and the missing path fails just as it did
        // when trashing.
        var deleted = ClearingRun.Run([gone, missing], trash: false);
        Assert.Equal((Sm.ClearDeleted, Sm.ClearFailed), (deleted[0].Outcome, deleted[1].Outcome));
        Assert.False(File.Exists(gone));
    }
}
