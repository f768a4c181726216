#pragma warning disable 1591

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    using global::System.Runtime.InteropServices;

    /// <summary>
    /// Entry point that makes sure the Windows App SDK runtime is loaded
    /// for an unpackaged app.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Returns an HRESULT as a plain int, so a failure to load shows up only in the returned
        /// value, never as an exception.
        /// </summary>
        [DllImport("Microsoft.WindowsAppRuntime.dll",
                   EntryPoint = "WindowsAppRuntime_EnsureIsLoaded",
                   CharSet = CharSet.Unicode,
                   ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}

#pragma warning restore 1591
