/*
 * Keeps process-wide static state: an architecture label, the command line, settings and their
 * file paths, one scan session and an automation script; SaveSettings writes the settings to disk.
 */
using SpaceMap.Models;
using System;
using System.Collections.Generic;

namespace SpaceMap;

// Static process-wide state.
internal static class AppState
{
    /// <summary>
    /// Non-Windows platforms always get "x64"; on Windows, any architecture other than Arm64 or X86
    /// also maps to "x64".
    /// </summary>
    public static readonly string Arch = OperatingSystem.IsWindows()
        ? System.Runtime.InteropServices.RuntimeInformation.OSArchitecture switch
        {
            System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
            System.Runtime.InteropServices.Architecture.X86 => "x86",
            _ => "x64",
        }
        : "x64";

    public static CommandLine? Cli { get; set; }
    public static AppSettings? Settings { get; set; }
    public static ScanSession Session { get; } = new();
    public static string SettingsPath { get; set; } = "";
    public static string SurveysDir { get; set; } = "";
    public static string LogPath { get; set; } = "";
    public static List<AutomationCommand> Script { get; set; } = new();

    public static void SaveSettings()
    {
        // Settings must be assigned before this call; a null returned error means the save
        // succeeded.
        string? error = Settings!.Save(SettingsPath);
        if (error != null) Log.Error("cannot save settings: " + error);
    }
}
