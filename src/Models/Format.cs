using System;
using System.Collections.Generic;
using System.Text;
using SpaceMap.Interop;

namespace SpaceMap.Models
{
    /// <summary>
    ///   Every formatted number and date on screen comes from the native code through
    ///   these wrappers.
    /// </summary>
    internal static class Format
    {
        public static unsafe string Size(long bytes, int units, bool compact = false)
        {
            return NativeStrings.Call((b, a) =>
                Native.FormatSize(bytes, units, compact ? 1 : 0, (byte*)b, (nuint)a));
        }

        public static unsafe string SizeScaled(long bytes, long scaleOf, int units)
        {
            return NativeStrings.Call((b, a) =>
                Native.FormatSizeScaled(bytes, scaleOf, units, 0, (byte*)b, (nuint)a));
        }

        /// <summary>A change, with its direction in its sign: "+1.2 GB", "-300 MB".</summary>
        public static unsafe string Delta(long bytes, int units)
        {
            return NativeStrings.Call((b, a) =>
                Native.FormatDelta(bytes, units, 0, (byte*)b, (nuint)a));
        }

        public static unsafe string Count(long n)
        {
            return NativeStrings.Call((b, a) =>
                Native.FormatCount(n, (byte*)b, (nuint)a));
        }

        public static unsafe string ShortDate(long unixMs)
        {
            return NativeStrings.Call((b, a) =>
                Native.FormatShortDate(unixMs, (byte*)b, (nuint)a));
        }

        /// <summary>The day-and-month part of a date ("14 Aug"), for "since 14 Aug".</summary>
        public static string DayMonth(long unixMs)
        {
            // The year is cut at the last space; a string with no space is returned whole.
            string s = ShortDate(unixMs); // "14 Aug 2024"
            int i = s.LastIndexOf(' ');
            return i < 0 ? s : s[..i];
        }

        /// <summary>Elapsed seconds as m:ss, the live scan's clock.</summary>
        public static unsafe string Clock(double seconds)
        {
            return NativeStrings.Call((b, a) =>
                Native.FormatClock(seconds, (byte*)b, (nuint)a));
        }

        /// <summary>The headline's total: "+1.2 GB", or "No change" when the deltas cancel.</summary>
        public static string HeadlineTotal(long delta, int units)
        {
            string d = Delta(delta, units);
            // The native delta text for zero is compared literally, so the capital appears only if
            // the native core writes exactly "no change".
            return d == "no change" ? "No change" : d;
        }

        /// <summary>
        ///   One piece of the survey sentence: a run of text and, on the folder
        ///   parts, the path it links to (null for the rest).
        /// </summary>
        public readonly record struct HeadlinePart(string Text, string? LinkPath = null);

        /// <summary>
        ///   The headline sentence as pieces: "since {date}.", then, when there
        ///   are changes to name, " Most of it is " and up to four folders, each
        ///   as the tail of its path (at most forty characters, linking to the
        ///   full path) followed by its change in parentheses, joined by ", " and
        ///   " and " before the last, and a closing ".".
        /// </summary>
        public static unsafe List<HeadlinePart> HeadlineParts(in SmHeadline h, int units)
        {
            var parts = new List<HeadlinePart>
            {
                new("since " + ShortDate(h.SinceUnixMs) + "."),
            };
            // Counts outside 0..Sm.HeadlineMaxParts are clamped, so a negative count gives the bare
            // "since" sentence and more than four name only four.
            int n = Math.Clamp(h.Count, 0, Sm.HeadlineMaxParts);
            if (n == 0) return parts;
            parts.Add(new(" Most of it is "));
            for (int i = 0; i < n; i++)
            {
                var p = h.Part(i);
                // With n = 3 the separators come out ", " then " and ": "A, B and C".
                if (i > 0) parts.Add(new(i == n - 1 ? " and " : ", "));
                string path = NativeStrings.Fixed(p.Path, 1024);
                string name = NativeStrings.Fixed(p.Name, 256);
                // The link carries the full path even when the shown text is cut to 40 characters.
                parts.Add(new(TextRules.Ellipsize(TextRules.TailOf(path, name, 2), 40), path));
                parts.Add(new(" (" + Delta(p.After - p.Before, units) + ")"));
            }
            parts.Add(new("."));
            return parts;
        }

        /// <summary>What a survey with no earlier one finds to say, after the volume name.</summary>
        public static string FirstSurveySentence(string volumeName) =>
            "surveyed. This is the first survey of " + volumeName + "; the next one shows what changed.";

        /// <summary>Files counted plus elapsed: "12,345 files · 0:04".</summary>
        public static string ProgressCounts(in SmScanProgress p) =>
            Count(p.Files) + " files · " + Clock(p.ElapsedS);

        /// <summary>"8.4 GB free of 239 GB". Nothing at all when the capacity or
        ///   the free space is unknown: the line never shows a figure it was
        ///   not given.</summary>
        public static string CapacityLine(long capacity, long free, int units)
        {
            // Zero capacity also counts as unknown, which keeps SizeScaled from scaling against
            // nothing; zero free space still shows.
            if (capacity <= 0 || free < 0) return "";
            return SizeScaled(free, capacity, units) + " free of " + Size(capacity, units);
        }

        /// <summary>
        ///   A volume's record line for the list and the overview: the change as
        ///   a figure, and the words that go with it.
        /// </summary>
        public static (string number, string words) HistoryLine(VolumeHistory h, int units)
        {
            // Two or more surveys are needed before there is a change to report.
            if (h.SurveyCount <= 0)
            {
                return ("", "Not surveyed yet");
            }
            if (h.SurveyCount == 1)
            {
                return ("", "Surveyed " + ShortDate(h.LastAtMs));
            }
            var rest = new StringBuilder("since " + DayMonth(h.DeltaSinceMs));
            if (h.Mostly.Length > 0) rest.Append(", mostly " + h.Mostly);
            return (Delta(h.Delta, units), rest.ToString());
        }
    }
}
