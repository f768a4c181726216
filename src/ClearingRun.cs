using System.Runtime.InteropServices;
using System.Text;
using SpaceMap.Interop;
using SpaceMap.Models;

namespace SpaceMap;

#nullable enable

/// <summary>
/// Marshals the selected roots and crosses into the engine, which clears
/// every one of them.
///
/// The engine reads its pointers while the call is in flight, so nothing
/// here may return until it has — these are synchronous calls, and the pins
/// live across exactly one of them.
/// </summary>
internal static class ClearingRun
{
    /// <summary>
    /// Trashes or permanently deletes every path, in argument order. The
    /// returned array says what happened to each, positionally; a refusal
    /// of the whole call comes back as
    /// <see cref="Sm.ClearFailed"/> on every row with the engine's last error.
    /// </summary>
    public static unsafe SmClearResult[] Run(string[] paths, bool trash)
    {
        // Each row is filled in by the engine, or by the refusal loop below; an empty input
        // returns at once without calling it.
        var results = new SmClearResult[paths.Length];
        if (paths.Length == 0)
        {
            return results;
        }
        var pins = new GCHandle[paths.Length];
        var pointers = new IntPtr[paths.Length];
        try
        {
            for (var i = 0; i < paths.Length; i++)
            {
                // Every UTF-8 string stays pinned until the finally block, so the addresses handed
                // to the engine stay valid for the whole call.
                pins[i] = GCHandle.Alloc(NativeStrings.Utf8Z(paths[i]), GCHandleType.Pinned);
                pointers[i] = pins[i].AddrOfPinnedObject();
            }
            int cleared;
            fixed (IntPtr* roots = pointers)
            fixed (SmClearResult* outResults = results)
            {
                cleared = trash
                    ? Native.TrashPaths((byte**)roots, paths.Length, outResults)
                    : Native.DeletePaths((byte**)roots, paths.Length, outResults);
            }
            Log.Info($"{(trash ? "sm_trash_paths" : "sm_delete_paths")}: {cleared} of {paths.Length} cleared");

            // A negative count means the engine refused the whole call; every row is then
            // overwritten with the same error.
            if (cleared < 0)
            {
                var why = NativeStrings.LastError();
                for (var i = 0; i < results.Length; i++)
                {
                    results[i].Outcome = Sm.ClearFailed;
                    WriteMessage(ref results[i], why);
                }
            }
        }
        finally
        {
            // IsAllocated skips slots never reached when allocation threw partway through the
            // loop.
            foreach (var pin in pins)
            {
                if (pin.IsAllocated)
                {
                    pin.Free();
                }
            }
        }
        return results;
    }

    private static unsafe void WriteMessage(ref SmClearResult r, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // The cap at 255 assumes a Message buffer of at least 256 bytes, so the terminating zero
        // always fits; a cut can fall inside a multi-byte UTF-8 character.
        var n = Math.Min(bytes.Length, 255); // always NUL-terminated
        fixed (byte* dst = r.Message)
        {
            for (var i = 0; i < n; i++)
            {
                dst[i] = bytes[i];
            }
            dst[n] = 0;
        }
    }
}
