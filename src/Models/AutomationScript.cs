/*
 * Turns the text of an automation script into a list of AutomationCommand values, one for each
 * line that is neither blank nor a comment, or reports the first bad line and returns nothing.
 * ParseCore looks up each line's first word in the Names table, splits the rest of the line into
 * arguments and checks them for that command kind. It packs the result into the shared Kind, Line,
 * X, Y, Text, Number and Modifiers slots, whose meaning depends on the kind. Several arguments are
 * stored as their index in the public name arrays, so the order of those arrays is part of what a
 * command carries.
 */
using System.Globalization;
using SpaceMap.Interop;

namespace SpaceMap.Models;

/// <summary>
/// One parsed line. Which slots mean something depends on Kind: X and Y hold pointer coordinates
/// for the click kinds and width and height for resize, and X holds the degrees for rotate. Number
/// holds a millisecond count, an index into one of AutomationScript's name arrays, or -1 when
/// nothing was given.
/// </summary>
public sealed class AutomationCommand
{
    public CommandKind Kind { get; init; }
    /// <summary>
    /// The 1-based position of the line in the script, with blank and comment lines counted too.
    /// </summary>
    public int Line { get; init; }
    public float X { get; init; }
    public float Y { get; init; }
    public string Text { get; init; } = "";
    public int Number { get; init; }
    /// <summary>
    /// A bit set ORed from Sm.ModCtrl, Sm.ModShift and Sm.ModAlt; only key commands set it, and
    /// naming the same modifier twice leaves the same single bit set.
    /// </summary>
    public uint Modifiers { get; init; }
}

/// <summary>
/// The little language of automation scripts. Pure: it only parses.
/// </summary>
public static class AutomationScript
{
    /// <summary>
    /// Lookup uses the default case-sensitive comparer, so "Click" or "HOVER" is reported as an
    /// unknown command.
    /// </summary>
    private static readonly Dictionary<string, CommandKind> Names = new()
    {
        ["hover"] = CommandKind.Hover,
        ["click"] = CommandKind.Click,
        ["dblclick"] = CommandKind.DblClick,
        ["rclick"] = CommandKind.RClick,
        ["leave"] = CommandKind.Leave,
        ["hover-tile"] = CommandKind.HoverTile,
        ["click-tile"] = CommandKind.ClickTile,
        ["key"] = CommandKind.Key,
        ["wait"] = CommandKind.Wait,
        ["screenshot"] = CommandKind.Screenshot,
        ["screenshot-now"] = CommandKind.ScreenshotNow,
        ["mapshot"] = CommandKind.Mapshot,
        ["scan"] = CommandKind.Scan,
        ["wait-scan"] = CommandKind.WaitScan,
        ["focus"] = CommandKind.Focus,
        ["zoom-out"] = CommandKind.ZoomOut,
        ["compare"] = CommandKind.Compare,
        ["compare-at"] = CommandKind.CompareAt,
        ["changes"] = CommandKind.Changes,
        ["guide"] = CommandKind.Guide,
        ["close-dialog"] = CommandKind.CloseDialog,
        ["start"] = CommandKind.Start,
        ["log"] = CommandKind.Log,
        ["quit"] = CommandKind.Quit,
        ["view"] = CommandKind.View,
        ["mark"] = CommandKind.Mark,
        ["clear"] = CommandKind.Clear,
        ["settings"] = CommandKind.Settings,
        ["snapshot"] = CommandKind.Snapshot,
        ["list-sort"] = CommandKind.ListSort,
        ["scroll"] = CommandKind.Scroll,
        ["rotate"] = CommandKind.Rotate,
        ["stop"] = CommandKind.Stop,
        ["view3d"] = CommandKind.View3d,
        ["replay"] = CommandKind.Replay,
        ["welcome"] = CommandKind.Welcome,
        ["ribbon"] = CommandKind.Ribbon,
        ["resize"] = CommandKind.Resize
};

    /// <summary>The Ribbon command's targets: a tab, or one of the window's own ways of using the ribbon.</summary>
    public static readonly string[] RibbonTabs = ["home", "view", "changes", "clean"];
    /// <summary>
    /// "tab" must stay at index 0: the one-word ribbon check requires an index above 0, which is
    /// what makes a bare "ribbon tab" fail.
    /// </summary>
    public static readonly string[] RibbonActions = ["tab", "collapse", "expand", "keytips", "gallery"];
    /// <summary>
    /// The index of the chosen word becomes the command's Number: next 0, back 1, close 2.
    /// </summary>
    public static readonly string[] WelcomeActions = ["next", "back", "close"];

