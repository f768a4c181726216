using System.Runtime.InteropServices;
using SpaceMap.Interop;
using SpaceMap.Models;

namespace SpaceMap.Tests;

public class ScanTests
{
    static readonly AppSettings Logical = new() { SizeMode = "logical" };

    static int IdOf(Outcome o, string rel) =>
        Enumerable.Range(0, o.Arrays.Length).Single(i => o.RelativePathOf(i) == rel);

    static unsafe byte FlagsOf(Outcome o, int id) => o.Arrays.Flags[id];

    [DllImport("libc", EntryPoint = "link")]
    static extern int Link(string existing, string link);

    // Per thread; the scan's worker thread starts with its creator's.
    [DllImport("libc", EntryPoint = "setfsuid")]
    static extern int SetFsUid(uint uid);

    static Outcome ScanDone(ScanSession session, string root, AppSettings settings)
    {
        Runtime.Start();
        Assert.Equal(Phase.Done, new Pump().Scan(session, root, settings));
        return session.TakeOutcome();
    }

    [Fact]
    public unsafe void ScanBuildsTheTreeWithSizesSummedAndBiggestFirst()
    {
        using var dir = new TempDir();
        dir.Make("a/one.bin", 1000);
        dir.Make("a/b/two.bin", 3000);
        var c = dir.Make("c.bin", 500);
        dir.Make("empty");
        // A second link to c.bin, met after it: its bytes count once.
        Assert.Equal(0, Link(c, Path.Combine(dir.Path, "a", "b", "c.bin")));
        var session = new ScanSession();
        using var o = ScanDone(session, dir.Path + "/", Logical);

        Assert.Equal((4L, 3L, 4500L, 0L), (session.Progress.Files, session.Progress.Dirs, session.Progress.Logical, session.Progress.Errors));
        Assert.Equal(dir.Path, o.PathOf(0));
        Assert.Equal("", o.RelativePathOf(0));
        Assert.Equal(4500, o.BytesOf(0));
        Assert.Equal((4u, 3u), (o.Arrays.FileCount[0], o.Arrays.DirCount[0]));

        var a = IdOf(o, "a");
        var two = IdOf(o, "a/b/two.bin");
        Assert.Equal(4000, o.BytesOf(a));
        Assert.Equal("two.bin", o.NameOf(two));
        Assert.Equal(Sm.NodeHardLinkDup, FlagsOf(o, IdOf(o, "a/b/c.bin")));
        Assert.Equal(Path.Combine(dir.Path, "a", "b", "two.bin"), o.PathOf(two));
        Assert.Equal(new[] { a, IdOf(o, "c.bin"), IdOf(o, "empty") },
            Enumerable.Range(o.Arrays.ChildStart[0], o.Arrays.ChildCount[0]).Select(i => o.Arrays.ChildOrder[i]));
        Assert.Equal("", o.PathOf(o.Arrays.Length));

        // With "Count hard links once" off, the second name counts too.
        using var all = ScanDone(session, dir.Path, new AppSettings { SizeMode = "logical", CountHardLinksOnce = false });
        Assert.Equal(5000, all.BytesOf(0));
        Assert.Equal(0, FlagsOf(all, IdOf(all, "a/b/c.bin")));
    }

    [Fact]
    public void SkipFoldersFromTheSettingsAreLeftOut()
    {
        using var dir = new TempDir();
        dir.Home();
        dir.Make("scan/keep/x.bin", 100);
        dir.Make("scan/skip/y.bin", 1000);
        using var o = ScanDone(new ScanSession(), Path.Combine(dir.Path, "scan"),
            new AppSettings { SizeMode = "logical", SkipFolders = ["~/scan/skip/"] });

        Assert.Equal(100, o.BytesOf(0));
        Assert.Equal(Sm.NodeDir | Sm.NodeExcluded, FlagsOf(o, IdOf(o, "skip")));
        Assert.Equal(Sm.NodeDir, FlagsOf(o, IdOf(o, "keep")));
    }

