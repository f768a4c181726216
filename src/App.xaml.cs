namespace SpaceMap;

using System.IO;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using SpaceMap.Interop;
using SpaceMap.Models;

/// <summary>Application entry: parses the command line, starts the runtime with its log,
/// loads settings and saved surveys, reads an optional automation script, and installs
/// crash handlers that write a minidump next to the log.</summary>
public partial class App : Application
{
    MainWindow? window;
    static bool shutDown;

    public App()
    {
        // Before the runtime ever loads — the undocked path checks for bundled sibling files.
        Native.UseBundledLibrary();
        this.InitializeComponent();
        UnhandledException += (_, e) => { Crash.Report("XAML unhandled exception", e.Exception); };
        // Last-chance handler for exceptions on threads XAML does not see; the object may not be
        // an Exception, so it can arrive as null.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Crash.Report("unhandled exception", e.ExceptionObject as Exception);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Command line: environment args vs argv[0] — use the environment array.
        var argv = Environment.GetCommandLineArgs().Skip(1).ToArray();
        // On a parse failure cmd is null and err holds the reason shown above the usage text.
        CommandLine? cmd = CommandLine.Parse(argv, out string err);
        if (cmd == null || cmd.Help)
        {
            // 0x10 is the error icon for a bad command line, 0x40 the information icon for help;
            // exit code 2 marks bad usage, 0 a help request.
            Win32.MessageBox(0, (cmd == null ? err + "\n\n" : "") + CommandLine.Usage, "SpaceMap", cmd == null ? 0x10u : 0x40u);
            Environment.Exit(cmd == null ? 2 : 0);
            return;
        }

        AppState.Cli = cmd;
        AppState.LogPath = cmd.Log.Length > 0
            ? cmd.Log
            : Path.Combine(Log.LogDir(), "spacemap.log");
        // Dumps follow a custom --log path; the directory must exist before the first crash can
        // write there.
        string logDir = Path.GetDirectoryName(Path.GetFullPath(AppState.LogPath)) ?? Log.LogDir();
        // Crash minidumps land next to the log the user looks in.
        Directory.CreateDirectory(logDir);
        Crash.DumpDir = logDir;
        unsafe
        {
            // The native side gets a pinned, zero-terminated UTF-8 path, valid only inside this
            // block and so only during Init.
            fixed (byte* logFile = NativeStrings.Utf8Z(AppState.LogPath))
            {
                var io = new SmInitOptions
                {
                    AbiVersion = Sm.AbiVersion,
                    LogLevel = cmd.Verbose ? Sm.LogDebug : Sm.LogInfo,
                    LogFile = logFile,
                    GfxFlags = (cmd.Warp ? Sm.GfxWarp : 0u) | (cmd.DebugGfx ? Sm.GfxDebug : 0u),
                };
                // A nonzero result means the runtime is unusable, so the app exits with code 1
                // before any window is created.
                if (Native.Init(&io) != 0)
                {
                    Win32.MessageBox(0, "spacemap.dll could not start: " + NativeStrings.LastError(), "SpaceMap", 0x10);
                    Environment.Exit(1);
                    return;
                }
            }
        }
        // Logging is enabled only after Init succeeds, since it writes through the runtime.
        Log.Ready = true;
        uint ver = Native.Version();
        // The version packs major, minor and patch into bytes: 0x010203 prints as 1.2.3.
        Log.Info($"SpaceMap (WinUI 3) {AppState.Arch}, spacemap.dll {ver >> 16}.{(ver >> 8) & 0xFF}.{ver & 0xFF}, "
                  + $".NET {Environment.Version}, {Environment.CommandLine}");

        // Settings live beside the log's support dir.
        string support = Log.SupportDir();
        AppState.SettingsPath = Path.Combine(support, "settings.json");
        AppState.SurveysDir = Path.Combine(support, "surveys");
        AppState.Settings = AppSettings.Load(AppState.SettingsPath);
        Log.Info("settings " + AppState.SettingsPath);

        // Saved surveys: let the session know where they live.
        AppState.Session.Open(AppState.SurveysDir);
        AppState.Session.Live = cmd.LiveMap;
        if (!cmd.LiveMap) { Log.Info("live map off (--no-live-map)"); }
        if (cmd.Automation.Length > 0)
        {
            string text;
            try { text = File.ReadAllText(cmd.Automation); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // An unreadable file falls through as an empty script, so it is reported and
                // handled like one.
                text = "";
                Log.Error($"automation: cannot read {cmd.Automation}: {e.Message}");
            }
            string perr = "empty script";
            var s = text.Length > 0 ? AutomationScript.Parse(text, out perr) : null;
            // With --quit, a bad script ends the run with exit code 3 instead of opening a window
            // that would wait forever.
            if (s == null) { Log.Error("automation: " + perr); if (cmd.Quit) { Shutdown(); Environment.Exit(3); return; } }
            else { AppState.Script = s; Log.Info($"automation: {s.Count} commands from {cmd.Automation}"); }
        }

        window = new MainWindow();
        window.Closed += (_, _) => Shutdown();
        window.Start();
    }

    /// <summary>Cancel + close the ready survey + tear down the runtime. Single-shot.</summary>
    internal static void Shutdown()
    {
        // Both the window's Closed event and the script failure path can call this, and the
        // runtime must be shut down only once.
        if (shutDown) return;
        shutDown = true;
        AppState.Session.Cancel();
        AppState.Session.Close();
        Log.Info("exit");
        // Logging is turned off before Native.Shutdown so nothing writes through a runtime that is
        // being torn down.
        Log.Ready = false;
        Native.Shutdown();
    }
}