    /// <summary>
    /// For view and settings, the name's index in its array is stored in Number, so "view rings"
    /// carries 1 and "settings privacy" carries 5; reordering these arrays changes those numbers.
    /// </summary>
    public static readonly string[] ViewNames = ["blocks", "rings", "layers", "list", "relief"];
    public static readonly string[] SettingsPages = ["appearance", "scanning", "history", "guide", "deleting", "privacy", "about"];
    /// <summary>
    /// list-sort stores the column's index in Number, so "change" gives 2.
    /// </summary>
    public static readonly string[] SortColumns = ["name", "size", "change", "files"];
    /// <summary>
    /// scroll stores side as 0 and map as 1 in Number.
    /// </summary>
    public static readonly string[] ScrollPanes = ["side", "map"];

    // The app's own codes for the keys a script may name.
    public const int KeyF5 = -5;

    /// <summary>
    /// "escape" and "esc" give the same code, names match case-sensitively, and f5 maps to KeyF5
    /// instead of an Sm code.
    /// </summary>
    private static readonly Dictionary<string, int> Keys = new()
    {
        ["escape"] = Sm.KeyEscape,
        ["esc"] = Sm.KeyEscape,
        ["enter"] = Sm.KeyEnter,
        ["space"] = Sm.KeySpace,
        ["left"] = Sm.KeyLeft,
        ["right"] = Sm.KeyRight,
        ["up"] = Sm.KeyUp,
        ["down"] = Sm.KeyDown,
        ["backspace"] = Sm.KeyBackspace,
        ["home"] = Sm.KeyHome,
        ["end"] = Sm.KeyEnd,
        ["plus"] = Sm.KeyPlus,
        ["minus"] = Sm.KeyMinus,
        ["tab"] = Sm.KeyTab,
        ["apps"] = Sm.KeyContextMenu,
        ["f5"] = KeyF5
    };

    /// <summary>0 for a key the script named that isn't one of ours.</summary>
    public static int KeyCode(string name) => Keys.TryGetValue(name, out var k) ? k : 0;

    /// <summary>
    /// Returns the commands, or null with error set to "line N: ..." for the first line that fails;
    /// no later line is examined after a failure. A script of only blank and comment lines yields
    /// an empty list, and error stays empty on success.
    /// </summary>
    public static List<AutomationCommand>? Parse(string script, out string error)
    {
        error = "";
        return ParseCore(script, ref error);
    }

