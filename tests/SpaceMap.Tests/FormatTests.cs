/*
 * Calls the formatting helpers with fixed numbers and checks the exact text: sizes in decimal and
 * binary units, signed deltas, counts, dates, clocks and history lines. The theme and disk-space
 * cases go through the native bindings. The volume list is checked against the native disk figures
 * and the system's mount table.
 */
using SpaceMap.Interop;
using SpaceMap.Models;

namespace SpaceMap.Tests;

/// <summary>The core's formatting, themes and disk space, through Format, MapThemes and the bindings.</summary>
public unsafe class FormatTests
{
    /// <summary>
    /// Unit codes for Format: 0 gives decimal units and 1 binary ones, so 8,400,000,000 bytes is
    /// 8.4 GB but 7.8 GiB (8.4e9 / 2^30 ≈ 7.82).
    /// </summary>
    const int Gb = 0, Gib = 1;

    /// <summary>
    /// Local noon keeps the calendar day the same when ShortDate turns the milliseconds back into a
    /// local date.
    /// </summary>
    static long Noon(int year, int month, int day) =>
        new DateTimeOffset(new DateTime(year, month, day, 12, 0, 0, DateTimeKind.Local)).ToUnixTimeMilliseconds();

    [Fact]
    public void SizesFollowOneDigitRuleInBothUnits()
    {
        // One decimal below ten of a unit and none from ten up: 8.4 GB but 239 GB.
        Assert.Equal("512 B", Format.Size(512, Gb));
        Assert.Equal("8.4 GB", Format.Size(8_400_000_000, Gb));
        Assert.Equal("239 GB", Format.Size(239_000_000_000, Gb));
        // 999.6 MB rounds up into the next unit instead of showing "1000 MB".
        Assert.Equal("1.0 GB", Format.Size(999_600_000, Gb));
        Assert.Equal("7.8 GiB", Format.Size(8_400_000_000, Gib));
        // Compact drops both the space and the B.
        Assert.Equal("8.4G", Format.Size(8_400_000_000, Gb, compact: true));
        // Scaled to the other figure's unit, the unit after a space (UsageChart cuts there).
        Assert.Equal("0.5 GB", Format.SizeScaled(500_000_000, 239_000_000_000, Gb));
        Assert.Equal("8.4 GB free of 239 GB", Format.CapacityLine(239_000_000_000, 8_400_000_000, Gb));
        // A zero total or a negative free figure gives no line at all.
        Assert.Equal("", Format.CapacityLine(0, 8_400_000_000, Gb));
        Assert.Equal("", Format.CapacityLine(239_000_000_000, -1, Gb));
    }

    [Fact]
    public void DeltasCarryTheirSignAndSmallOnesAreNoChange()
    {
        Assert.Equal("+1.2 GB", Format.Delta(1_200_000_000, Gb));
        Assert.Equal("-300 MB", Format.Delta(-300_000_000, Gb));
        // Magnitudes below NoChangeBelow, of either sign, read as no change; NoChangeBelow itself
        // prints as +50 MB.
        Assert.Equal("no change", Format.Delta(Sm.NoChangeBelow - 1, Gb));
        Assert.Equal("no change", Format.Delta(1 - Sm.NoChangeBelow, Gb));
        Assert.Equal("+50 MB", Format.Delta(Sm.NoChangeBelow, Gb));
        Assert.Equal("No change", Format.HeadlineTotal(0, Gb));
    }

    [Fact]
    public void CountsDatesAndClocks()
    {
        Assert.Equal("123,456", Format.Count(123_456));
        Assert.Equal("12,345", Format.Count(12_345));
        Assert.Equal("-1,234,567", Format.Count(-1_234_567));
        Assert.Equal("14 Aug 2024", Format.ShortDate(Noon(2024, 8, 14)));
        // Seconds are cut, not rounded (4.7 gives 0:04), minutes are not rolled into hours, and a
        // negative time shows 0:00.
        Assert.Equal("0:04", Format.Clock(4.7));
        Assert.Equal("75:03", Format.Clock(75 * 60 + 3));
        Assert.Equal("0:00", Format.Clock(-1));
    }

