namespace SpaceMap.Models;

/// <summary>
/// One command per line: blank lines and '#' lines are ignored.
/// Trailing \r and surrounding spaces/tabs are trimmed.
/// </summary>
public enum CommandKind
{
    Hover,
    Click,
    DblClick,
    RClick,
    Leave,
    HoverTile,
    ClickTile,
    Key,
    Wait,
    Screenshot,
    ScreenshotNow,
    Mapshot,
    Scan,
    WaitScan,
    Focus,
    ZoomOut,
    Compare,
    CompareAt,
    Changes,
    Guide,
    CloseDialog,
    Start,
    Log,
    Quit,
    View,
    Mark,
    Clear,
    Settings,
    Snapshot,
    ListSort,
    Scroll,
    Rotate,
    Stop,
    View3d,
    Replay,
    Welcome,
    Ribbon,
    Resize
}