    private static List<AutomationCommand>? ParseCore(string script, ref string error)
    {
        var commands = new List<AutomationCommand>();
        // A leading byte-order mark would otherwise be glued to the first command word and make it
        // unknown.
        if (script.Length > 0 && script[0] is '\uFEFF')
        {
            script = script.Substring(1);
        }
        // Lines are numbered by their position after splitting on \n, so skipped lines still
        // advance the count used in error messages.
        foreach (var (text, i) in script.Split('\n').Select((t, i) => (t, i)))
        {
            var lineNo = i + 1;
            // Trimming \r lets files with CRLF endings parse the same as LF ones.
            var t = text.Trim(' ', '\t', '\r');
            // Only a # as the first non-blank character starts a comment; a # further along the
            // line is kept as part of the arguments.
            if (t.Length == 0 || t[0] is '#')
            {
                continue;
            }
            var space = t.IndexOfAny([' ', '\t']);
            var word = space < 0 ? t : t.Substring(0, space);
            // rest keeps the remaining text with its inner spacing intact, which the path-taking
            // commands use unsplit.
            var rest = space < 0 ? "" : t.Substring(space + 1).Trim(' ', '\t');
            if (!Names.TryGetValue(word, out var kind))
            {
                error = $"line {lineNo}: unknown command \"{word}\""; return null;
            }
            // Runs of spaces or tabs count as one separator, so "click  10   20" gives exactly two
            // arguments.
            var args = rest.Length == 0 ? Array.Empty<string>() : rest.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            string message = "";
            // Fail only formats the message; each failing case copies it into error and returns
            // null itself.
            void Fail(string what) => message = $"line {lineNo}: {what}";

            AutomationCommand c;
            switch (kind)
            {
                case CommandKind.Hover:
                case CommandKind.Click:
                case CommandKind.DblClick:
                case CommandKind.RClick:
                    // Coordinates must be exactly two finite invariant-culture numbers, so "1,5"
                    // is rejected while "1.5" and "-3e2" are accepted.
                    if (args.Length != 2 || !TryFloat(args[0], out var x) || !TryFloat(args[1], out var y))
                    {
                        Fail(word + " needs <x> <y>"); error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, X = x, Y = y };
                    break;
                case CommandKind.Rotate:
                    if (args.Length != 1 || !TryFloat(args[0], out var degrees))
                    {
                        Fail("rotate needs <degrees>"); error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, X = degrees };
                    break;
                case CommandKind.Key:
                    // A missing key name and an unknown one both produce the unknown-key message,
                    // with an empty name in the first case.
                    if (args.Length == 0 || KeyCode(args[0]) == 0)
                    {
                        Fail("unknown key \"" + (args.Length != 0 ? args[0] : "") + "\""); error = message; return null;
                    }
                    uint mods = 0;
                    for (var a = 1; a < args.Length; a++)
                    {
                        switch (args[a])
                        {
                            case "ctrl": mods |= Sm.ModCtrl; break;
                            case "shift": mods |= Sm.ModShift; break;
                            case "alt": mods |= Sm.ModAlt; break;
                            default: Fail("unknown modifier \"" + args[a] + "\""); error = message; return null;
                        }
                    }
                    // Text keeps the key's name as written rather than its numeric code.
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Text = args[0], Modifiers = mods };
                    break;
                case CommandKind.Wait:
                    // Because TryInt allows no sign, a wait is never negative; "wait 250" stores
                    // 250 in Number.
                    if (args.Length != 1 || !TryInt(args[0], out var ms))
                    {
                        Fail("wait needs <ms>"); error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Number = ms };
                    break;
                case CommandKind.WaitScan:
                    // Optional timeout only, ten minutes when not given.
                    var timeoutMs = 600000;
                    // TryInt writes 0 to timeoutMs when it fails, but then the command is rejected
                    // anyway, so the ten-minute default only survives when no argument is given.
                    if (args.Length > 1 || (args.Length == 1 && !TryInt(args[0], out timeoutMs)))
                    {
                        Fail("wait-scan takes an optional timeout in ms"); error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Number = timeoutMs };
                    break;
                case CommandKind.Compare:
                    // The index must be a plain non-negative integer written with digits only.
                    if (args.Length != 1 || !TryInt(args[0], out var which))
                    {
                        Fail("compare needs <index>"); error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Number = which };
                    break;
                case CommandKind.View3d:
                    if (args.Length != 1 || (args[0] is not "on" and not "off"))
                    {
                        Fail("view3d needs on or off"); error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Text = args[0] };
                    break;
                case CommandKind.Replay:
                    // Number stays -1 when no length is given; "replay 0" stores 0, and a signed
                    // or non-numeric length is refused.
                    var span = -1; // no length given
                    if (args.Length > 1 || (args.Length == 1 && (!TryInt(args[0], out span) || span < 0)))
                    {
                        Fail("replay takes an optional length in ms"); error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Number = span };
                    break;
                case CommandKind.CompareAt:
                    // Exactly one argument is required, so a stem containing a space is refused.
                    if (args.Length != 1)
                    {
                        Fail("compare-at needs <survey file stem>"); error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Text = args[0] };
                    break;
                case CommandKind.Changes:
                    if (args.Length != 1 || (args[0] is not "on" and not "off"))
                    {
                        Fail("changes needs on or off"); error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Text = args[0] };
                    break;
                // A file path: may hold spaces, so it is not split.
                case CommandKind.Screenshot:
                case CommandKind.ScreenshotNow:
                case CommandKind.Mapshot:
                case CommandKind.Scan:
                    // Enclosing quotes are kept here, unlike mark, so a quoted path arrives with
                    // its quote marks still on.
                    if (rest.Length == 0)
                    {
                        Fail(word + " needs a path"); error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Text = rest };
                    break;
                case CommandKind.Welcome:
                    // Any argument count other than one makes the index -1, and so fails.
                    var welcomeAction = args.Length == 1 ? Array.IndexOf(WelcomeActions, args[0]) : -1;
                    if (welcomeAction < 0)
                    {
                        Fail("welcome needs next, back or close"); error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Text = args[0], Number = welcomeAction };
                    break;
                case CommandKind.Resize:
                    // Both sizes must be positive integers; they are stored as floats, so "resize
                    // 800 600" gives X 800 and Y 600.
                    if (args.Length != 2 || !TryInt(args[0], out var cw) || !TryInt(args[1], out var ch) || cw < 1 || ch < 1)
                    {
                        Fail("resize needs <width> <height>"); error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, X = cw, Y = ch };
                    break;
                case CommandKind.Ribbon:
                    // The tab form needs exactly two arguments and a known tab; every other form
                    // needs exactly one argument whose index in RibbonActions is above 0. So
                    // "ribbon tab changes" gives Text "tab" and Number 2, "ribbon collapse" gives
                    // Number -1, and "ribbon tab" alone fails.
                    var action = args.Length >= 1 ? args[0] : "";
                    var tabIndex = action == "tab" && args.Length == 2 ? Array.IndexOf(RibbonTabs, args[1]) : -1;
                    if (!(action == "tab" ? tabIndex >= 0 : (args.Length == 1 && Array.IndexOf(RibbonActions, action) > 0)))
                    {
                        Fail("ribbon needs tab home|view|changes|clean, collapse, expand, keytips or gallery");
                        error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Text = action, Number = tabIndex };
                    break;
                case CommandKind.View:
                case CommandKind.Settings:
                    var pick = kind == CommandKind.View ? ViewNames : SettingsPages;
                    if (args.Length != 1 || Array.IndexOf(pick, args[0]) < 0)
                    {
                        Fail(word + " needs one of: " + string.Join(", ", pick));
                        error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Text = args[0], Number = Array.IndexOf(pick, args[0]) };
                    break;
                case CommandKind.ListSort:
                    var column = args.Length >= 1 ? Array.IndexOf(SortColumns, args[0]) : -1;
                    // With two arguments the direction is 1 for asc, 2 for desc and -1 for
                    // anything else; with one argument it is 0. Three or more arguments also give
                    // 0 here, but the length check below refuses them.
                    var dir  = args.Length == 2 ? args[1] == "asc" ? 1 : args[1] == "desc" ? 2 : -1 : 0;
                    if (args.Length < 1 || args.Length > 2 || column < 0 || dir < 0)
                    {
                        Fail("list-sort needs name, size, change or files, then optionally asc or desc");
                        error = message; return null;
                    }
                    // X = 1 ascending, 2 descending, 0 when no direction was given.
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Text = args[0], Number = column, X = dir };
                    break;
                case CommandKind.Scroll:
                    var pane = args.Length == 2 ? Array.IndexOf(ScrollPanes, args[0]) : -1;
                    // top is stored as 0 and bottom as 1 in X, so "scroll map bottom" gives Number
                    // 1 and X 1.
                    var end = args.Length == 2 ? args[1] == "top" ? 0 : args[1] == "bottom" ? 1 : -1 : -1;
                    if (pane < 0 || end < 0)
                    {
                        Fail("scroll needs side or map, then top or bottom"); error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Text = args[0], Number = pane, X = end };
                    break;
                case CommandKind.Mark:
                    if (rest.Length == 0)
                    {
                        Fail("mark needs a root-relative path"); error = message; return null;
                    }
                    // Only one enclosing pair of quotes is removed, so a path with spaces may be
                    // written with or without quotes.
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Text = Unquote(rest) };
                    break;
                case CommandKind.HoverTile:
                case CommandKind.ClickTile:
                case CommandKind.Focus:
                case CommandKind.Log:
                    // These kinds accept an empty argument, giving an empty Text, and strip one
                    // enclosing pair of quotes the same way Unquote does.
                    var id = rest;
                    if (id.Length >= 2 && id[0] is '"' && id[id.Length - 1] is '"')
                    {
                        id = id.Substring(1, id.Length - 2);
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo, Text = id };
                    break;
                default:
                    // Every remaining command word must stand alone on its line.
                    if (rest.Length != 0)
                    {
                        Fail(word + " takes no arguments"); error = message; return null;
                    }
                    c = new AutomationCommand { Kind = kind, Line = lineNo };
                    break;
            }
            commands.Add(c);
        }
        return commands;
    }

    /// <summary>
    /// A single quote character on its own is left as is, because both ends must be quotes and the
    /// length at least 2.
    /// </summary>
    private static string Unquote(string t) =>
        t.Length >= 2 && t[0] is '"' && t[t.Length - 1] is '"'
            ? t.Substring(1, t.Length - 2)
            : t;

    /// <summary>
    /// float.TryParse also accepts "NaN" and "Infinity"; the IsFinite check turns those into
    /// failures.
    /// </summary>
    private static bool TryFloat(string s, out float v) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && float.IsFinite(v);

    /// <summary>
    /// NumberStyles.None admits digits only, with no sign, spaces or separators, so "-5", "+5" and
    /// "1,000" fail, as does any value above int.MaxValue.
    /// </summary>
    private static bool TryInt(string s, out int v) =>
        int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out v);
}