    [Fact]
    public void HistoryLineNeedsTwoSurveysForAChange()
    {
        // The pair is (delta, text): no surveys and one survey give no delta, while three give the
        // delta and a date without its year.
        Assert.Equal(("", "Not surveyed yet"), Format.HistoryLine(new VolumeHistory(), Gb));
        var one = new VolumeHistory { SurveyCount = 1, LastAtMs = Noon(2024, 8, 14) };
        Assert.Equal(("", "Surveyed 14 Aug 2024"), Format.HistoryLine(one, Gb));
        var three = new VolumeHistory
        {
            SurveyCount = 3, LastAtMs = Noon(2024, 8, 20), Delta = 1_200_000_000,
            DeltaSinceMs = Noon(2024, 8, 14), Mostly = "Downloads",
        };
        Assert.Equal(("+1.2 GB", "since 14 Aug, mostly Downloads"), Format.HistoryLine(three, Gb));
    }

    [Fact]
    public void ThemesFillEveryRoleAndAnUnknownOneFallsBackToNight()
    {
        foreach (var (id, name) in new[] { ("night", "Night"), ("high-contrast", "High contrast") })
        {
            var t = MapThemes.Pick(id, false);
            Assert.Equal(id, MapThemes.IdOf(t));
            Assert.Equal(name, MapThemes.NameOf(t));
            Assert.Equal(1, t.IsDark);
            // The 31 roles and the 6 categories: none left unset (every colour is opaque).
            uint* c = &t.Bg;
            // Reads SmTheme as 37 consecutive uints starting at Bg and checks that each one's top
            // byte is 0xFF.
            for (int i = 0; i < 37; i++) Assert.Equal(0xFFu, c[i] >> 24);
        }
        // Pick falls back to night for an unknown id, while the native lookup reports ENotFound
        // and names the id.
        Assert.Equal("night", MapThemes.IdOf(MapThemes.Pick("sepia", false)));
        SmTheme none;
        Assert.Equal(Sm.ENotFound, Native.ThemeById("sepia", &none));
        Assert.Contains("sepia", NativeStrings.LastError());
    }

    [Fact]
    public void DiskSpaceOfAFolderAndOfNoPath()
    {
        using var dir = new TempDir();
        SmDiskSpace space;
        Assert.Equal(0, Native.DiskSpaceOf(dir.Make("a/b"), &space));
        Assert.True(space.Total > 0 && space.Free <= space.Total && space.Available <= space.Free);
        Assert.NotEqual("", NativeStrings.Fixed(space.FsType, 32));
        Assert.Equal(Sm.ENotFound, Native.DiskSpaceOf(Path.Combine(dir.Path, "missing"), &space));
        Assert.Contains("missing", NativeStrings.LastError());
    }

    [Fact]
    public void VolumeListHoldsTheRootFileSystem()
    {
        // Entries that are not folders are disks, and each capacity must equal the native total. /
        // must appear only when /proc/self/mounts shows it mounted from a /dev device other than a
        // loop device.
        var disks = new ScanSession().ListVolumes(new AppSettings()).Where(v => !v.Folder).ToList();
        foreach (var v in disks)
        {
            SmDiskSpace space;
            Assert.Equal(0, Native.DiskSpaceOf(v.Path, &space));
            Assert.Equal(space.Total, v.Capacity);
        }
        // The list holds real file systems only: "/" when it is mounted from a device.
        if (File.ReadLines("/proc/self/mounts").Any(l => l.StartsWith("/dev/") && !l.StartsWith("/dev/loop") && l.Split(' ')[1] == "/"))
            Assert.Contains(disks, v => v.Path == "/");
    }
}
