namespace SpaceMap;

using System;
using System.IO;
using System.Threading;
using SpaceMap.Interop;
using SpaceMap.Models;

/// <summary>Crash handling: every unhandled exception (WinUI's Application.UnhandledException
/// and the AppDomain's last-chance) writes a Windows minidump next to the log, notes it and the
/// stack in the log, and leaves a text copy of the exception beside the dump.</summary>
internal static class Crash
{
    /// <summary>Where minidumps land: the log's directory, or the temp dir before the log opens.</summary>
    public static string DumpDir { get; set; } = "";

    private static int reported;

    /// <summary>Report an unhandled exception; only the first one in a process is dumped.</summary>
    public static void Report(string what, Exception? e)
    {
        // Both handlers may fire for one fault, or from several threads at once; only the first
        // caller gets past here.
        if (Interlocked.Exchange(ref reported, 1) != 0) return;
        string dump = Path.Combine(
            DumpDir.Length > 0 ? DumpDir : Path.GetTempPath(),
            $"spacemap-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.dmp");
        bool dumped = Win32.WriteMiniDump(dump);
        // Even when the dump fails, the path is still logged so it is clear where it was meant to
        // go.
        Log.Error($"{what}: {e?.GetType().FullName}: {e?.Message}; minidump {(dumped ? "" : "NOT written ")}{dump}");
        if (e?.StackTrace != null)
        {
            Log.Error("stack: " + e.StackTrace.Replace(Environment.NewLine, " | "));
        }
        // A copy of the message next to the dump, for triage without a debugger.
        try { File.WriteAllText(Path.ChangeExtension(dump, ".txt"), $"{what}\n{e}\n"); }
        catch (IOException) { }
    }
}
