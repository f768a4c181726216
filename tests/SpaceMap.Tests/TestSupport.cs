using System.Runtime.InteropServices;
using SpaceMap.Interop;
using SpaceMap.Models;

// The core keeps one log and one last error per thread, and scans share the disk: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpaceMap.Tests;

/// <summary>The runtime started once, as App.OnLaunched starts it, with its log in a temp folder.</summary>
internal static unsafe class Runtime
{
    public static readonly string LogPath = Path.Combine(Path.GetTempPath(), $"spacemap-tests-{Environment.ProcessId}.log");

    static bool started;

    public static void Start()
    {
        if (started) return;
        fixed (byte* logFile = NativeStrings.Utf8Z(LogPath))
        {
            var io = new SmInitOptions { AbiVersion = 1u, LogLevel = 0, LogFile = logFile };
            Assert.Equal(0, Native.Init(&io));
        }
        Log.Ready = true;
        started = true;
    }
}

/// <summary>
/// A folder of the test's own, deleted with the test. Home makes it the user's home for the
/// program and for the core alike (USERPROFILE for Log.HomeDir, HOME and XDG_DATA_HOME for the
/// native side, which reads the process environment, not .NET's copy of it).
/// </summary>
internal sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("spacemap-").FullName;

    public string Make(string relative, long bytes = -1)
    {
        var full = System.IO.Path.Combine(Path, relative);
        if (bytes < 0) { Directory.CreateDirectory(full); return full; }
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, new byte[bytes]);
        return full;
    }

    public void Home()
    {
        SetEnv("USERPROFILE", Path);
        SetEnv("HOME", Path);
        SetEnv("XDG_DATA_HOME", System.IO.Path.Combine(Path, ".local", "share"));
    }

    [DllImport("libc", EntryPoint = "setenv")]
    static extern int NativeSetEnv(string name, string value, int overwrite);

    static void SetEnv(string name, string value)
    {
        Environment.SetEnvironmentVariable(name, value);
        NativeSetEnv(name, value, 1);
    }

    public void Dispose()
    {
        // Unreadable folders a test made are opened again so that the delete reaches them.
        foreach (var dir in Directory.EnumerateDirectories(Path, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try { Directory.Delete(Path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

/// <summary>
/// The UI thread's part, played by the test: ScanSession continues on the context it was called
/// from, so the test installs this one and runs what was posted while it waits.
/// </summary>
internal sealed class Pump : SynchronizationContext
{
    readonly Queue<(SendOrPostCallback, object?)> queue = new();

    public Pump() => SetSynchronizationContext(this);

    public override void Post(SendOrPostCallback d, object? state)
    {
        lock (queue) queue.Enqueue((d, state));
    }

    /// <summary>Runs posted work until done() holds; false when 30 s passed first.</summary>
    public bool Until(Func<bool> done)
    {
        var deadline = Environment.TickCount64 + 30_000;
        while (!done())
        {
            if (Environment.TickCount64 > deadline) return false;
            (SendOrPostCallback, object?) next = default;
            bool any;
            lock (queue) any = queue.TryDequeue(out next);
            if (any) next.Item1(next.Item2);
            else Thread.Sleep(5);
        }
        return true;
    }

    /// <summary>
    /// Scans root through the session as MainWindow's 100 ms timer does (Poll until a task
    /// comes back, then its continuation) and returns the final phase.
    /// </summary>
    public Phase Scan(ScanSession session, string root, AppSettings settings)
    {
        Assert.True(session.Start(root, "", true, settings), session.Error);
        Task? done = null;
        Assert.True(Until(() => (done ??= session.Poll(settings)) != null && done.IsCompleted && !session.Busy));
        return session.Phase;
    }
}
