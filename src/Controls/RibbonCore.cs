namespace SpaceMap.Controls;

/// Everything the ribbon's per-command enablement depends on, as one plain value.
public readonly record struct RibbonInputs
{
    public bool HasTree { get; init; }
    public bool Busy { get; init; }
    public bool Partial { get; init; }
    public int View { get; init; }
    public bool RingsAvailable { get; init; }
    public bool LayersAvailable { get; init; }
    public bool ThreeDAvailable { get; init; }
    public bool Map3D { get; init; }
    public bool AtTop { get; init; }
    public bool CanZoomIn { get; init; }
    public bool HasDiff { get; init; }
    public bool ShowChanges { get; init; }
    public bool CanReplay { get; init; }
    public int EarlierCount { get; init; }
    public bool ClearingAvailable { get; init; }
    public bool ClearingBusy { get; init; }
    public int TargetMark { get; init; }
    public int MarkedCount { get; init; }
    public bool GuideAvailable { get; init; }
}

/// <summary>
/// Visible is false only for stop while idle and for the 3D style and rotate commands when 3D is
/// unavailable; the Ok helper always sets Visible to true.
/// </summary>
public readonly record struct RibbonCommandState(bool Visible, bool Enabled, bool Checked);

/// The ribbon's enablement matrix as a pure function. Visibility never changes
/// shape; only Enabled and Checked do.
public static class RibbonRules
{
    /// <summary>
    /// A new dictionary is built on each call, and the keys are the same every time whatever the
    /// inputs.
    /// </summary>
    public static Dictionary<string, RibbonCommandState> Compute(in RibbonInputs s)
    {
        // open gates almost everything; map excludes view 3 (the list), so style and rotate
        // commands are disabled in the list view.
        bool open = s.HasTree;
        bool map = open && s.View != 3;
        // settled requires a tree that is not partial, so change, guide and mark commands wait
        // until a scan has finished.
        bool settled = open && !s.Partial;
        return new Dictionary<string, RibbonCommandState>
        {
            // Session
            ["volume"] = Ok(!s.Busy),
            ["chooseFolder"] = Ok(!s.Busy),
            ["rescan"] = Ok(open && !s.Busy),
            ["stop"] = new(s.Busy, s.Busy, false),
            ["settings"] = Ok(true),
            ["welcome"] = Ok(true),
            // View: exactly one checked, by construction
            ["blocks"] = Ok(open, s.View == 0),
            ["rings"] = Ok(open && s.RingsAvailable, s.View == 1),
            ["layers"] = Ok(open && s.LayersAvailable, s.View == 2),
            ["list"] = Ok(open, s.View == 3),
            ["style2d"] = new(s.ThreeDAvailable, map, !s.Map3D),
            ["style3d"] = new(s.ThreeDAvailable, map, s.Map3D),
            ["zoomIn"] = Ok(open && s.CanZoomIn),
            ["zoomOut"] = Ok(open && !s.AtTop),
            ["top"] = Ok(open && !s.AtTop),
            ["rotateLeft"] = new(s.ThreeDAvailable, map && s.Map3D, false),
            ["rotateRight"] = new(s.ThreeDAvailable, map && s.Map3D, false),
            // Changes
            ["showChanges"] = Ok(settled && s.HasDiff, s.HasDiff && s.ShowChanges),
            ["compare"] = Ok(settled && s.EarlierCount > 0),
            ["replay"] = Ok(s.CanReplay && map && settled),
            // Settled, so a request can't arrive after the tree moved
            ["guide"] = Ok(settled && s.GuideAvailable),
            // Marks: three commands with nothing checked, because a mark is an action
            // and putting a Toggle here would show it pressed while armed
            ["mark"] = Ok(settled && s.ClearingAvailable && !s.ClearingBusy && s.TargetMark == 1),
            ["unmark"] = Ok(settled && s.ClearingAvailable && !s.ClearingBusy && s.TargetMark == 2),
            ["clear"] = Ok(settled && s.ClearingAvailable && !s.ClearingBusy && s.MarkedCount > 0),
        };
    }

    /// <summary>
    /// Checked defaults to false, so commands that are actions never show as pressed.
    /// </summary>
    internal static RibbonCommandState Ok(bool enabled, bool check = false) => new(true, enabled, check);
}