    [Fact]
    public void AnUnreadableFolderIsAnErrorAndTheScanGoesOn()
    {
        using var dir = new TempDir();
        dir.Make("locked/f.bin", 10);
        dir.Make("open/g.bin", 20);
        var locked = Path.Combine(dir.Path, "locked");
        File.SetUnixFileMode(locked, UnixFileMode.None);
        File.SetUnixFileMode(dir.Path, (UnixFileMode)0b111_101_101);
        // Root reads any folder: the scans run as nobody, who may enter dir (0755) but not locked.
        // A normal user's setfsuid changes nothing.
        Runtime.Start();
        SetFsUid(65534);
        try
        {
            var session = new ScanSession();
            using var o = ScanDone(session, dir.Path, Logical);

            Assert.Equal(1, session.Progress.Errors);
            Assert.Equal(20, o.BytesOf(0));
            Assert.Equal(Sm.NodeDir | Sm.NodeError, FlagsOf(o, IdOf(o, "locked")));
            // Only an unreadable root fails the scan.
            Assert.Equal(Phase.Failed, new Pump().Scan(session, locked, Logical));
            Assert.Contains("cannot read", session.Error);
        }
        finally { SetFsUid(0); }
    }

    [Fact]
    public async Task SnapshotIsPartialAndCancelEndsTheScan()
    {
        Runtime.Start();
        using var dir = new TempDir();
        for (var i = 0; i < 3000; i++) dir.Make($"d{i}");
        var pump = new Pump();
        var session = new ScanSession();
        Assert.True(session.Start(dir.Path, "", true, Logical));
        session.Cancel();
        var copy = session.Snapshot();
        Assert.True(pump.Until(() => copy.IsCompleted));
        using (var o = await copy)
        {
            Assert.True(o.Partial);
            Assert.All(Enumerable.Range(0, o.Arrays.Length), i => Assert.NotEqual(0, FlagsOf(o, i) & Sm.NodePartial));
            // Nothing may be marked while the scan runs.
            Assert.Equal(Sm.EState, Native.ClearingMark(o.Clearing, 0));
            Assert.Contains("still running", NativeStrings.LastError());
        }
        Assert.True(pump.Until(() => session.Poll(Logical) != null));
        Assert.Equal(Phase.Cancelled, session.Phase);
    }

    // ScanSession frees the scan once Poll sees its end, so its final live hint is read here.
    [Fact]
    public unsafe void PollLiveCountsBigFilesAndTheBytesOnDisk()
    {
        Runtime.Start();
        using var dir = new TempDir();
        dir.Make("small.bin", 10_000);
        // Big by its logical size, though sparse: next to nothing on disk.
        using (var f = File.Create(Path.Combine(dir.Path, "sparse.bin"))) f.SetLength(150_000_000);
        var options = new SmScanOptions { MaxDepth = -1 };
        var scan = Native.ScanStart(dir.Path, &options);
        SmScanProgress p;
        do Assert.Equal(0, Native.ScanPoll(scan, &p)); while (p.State == Sm.ScanRunning);
        var hint = new SmScanLiveHint { StructSize = (uint)sizeof(SmScanLiveHint) };
        Assert.Equal(0, Native.ScanPollLive(scan, &hint));
        Assert.Equal((1L, p.Allocated), (hint.BigItems, hint.Allocated));
        Native.ScanFree(scan);
    }

    [Fact]
    public void StartRefusesAMissingFolderAndAFile()
    {
        Runtime.Start();
        using var dir = new TempDir();
        var session = new ScanSession();
        Assert.False(session.Start(Path.Combine(dir.Path, "nowhere"), "", true, Logical));
        Assert.Contains("no such folder", session.Error);
        Assert.False(session.Start(dir.Make("file.bin", 1), "", true, Logical));
        Assert.Contains("not a folder", session.Error);
        Assert.Equal(Phase.Failed, session.Phase);
    }
}
