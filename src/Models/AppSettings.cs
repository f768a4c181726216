using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using SpaceMap.Interop;

namespace SpaceMap.Models;

/// <summary>
/// The app's settings file.
///
/// Fields, with their defaults:
///   theme "night" (overridden per launch by --theme), textSize "medium",
///   density "comfortable", showLabels true, sizeMode "allocated",
///   units "gb", folders []
///
/// And: skipFolders (the picker's Skip folders
/// checkboxes), stayOnDevice and countHardLinksOnce (Scanning), keepSurveysFor
/// and autoSurvey (History), compareWith and notifyFastGrowth (Changes),
/// deleteMode and askBeforeClearing (Deleting), sendCrashReports (Privacy).
/// Everything is explicit, even where it repeats an application default — so
/// the file always says what the user chose.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Only ThemeOverrideOf decides this at launch; Parse never reads "theme" back, so this stays
    /// "night" unless set inside the class.
    /// </summary>
    public string Theme { get; private set; } = "night";
    public string Units { get; set; } = "gb";
    public string SizeMode { get; set; } = "allocated";
    public string TextSize { get; set; } = "medium";
    public string Density { get; set; } = "comfortable";
    public bool ShowLabels { get; set; } = true;
    public bool ShowGuideMarkers { get; set; } = true;
    public bool IncludeDeveloperFolders { get; set; } = true;
    public bool StayOnDevice { get; set; } = true;
    public bool CountHardLinksOnce { get; set; } = true;
    public string AutoSurvey { get; set; } = "off";
    /// <summary>previous | oneWeekAgo | askEachTime</summary>
    public string CompareWith { get; set; } = "previous";
    public bool NotifyFastGrowth { get; set; } = true;
    public string DeleteMode { get; set; } = "trash";
    public bool AskBeforeClearing { get; set; } = true;
    public List<string> SkipFolders { get; set; } = [];

    public string KeepSurveysFor { get; set; } = "twelveWeeks";
    public bool SendCrashReports { get; set; }
    public bool Map3d { get; set; }
    public bool WelcomeSeen { get; set; }
    public bool RibbonCollapsed { get; set; }
    public List<string> Folders { get; set; } = [];

    /// <summary>
    /// Every key other versions wrote, kept verbatim. A settings file from an
    /// older or newer version than this one loses nothing.
    /// </summary>
    public JsonObject Raw { get; private set; } = new();

    // ---------------------------------------------------------------- parsing

    /// <summary>
    /// An unparsable file is just the defaults, and
    /// every wrong value of a known key is the default too.
    /// </summary>
    public static AppSettings Parse(string text)
    {
        var settings = new AppSettings();

        JsonNode? root;
        try
        {
            // Trailing commas are refused, so a file with one parses as no object at all and every
            // setting falls back to its default.
            root = JsonNode.Parse(text, documentOptions: new JsonDocumentOptions { AllowTrailingCommas = false });
        }
        catch (JsonException)
        {
            return settings;
        }
        // Valid JSON that is not an object, such as an array or a bare number, is treated like an
        // unparsable file and gives the defaults.
        if (root is not JsonObject json)
        {
            return settings;
        }

        // Theme is not read back: the override is the launch flag for this run
        // and the settings screen's for the next one.
        settings.Units = ReadEnum(json, "units", ["gb", "gib"], settings.Units);
        settings.SizeMode = ReadEnum(json, "sizeMode", ["allocated", "logical"], settings.SizeMode);
        settings.TextSize = ReadEnum(json, "textSize", ["small", "medium", "large"], settings.TextSize);
        settings.Density = ReadEnum(json, "density", ["comfortable", "compact"], settings.Density);
        settings.ShowLabels = ReadBool(json, "showLabels", settings.ShowLabels);
        settings.ShowGuideMarkers = ReadBool(json, "showGuideMarkers", settings.ShowGuideMarkers);
        settings.IncludeDeveloperFolders = ReadBool(json, "includeDeveloperFolders", settings.IncludeDeveloperFolders);
        settings.StayOnDevice = ReadBool(json, "stayOnDevice", settings.StayOnDevice);
        settings.CountHardLinksOnce = ReadBool(json, "countHardLinksOnce", settings.CountHardLinksOnce);
        // Unlike Folders, SkipFolders keeps empty strings and duplicates exactly as the file holds
        // them.
        settings.SkipFolders = ReadStrings(json, "skipFolders");
        settings.KeepSurveysFor = ReadEnum(json, "keepSurveysFor", ["fourWeeks", "twelveWeeks", "oneYear", "forever"], settings.KeepSurveysFor);
        settings.AutoSurvey = ReadEnum(json, "autoSurvey", ["off", "daily", "weekly"], settings.AutoSurvey);
        settings.CompareWith = ReadEnum(json, "compareWith", ["previous", "oneWeekAgo", "askEachTime"], settings.CompareWith);
        settings.NotifyFastGrowth = ReadBool(json, "notifyFastGrowth", settings.NotifyFastGrowth);
        settings.DeleteMode = ReadEnum(json, "deleteMode", ["trash", "deleteNow"], settings.DeleteMode);
        settings.AskBeforeClearing = ReadBool(json, "askBeforeClearing", settings.AskBeforeClearing);
        settings.SendCrashReports = ReadBool(json, "sendCrashReports", settings.SendCrashReports);
        settings.Map3d = ReadBool(json, "map3d", settings.Map3d);
        settings.WelcomeSeen = ReadBool(json, "welcomeSeen", settings.WelcomeSeen);
        settings.RibbonCollapsed = ReadBool(json, "ribbonCollapsed", settings.RibbonCollapsed);

        // Folders are cleaned as they load: empty entries are dropped, a path equal to an earlier
        // one under SamePath is dropped, and only the first eight survive, so a hand-edited file
        // can never exceed MaxFolders.
        foreach (var folder in ReadStrings(json, "folders"))
        {
            if (folder.Length > 0 && !settings.Folders.Any(f => SamePath(f, folder)) && settings.Folders.Count < MaxFolders)
            {
                settings.Folders.Add(folder);
            }
        }

        // The whole parsed object is kept, known keys included; Serialize overwrites the known
        // ones, so only the unknown keys actually pass through unchanged.
        settings.Raw = json;
        return settings;
    }

    public string Serialize()
    {
        // "v" is written first and always as this build's Version, so a value read from another
        // version's file never survives.
        var json = new JsonObject { ["v"] = Version };
        foreach (var key in Raw)
        {
            if (key.Key != "v")
            {
                // Deep clones are needed because a JsonNode can only have one parent; adding Raw's
                // own nodes to the new object would throw.
                json[key.Key] = key.Value?.DeepClone();
            }
        }

        // Known keys are assigned after the copy, so the current values win over anything Raw held
        // under the same names.
        json["theme"] = Theme;
        json["textSize"] = TextSize;
        json["density"] = Density;
        json["showLabels"] = ShowLabels;
        json["sizeMode"] = SizeMode;
        json["units"] = Units;
        json["stayOnDevice"] = StayOnDevice;
        json["countHardLinksOnce"] = CountHardLinksOnce;
        json["skipFolders"] = new JsonArray(SkipFolders.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
        json["autoSurvey"] = AutoSurvey;
        json["keepSurveysFor"] = KeepSurveysFor;
        json["compareWith"] = CompareWith;
        json["notifyFastGrowth"] = NotifyFastGrowth;
        json["showGuideMarkers"] = ShowGuideMarkers;
        json["includeDeveloperFolders"] = IncludeDeveloperFolders;
        json["deleteMode"] = DeleteMode;
        json["askBeforeClearing"] = AskBeforeClearing;
        json["sendCrashReports"] = SendCrashReports;
        json["folders"] = new JsonArray(Folders.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
        json["map3d"] = Map3d;
        json["welcomeSeen"] = WelcomeSeen;
        json["ribbonCollapsed"] = RibbonCollapsed;

        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
            IndentSize = 2,
            NewLine = "\n",
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        // The trailing newline makes the file end with a line break, which the serializer does not
        // add on its own.
        return json.ToJsonString(options) + "\n";
    }

    /// <summary>
    /// Puts a folder at the front of the picker's list, capped at eight.
    /// </summary>
    public void RememberFolder(string path)
    {
        if (path.Length == 0)
        {
            return;
        }
        // Removing the path first, under SamePath, means a folder picked again moves to the front
        // instead of appearing twice.
        ForgetFolder(path);
        Folders.Insert(0, path);
        // Trim from the tail, so the oldest entries beyond the eighth are the ones dropped.
        if (Folders.Count > MaxFolders)
        {
            Folders.RemoveRange(MaxFolders, Folders.Count - MaxFolders);
        }
    }

    public bool ForgetFolder(string path)
    {
        return Folders.RemoveAll(f => SamePath(f, path)) > 0;
    }

    // --------------------------------------------------------------- derived

    public const int Version = 1;
    public const int MaxFolders = 8;

    /// <summary>
    /// The theme to launch with: an explicit flag names a theme, no
    /// flag follows the Windows theme (an empty override). A flag that names no
    /// theme is reported back so the caller can say so.
    /// </summary>
    public static string ThemeOverrideOf(string cli, out bool known)
    {
        // "" and "system" both mean follow Windows; any unrecognised flag still launches in night,
        // with known set to false.
        known = true;
        switch (cli)
        {
            case "":
            case "system":
                return "";
            case "night":
                return "night";
            case "contrast":
            case "high-contrast":
            case "highContrast":
                return "high-contrast";
            default:
                known = false;
                return "night";
        }
    }

    /// <summary>Font scale of each Text size, relative to Default.</summary>
    public static float TextScaleOf(string textSize) => textSize switch
    {
        "small" => 0.9f,
        "large" => 1.15f,
        _ => 1
    };

    /// <summary>
    /// 0 previous, 1 oneWeekAgo, 2 askEachTime; any other string counts as previous.
    /// </summary>
    public static int CompareWithCode(string compareWith) => compareWith switch
    {
        "oneWeekAgo" => Sm.CompareOneWeekAgo,
        "askEachTime" => Sm.CompareAskEachTime,
        _ => Sm.ComparePrevious
    };

    /// <summary>How long a saved survey is kept; -1 is forever.</summary>
    public static long KeepForMs(string keep) => keep switch
    {
        "fourWeeks" => 4 * 7 * 24 * 60 * 60 * 1000L,
        "oneYear" => 365 * 24 * 60 * 60 * 1000L,
        "forever" => -1,
        _ => 12 * 7 * 24 * 60 * 60 * 1000L
    };

    // ------------------------------------------------------------------- I/O

    public static AppSettings Load(string path)
    {
        try
        {
            // A missing file or an I/O or access failure gives the defaults, not an exception; any
            // other exception still propagates.
            return File.Exists(path) ? Parse(File.ReadAllText(path)) : new AppSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new AppSettings();
        }
    }

    /// <summary>Atomic: a crash mid-write keeps the old file, not an empty one.</summary>
    public string? Save(string path)
    {
        // The temp file sits next to the target so the Move stays on the same volume and replaces
        // the file in one step.
        var temp = path + ".tmp";
        try
        {
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // UTF-8 without a BOM.
            File.WriteAllText(temp, Serialize(), new UTF8Encoding(false));
            // Overwrite replaces the existing settings file; until this succeeds the old file is
            // left intact.
            File.Move(temp, path, overwrite: true);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try
            {
                // Cleanup is best effort: a failed delete is ignored so the original write error
                // is the one reported.
                File.Delete(temp);
            }
            catch (IOException)
            {
            }
            // Returns an error message instead of throwing; null means the save succeeded.
            return $"cannot write {path}: {ex.Message}";
        }
    }

    public static bool SamePath(string a, string b)
    {
        // Different lengths are never equal, because folding only ever maps one ASCII char to one
        // ASCII char.
        if (a.Length != b.Length)
        {
            return false;
        }
        for (var i = 0; i < a.Length; i++)
        {
            var x = a[i];
            var y = b[i];
            // Case folding for ASCII only.
            if (x < 128 && y < 128 ? char.ToLowerInvariant(x) != char.ToLowerInvariant(y) : x != y)
            {
                return false;
            }
        }
        return true;
    }

    private static bool ReadBool(JsonObject j, string key, bool fallback)
    {
        // Only real JSON true or false count; "true" as a string, or 1, falls back to the default.
        return j[key] is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False
            ? v.GetValue<bool>()
            : fallback;
    }

    private static string ReadEnum(JsonObject j, string key, string[] allowed, string fallback)
    {
        // The match is case-sensitive, so "GB" is rejected and the fallback is used.
        return j[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String && allowed.Contains(v.GetValue<string>())
            ? v.GetValue<string>()
            : fallback;
    }

    private static List<string> ReadStrings(JsonObject j, string key)
    {
        var found = new List<string>();
        // A missing key or a non-array gives an empty list; within an array, anything that is not
        // a string is skipped.
        if (j[key] is not JsonArray array)
        {
            return found;
        }
        foreach (var item in array)
        {
            if (item is JsonValue v && v.GetValueKind() == JsonValueKind.String)
            {
                found.Add(v.GetValue<string>());
            }
        }
        return found;
    }
}
