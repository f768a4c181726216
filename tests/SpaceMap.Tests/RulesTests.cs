/*
 * Runs the front end's rules that need no native core: command-line and script parsing, settings,
 * live-map timing, ribbon state and fit, path and name text, and the welcome pages. Parsers report
 * a failure as null plus one error string, so each case checks both. Only the settings test
 * touches the disk, inside a temporary directory.
 */
using SpaceMap.Controls;
using SpaceMap.Models;

namespace SpaceMap.Tests;

/// <summary>The front end's pure rules: launch options, scripts, settings, timing, ribbon, texts.</summary>
public class RulesTests
{
    [Fact]
    public void CommandLineParsesAGoodLineAndRefusesBadOnes()
    {
        // A complete line: --no-live-map turns LiveMap off, and each other option fills its field.
        var c = CommandLine.Parse(["--scan", @"C:\Users", "--after-ms", "0", "--size", "1280x800", "--scale", "150",
            "--theme", "night", "--no-live-map", "--quit"], out var error);
        Assert.NotNull(c);
        Assert.Equal("", error);
        Assert.Equal((@"C:\Users", 0, 1280, 800, 150, "night"), (c.Scan, c.AfterMs, c.Width, c.Height, c.Scale, c.Theme));
        Assert.True(c.Quit && !c.LiveMap);

        // Each bad line gives null and this exact message. --after-ms accepts 0 up to 3,600,000,
        // --size refuses a width of 319, and --scale accepts 100 to 300. --help does not stop a
        // later unknown argument from failing the line.
        foreach (var (args, says) in new (string[], string)[]
        {
            (["--bogus"], "unknown argument: --bogus"),
            (["--scan"], "--scan needs a path"),
            (["--scan", ""], "--scan needs a path"),
            (["--after-ms", "-5"], "--after-ms needs a number of ms"),
            (["--after-ms", "3600001"], "--after-ms needs a number of ms"),
            (["--size", "319x800"], "--size needs <width>x<height>, e.g. 1280x800"),
            (["--scale", "301"], "--scale needs a percentage from 100 to 300"),
            (["--help", "--bogus"], "unknown argument: --bogus"),
        })
        {
            Assert.Null(CommandLine.Parse(args, out error));
            Assert.Equal(says, error);
        }
        Assert.True(CommandLine.Parse(["/?"], out _)!.Help);
    }

    [Fact]
    public void ScriptParsesKindsAndReportsTheLineOfAnError()
    {
        var script = "\uFEFF# a comment\r\nscan C:\\My Files\r\n\r\nwait-scan\r\nclick 10.5 20\r\nkey tab ctrl shift\r\n" +
                     "view rings\r\nmark \"AppData/Local/Temp\"\r\nlist-sort size desc\r\nquit\r\n";
        var cmds = AutomationScript.Parse(script, out var error);
        Assert.Equal("", error);
        Assert.Equal([CommandKind.Scan, CommandKind.WaitScan, CommandKind.Click, CommandKind.Key, CommandKind.View,
            CommandKind.Mark, CommandKind.ListSort, CommandKind.Quit], cmds!.Select(c => c.Kind));
        Assert.Equal(("C:\\My Files", 2), (cmds[0].Text, cmds[0].Line));
        // wait-scan without an argument gets 600000 as its Number.
        Assert.Equal((600000, 4), (cmds[1].Number, cmds[1].Line));
        Assert.Equal((10.5f, 20f), (cmds[2].X, cmds[2].Y));
        // ctrl and shift combine into modifier bits 3, mark's quotes are stripped, and the scan
        // path keeps its space.
        Assert.Equal(("tab", 3u), (cmds[3].Text, cmds[3].Modifiers));
        Assert.Equal(1, cmds[4].Number);
        Assert.Equal("AppData/Local/Temp", cmds[5].Text);
        Assert.Equal((1, 2f), (cmds[6].Number, cmds[6].X));

        Assert.Null(AutomationScript.Parse("quit\n# note\nwait soon\n", out error));
        // Error lines are 1-based and count the comment line.
        Assert.Equal("line 3: wait needs <ms>", error);
        Assert.Null(AutomationScript.Parse("\nfly 1 2", out error));
        Assert.Equal("line 2: unknown command \"fly\"", error);
        Assert.Null(AutomationScript.Parse("quit now", out error));
        Assert.Equal("line 1: quit takes no arguments", error);
    }

