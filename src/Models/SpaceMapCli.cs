/*
 * Command kinds and scan phases. CommandKind pins every member to an explicit number, while Phase
 * takes implicit values in declaration order, so its default is Idle.
 */
namespace SpaceMap.Models;

/// <summary>
/// The explicit values run without gaps from 0 to 37. A stored or sent number such as 23 keeps
/// meaning Quit even if the members are reordered.
/// </summary>
public enum CommandKind
{
    Hover           = 0,
    Click           = 1,
    DblClick        = 2,
    RClick          = 3,
    Leave           = 4,
    HoverTile       = 5,
    ClickTile       = 6,
    Key             = 7,
    Wait            = 8,
    Screenshot      = 9,
    ScreenshotNow   = 10,
    Mapshot         = 11,
    Scan            = 12,
    WaitScan        = 13,
    Focus           = 14,
    ZoomOut         = 15,
    Compare         = 16,
    CompareAt       = 17,
    Changes         = 18,
    Guide           = 19,
    CloseDialog     = 20,
    Start           = 21,
    Log             = 22,
    Quit            = 23,
    View            = 24,
    View3d          = 25,
    Replay          = 26,
    Mark            = 27,
    Clear           = 28,
    Settings        = 29,
    Snapshot        = 30,
    ListSort        = 31,
    Scroll          = 32,
    Rotate          = 33,
    Stop            = 34,
    Welcome         = 35,
    Ribbon          = 36,
    Resize          = 37,
}

/// <summary>
/// The values are implicit, so Idle is 0 and is also default(Phase). Reordering these members
/// changes their numbers.
/// </summary>
internal enum Phase
{
    Idle, Scanning, Finishing, Done, Cancelled, Failed,
}
