/*
 * Turns the app's launch arguments into a CommandLine object whose properties begin at their
 * defaults. Parse walks the list once, left to right. Its local function Next takes a switch's
 * value by advancing the loop index they share, and TryInt checks numbers against a range. The
 * first unknown or malformed argument stops the walk, sets error and returns null. A switch given
 * twice keeps its last value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SpaceMap.Models
{
    /// <summary>The launch options the built app understands.</summary>
    public sealed class CommandLine
    {
        public string Scan { get; private set; } = "";
        public string Screenshot { get; private set; } = "";
        public int AfterMs { get; private set; } = 1500;
        public string ScreenshotDuringScan { get; private set; } = "";
        public int AtMs { get; private set; } = 5000;
        /// <summary>
        /// Stays true unless --no-live-map appears anywhere in the list.
        /// </summary>
        public bool LiveMap { get; private set; } = true;
        /// <summary>The automation script file to run.</summary>
        public string Automation { get; private set; } = "";
        public bool Quit { get; private set; }
        public string Log { get; private set; } = "";
        /// <summary>
        /// Width, Height and Scale stay 0 when their switch is absent. --size always sets Width and
        /// Height together.
        /// </summary>
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Scale { get; private set; }
        public string Theme { get; private set; } = "";
        public bool Topmost { get; private set; }
        public bool Warp { get; private set; }
        public bool DebugGfx { get; private set; }
        public bool CrashTest { get; private set; }
        public bool Verbose { get; private set; }
        public bool Welcome { get; private set; }
        public bool Help { get; private set; }

        public const string Usage =
            "SpaceMap.exe [--scan <path>] [--screenshot <png>] [--after-ms <N>] [--quit]\n" +
            "             [--screenshot-during-scan <png> [--at-ms <N>]] [--no-live-map]\n" +
            "             [--automation <script>] [--log <file>] [--size <W>x<H>] [--scale <percent>]\n" +
            "             [--theme night|contrast|system] [--topmost] [--warp] [--debug-gfx] [--crash-test]\n" +
            "             [--verbose] [--welcome]\n";

        /// <summary>Parse the argument list; null with an error on a malformed one.</summary>
        public static CommandLine? Parse(IReadOnlyList<string> args, out string error)
        {
            error = "";
            var c = new CommandLine();
            // i is declared outside the loop so the local function Next can read it and move it
            // forward. After Next consumes a value, the loop's own i++ steps past that value.
            int i;
            // Example: for ["--scan", "D:\\", "--quit"], i=0 matches --scan and Next takes index
            // 1, leaving i=1. The loop's i++ then makes i=2, which reads --quit.
            for (i = 0; i < args.Count; i++)
            {
                string a = args[i];
                switch (a)
                {
                    case "--scan":
                        if (!Next(out string p)) { error = "--scan needs a path"; return null; }
                        c.Scan = p;
                        break;
                    case "--screenshot":
                        if (!Next(out p)) { error = "--screenshot needs a file"; return null; }
                        c.Screenshot = p;
                        break;
                    case "--after-ms":
                        // The bounds 0..3600000 allow up to one hour. A sign, whitespace or a
                        // non-digit fails the check, and so does a missing value.
                        if (!Next(out p) || !TryInt(p, 0, 3600000, out int afterMs)) { error = "--after-ms needs a number of ms"; return null; }
                        c.AfterMs = afterMs;
                        break;
                    case "--quit":
                        c.Quit = true;
                        break;
                    case "--screenshot-during-scan":
                        if (!Next(out p)) { error = "--screenshot-during-scan needs a file"; return null; }
                        c.ScreenshotDuringScan = p;
                        break;
                    case "--at-ms":
                        if (!Next(out p) || !TryInt(p, 0, 3600000, out int atMs)) { error = "--at-ms needs a number of ms"; return null; }
                        c.AtMs = atMs;
                        break;
                    case "--no-live-map":
                        c.LiveMap = false;
                        break;
                    case "--automation":
                        if (!Next(out p)) { error = "--automation needs a script file"; return null; }
                        c.Automation = p;
                        break;
                    case "--log":
                        if (!Next(out p)) { error = "--log needs a file"; return null; }
                        c.Log = p;
                        break;
                    case "--size":
                    {
                        if (!Next(out p))
                        {
                            error = "--size needs <width>x<height>";
                            return null;
                        }
                        // IndexOf finds the first lowercase 'x'. For "1280x800", x=4, "1280" is
                        // checked against 320..16384 and "800" against 240..16384. "1280X800" has
                        // no lowercase x, so it fails. "x800" fails because the width part is
                        // empty.
                        int x = p.IndexOf('x');
                        if (x < 0 || !TryInt(p[..x], 320, 16384, out int w) || !TryInt(p[(x + 1)..], 240, 16384, out int h))
                        {
                            error = "--size needs <width>x<height>, e.g. 1280x800";
                            return null;
                        }
                        c.Width = w; c.Height = h;
                        break;
                    }
                    case "--scale":
                        // Scale accepts whole percentages from 100 to 300, so "150" passes and
                        // "99" or "150%" fail.
                        if (!Next(out p) || !TryInt(p, 100, 300, out int s)) { error = "--scale needs a percentage from 100 to 300"; return null; }
                        c.Scale = s;
                        break;
                    case "--theme":
                        if (!Next(out p)) { error = "--theme needs a theme id"; return null; }
                        // Any non-empty theme id is stored as given. Usage lists night, contrast
                        // and system, but this code does not check the id against them.
                        c.Theme = p;
                        break;
                    case "--topmost":
                        c.Topmost = true;
                        break;
                    case "--warp":
                        c.Warp = true;
                        break;
                    case "--debug-gfx":
                        c.DebugGfx = true;
                        break;
                    case "--crash-test":
                        c.CrashTest = true;
                        break;
                    case "--verbose":
                        c.Verbose = true;
                        break;
                    case "--welcome":
                        c.Welcome = true;
                        break;
                    // All three spellings set Help, and the walk goes on afterwards, so a later
                    // bad argument still makes Parse return null.
                    case "--help": case "-h": case "/?":
                        c.Help = true;
                        break;
                    default:
                        // A bare value that follows no value-taking switch also ends up here, for
                        // example a path given without --scan.
                        error = "unknown argument: " + a;
                        return null;
                }
            }
            return c;

            bool Next(out string v)
            {
                v = "";
                // Next fails when the list ends or the next argument is the empty string. Any
                // other text is accepted as the value, so "--scan --quit" sets Scan to "--quit".
                if (i + 1 >= args.Count || args[i + 1].Length == 0)
                    return false;
                // The pre-increment moves i onto the value before it is read, so the loop does not
                // see the value again as a switch.
                v = args[++i];
                return true;
            }
        }

        /// <summary>
        ///   <c>NumberStyles.None</c> accepts no sign and no whitespace: "-5" and
        ///   " 5" both fail, where Int32.TryParse would take them.
        /// </summary>
        static bool TryInt(string s, int lo, int hi, out int value) =>
            int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value)
                && value >= lo && value <= hi;
    }
}
