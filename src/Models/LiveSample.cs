using System;

namespace SpaceMap.Models
{
    /// <summary>
    ///   What a live read of a running scan can tell: the count of big items and
    ///   the allocated space so far.
    /// </summary>
    public readonly record struct LiveSample(long BigItems, long Allocated);

    /// <summary>
    ///   The rules for getting a live map of a scan in progress: when a fresh
    ///   read is worth taking.
    /// </summary>
    public sealed class LivePolicy
    {
        public const long FirstAfterMs = 250;   // the first picture waits on nothing slower
        public const long MinGapMs = 400;       // ...and sits still for at least this long
        public const long AnyGrowthAfterMs = 1000;
        public const double GrowthShare = 0.05;
        public const double CostFactor = 2.0;   // ...and for twice as long as the last read took

        private long lastMs;
        private LiveSample last;
        private double lastCostMs;
        private bool first = true;

        public bool InFlight { get; private set; }

        /// <summary>The next pause between reads: never below MinGapMs, and twice the last read's cost.</summary>
        public long MinGap => Math.Max(MinGapMs, (long)(CostFactor * lastCostMs));

        public void Start(long nowMs)
        {
            lastMs = nowMs;
            last = default;
            lastCostMs = 0;
            InFlight = false;
            first = true;
        }

        /// <summary>True when a fresh read is worth taking at nowMs.</summary>
        public bool Due(long nowMs, LiveSample s)
        {
            if (InFlight) return false;
            long gap = nowMs - lastMs;
            // The first read waits only 250 ms; later ones wait MinGap, which grows with the cost
            // of the last read: a 300 ms read means an 600 ms pause.
            if (gap < (first ? FirstAfterMs : MinGap) || s.Allocated <= 0) return false;
            // With no stored read yet, any positive allocation is worth a picture.
            if (last.Allocated == 0) return true;
            if (s.BigItems != last.BigItems) return true; // a new item came aboard
            // 5% growth triggers at once: from 1000 MB, a read at 1050 MB or more.
            if (s.Allocated >= (1.0 + GrowthShare) * last.Allocated) return true;
            // After a full second, any growth at all is enough.
            if (gap >= AnyGrowthAfterMs && s.Allocated > last.Allocated) return true;
            return false;
        }

        /// <summary>
        /// Taken marks a read in flight; Due stays false until Finished is called, so each Taken
        /// needs a matching Finished.
        /// </summary>
        public void Taken(long nowMs, LiveSample s)
        {
            lastMs = nowMs;
            last = s;
            InFlight = true;
            first = false;
        }

        public void Finished(double costMs)
        {
            lastCostMs = costMs;
            InFlight = false;
        }
    }

    /// <summary>The map's animation timing around a scan.</summary>
    public static class LiveMap
    {
        public const int MinGrowthMs = 1200;
        public const int MinFinalTweenMs = 400;

        /// <summary>How long the catch-up animation gets once the real numbers land: what is left of 1200 ms after the scan's own time, never below 400 ms.</summary>
        public static int FinalTweenMs(long scanMs) =>
            (int)Math.Max(MinFinalTweenMs, MinGrowthMs - Math.Max(0, scanMs));
    }
}