    [Fact]
    public void SettingsRoundTripKeepUnknownKeysAndRefuseWrongTypes()
    {
        // futureKey is unknown and kept as raw JSON through a save and reload; v is written back
        // as 1, not the 7 that was read.
        var s = AppSettings.Parse("{\"v\": 7, \"futureKey\": {\"a\": [1, 2]}, \"units\": \"gib\", \"showLabels\": false}");
        Assert.Equal(("gib", false), (s.Units, s.ShowLabels));
        var again = AppSettings.Parse(s.Serialize());
        Assert.Equal("{\"a\":[1,2]}", again.Raw["futureKey"]!.ToJsonString());
        Assert.Equal(1, (int)again.Raw["v"]!);

        var wrong = AppSettings.Parse("{\"units\": \"GB\", \"showLabels\": \"false\", \"stayOnDevice\": 0, " +
                                      "\"folders\": \"C:\\\\\", \"keepSurveysFor\": 3}");
        // Values of the wrong type leave their settings at the defaults shown: a string for a
        // bool, a number for a bool or a choice, and a string for the folder list.
        Assert.Equal(("gb", true, true, "twelveWeeks"), (wrong.Units, wrong.ShowLabels, wrong.StayOnDevice, wrong.KeepSurveysFor));
        Assert.Empty(wrong.Folders);
        // With a trailing comma the text is not accepted, so units stays gb rather than gib.
        Assert.Equal("gb", AppSettings.Parse("{\"units\": \"gib\",}").Units);

        var f = new AppSettings();
        // Folders are kept newest first and capped at MaxFolders: after ten adds only f9 down to
        // f2 remain. c:\F3 matches C:\f3 regardless of case, so it moves to the front under its
        // new spelling.
        for (int i = 0; i < 10; i++) f.RememberFolder(@"C:\f" + i);
        f.RememberFolder(@"c:\F3");
        Assert.Equal(AppSettings.MaxFolders, f.Folders.Count);
        Assert.Equal([@"c:\F3", @"C:\f9", @"C:\f8", @"C:\f7", @"C:\f6", @"C:\f5", @"C:\f4", @"C:\f2"], f.Folders);

        using var dir = new TempDir();
        var file = Path.Combine(dir.Path, "sub", "settings.json");
        // Save returns null on success and creates the missing sub folder; it leaves no .tmp file
        // beside the settings, and a missing file loads as the defaults.
        Assert.Null(f.Save(file));
        var loaded = AppSettings.Load(file);
        Assert.Equal(f.Folders, loaded.Folders);
        Assert.False(File.Exists(file + ".tmp"));
        Assert.Equal("gb", AppSettings.Load(Path.Combine(dir.Path, "none.json")).Units);
    }

    [Fact]
    public void LiveReadsWaitTheirGapAndNeedGrowth()
    {
        var p = new LivePolicy();
        p.Start(0);
        // Nothing is due before 250 ms from Start, nor when the counts show no growth.
        Assert.False(p.Due(249, new(0, 1000)));
        Assert.False(p.Due(300, new(0, 0)));
        Assert.True(p.Due(250, new(0, 1000)));
        p.Taken(250, new(0, 1000));
        // Between Taken and Finished no read is due, whatever the time or growth.
        Assert.False(p.Due(5000, new(1, 9000)));
        p.Finished(300);
        // After Finished at 300 the next read waits until 850. Then the second count must reach
        // 1050 (1049 is not enough) unless the first one rises, and by 1250 any growth past 1000
        // will do.
        Assert.False(p.Due(849, new(0, 2000)));
        Assert.True(p.Due(850, new(0, 1050)));
        Assert.False(p.Due(850, new(0, 1049)));
        Assert.True(p.Due(850, new(1, 1000)));
        Assert.True(p.Due(1250, new(0, 1001)));
        Assert.False(p.Due(1250, new(0, 1000)));

        // The final tween is 1200 ms for a negative input, 700 for 500 and 400 for 5000.
        Assert.Equal(1200, LiveMap.FinalTweenMs(-5));
        Assert.Equal(700, LiveMap.FinalTweenMs(500));
        Assert.Equal(400, LiveMap.FinalTweenMs(5000));
    }

    [Fact]
    public void RibbonEnablesByTreeBusyAndSettledState()
    {
        var none = RibbonRules.Compute(new RibbonInputs());
        Assert.Equal(new RibbonCommandState(false, false, false), none["stop"]);
        Assert.False(none["rescan"].Enabled || none["blocks"].Enabled || none["compare"].Enabled);
        Assert.True(none["volume"].Enabled && none["settings"].Enabled);

        var busy = RibbonRules.Compute(new RibbonInputs { HasTree = true, Busy = true, Partial = true, EarlierCount = 2, View = 1, RingsAvailable = true });
        Assert.Equal(new RibbonCommandState(true, true, false), busy["stop"]);
        Assert.False(busy["volume"].Enabled || busy["rescan"].Enabled || busy["compare"].Enabled);
        Assert.Equal(["rings"], new[] { "blocks", "rings", "layers", "list" }.Where(k => busy[k].Checked));

        var list = RibbonRules.Compute(new RibbonInputs
        {
            HasTree = true, View = 3, ThreeDAvailable = true, Map3D = true, HasDiff = true, ShowChanges = true,
            ClearingAvailable = true, TargetMark = 2, MarkedCount = 1, AtTop = true,
        });
        Assert.Equal(new RibbonCommandState(true, false, true), list["style3d"]);
        Assert.False(list["rotateLeft"].Enabled || list["zoomOut"].Enabled || list["mark"].Enabled);
        Assert.True(list["showChanges"].Checked && list["unmark"].Enabled && list["clear"].Enabled);
        Assert.False(RibbonRules.Compute(new RibbonInputs { HasTree = true })["style2d"].Visible);
    }

