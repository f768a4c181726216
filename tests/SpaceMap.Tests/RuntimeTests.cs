/*
 * Checks that a log line reaches the runtime's log file tagged winui and info, and that init with
 * ABI version 2 is refused with a reason naming the ABI.
 */
using SpaceMap.Interop;
using SpaceMap.Models;

namespace SpaceMap.Tests;

public unsafe class RuntimeTests
{
    [Fact]
    public void LogLandsInTheLogFile()
    {
        Runtime.Start();
        var marker = "runtime test " + Guid.NewGuid();
        Log.Info(marker);
        var line = File.ReadAllLines(Runtime.LogPath).Single(l => l.Contains(marker));
        Assert.Contains("winui: " + marker, line);
        Assert.Contains("info", line);
    }

    [Fact]
    public void AnotherAbiIsRefusedWithItsReason()
    {
        var io = new SmInitOptions { AbiVersion = 2u };
        Assert.NotEqual(0, Native.Init(&io));
        Assert.Contains("ABI", NativeStrings.LastError());
    }
}
