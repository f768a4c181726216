namespace SpaceMap.Controls;

/// How many trailing ribbon commands fall into the overflow menu, by layout rule
/// rather than measurement. Pure, so it is pinned without a window.
public static class RibbonFit
{
    /// k = 0: nothing overflows. Otherwise the last k commands overflow, each one
    /// giving back its width and its gap, until what stays plus the More button
    /// fits. `full` is the commands' full widths in order; `available` is the
    /// host's usable width.
    public static int OverflowCount(
        double available, System.Collections.Generic.IReadOnlyList<double> full, double gap,
        double more)
    {
        int n = full.Count;
        if (n == 0)
            return 0;
        // With n commands there are n - 1 gaps. Example: widths 100, 80, 60 and gap 8 give 256.
        double content = gap * (n - 1);
        for (int i = 0; i < n; i++)
            content += full[i];
        // The half-pixel slack stops rounding in measured widths from overflowing a row that fits
        // exactly.
        if (content <= available + 0.5)
            return 0;
        for (int k = 1; k <= n; k++)
        {
            int last = n - k;
            // Removing command last also removes the gap before it. When last is 0 no command
            // remains, so no gap is removed.
            content -= full[last] + (last > 0 ? gap : 0);
            // While at least one command stays, a gap separates it from More. Example: available
            // 200, widths 100, 80, 60, gap 8, More 40 give 172 left after k = 1, and 172 + 8 + 40
            // > 200.5. At k = 2, 100 + 8 + 40 = 148 fits, so 2 is returned.
            if (content + (last > 0 ? gap : 0) + more <= available + 0.5)
                return k;
        }
        // Reached only when even More alone is wider than available; every command still
        // overflows.
        return n;
    }

    /// Which commands the fit overflowed: exactly the last k.
    public static bool[] OverflowFlags(int count, int k)
    {
        var flags = new bool[count];
        // Clamping at zero means a k larger than count flags everything rather than indexing below
        // zero.
        for (int i = Math.Max(0, count - k); i < count; i++)
            flags[i] = true;
        return flags;
    }
}