    [Fact]
    public void RibbonOverflowsTheLastCommandsUntilMoreFits()
    {
        double[] widths = [100, 80, 60];
        // Commands overflow from the end. At 236, the first two (100 + 8 + 80) plus a gap and the
        // 40-wide overflow button fill exactly 236, so only the last one goes. At 10 all three go,
        // and an empty list never overflows.
        Assert.Equal(0, RibbonFit.OverflowCount(255.6, widths, 8, 40));
        Assert.Equal(1, RibbonFit.OverflowCount(236, widths, 8, 40));
        Assert.Equal(3, RibbonFit.OverflowCount(10, widths, 8, 40));
        Assert.Equal(0, RibbonFit.OverflowCount(10, [], 8, 40));
    }

    [Fact]
    public void TextRulesCutPathsAndNames()
    {
        Assert.Equal("c/d", TextRules.TailOf("a/b/c/d", "d"));
        Assert.Equal("a/b", TextRules.TailOf("a/b", "b"));
        Assert.Equal("Disk", TextRules.TailOf("", "Disk"));
        Assert.Equal(("a/b", "C:"), (TextRules.LocationOf("a/b/c", "C:"), TextRules.LocationOf("c", "C:")));
        // Ellipsize counts what a reader sees as one character, so the thumbs-up with its skin
        // tone counts once, and "ab👍🏽" plus the ellipsis makes four.
        Assert.Equal("abc…", TextRules.Ellipsize("abcdef", 4));
        Assert.Equal("abcd", TextRules.Ellipsize("abcd", 4));
        Assert.Equal("ab👍🏽…", TextRules.Ellipsize("ab👍🏽cd", 4));
        // The middle cut keeps six leading and thirteen trailing characters around the ellipsis,
        // twenty in all.
        Assert.Equal("012345…defghijklmnop", TextRules.MiddleEllipsis("0123456789abcdefghijklmnop", 20));
        Assert.Equal("short", TextRules.MiddleEllipsis("short", 4));
        Assert.Equal(1_152_000_000, TextRules.BytesPerSquare(1_000_000_000_000, 1000, 500));
        Assert.Equal(0, TextRules.BytesPerSquare(1000, double.NaN, 500));
        // A bare drive gains its backslash, a doubled one collapses, trailing slashes go, and /
        // stays /.
        Assert.Equal((@"C:\", @"C:\", "/home/x", "/"),
            (TextRules.NormalizeRoot("C:"), TextRules.NormalizeRoot(@"C:\\"), TextRules.NormalizeRoot("/home/x//"), TextRules.NormalizeRoot("/")));
        Assert.True(TextRules.IsDriveRoot("C:") && TextRules.IsDriveRoot("d:/"));
        Assert.False(TextRules.IsDriveRoot(@"C:\x"));
        Assert.Equal(("C:", "x", "Temp"), (TextRules.BaseName(@"C:\"), TextRules.BaseName("/home/x/"), TextRules.BaseName(@"C:\Temp")));
    }

    [Fact]
    public void WelcomeShowsOnceWhenAttendedAndNamesTheTrash()
    {
        CommandLine Line(params string[] a) => CommandLine.Parse(a, out _)!;
        var fresh = new AppSettings();
        var seen = new AppSettings { WelcomeSeen = true };
        // The welcome shows on a plain start until it has been seen. --scan or --no-live-map count
        // as unattended, and --welcome shows it even with --quit and the welcome already seen.
        Assert.True(Welcome.ShowAtStart(Line(), fresh));
        Assert.False(Welcome.ShowAtStart(Line(), seen));
        Assert.False(Welcome.ShowAtStart(Line("--scan", "C:"), fresh));
        Assert.True(Welcome.Unattended(Line("--no-live-map")));
        Assert.True(Welcome.ShowAtStart(Line("--quit", "--welcome"), seen));

        // With (true, true, "Trash") page 3 names the Trash, with (false, true, "") the Recycle
        // Bin, and with the second fact false it says delete. 2D | 3D appears on page 1 in the
        // first case and not in the second.
        var trash = Welcome.Pages(new WelcomeFacts(true, true, "Trash"));
        Assert.Contains("move them to the Trash (Del)", trash[3].Body);
        Assert.Contains("2D | 3D", trash[1].Body);
        var bin = Welcome.Pages(new WelcomeFacts(false, true, ""));
        Assert.Contains("Recycle Bin", bin[3].Body);
        Assert.DoesNotContain("2D | 3D", bin[1].Body);
        var noTrash = Welcome.Pages(new WelcomeFacts(false, false, "Trash"));
        Assert.Contains("delete them (Del)", noTrash[3].Body);
    }
}
