using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;
using Windows.Foundation;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    /// <summary>
    /// Content is copy from WindowsAppRuntimeInstallerCS/WindowsAppRuntimeInstallerCS/Installer/Runtimes/WindowsAppRuntime/AutoInitialize.cs
    /// </summary>
    class AutoInitialize
    {
        /// <summary>
        /// Runs when the module loads, ahead of App and any WinUI type use.
        /// </summary>
        [ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            // Access the WindowsAppSDK and WinUI3 to ensure that the required DLL's
            // are loaded before any other actions, e.g. before any packaged dependencies
            // are resolved for the app.
            Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    /// <summary>
    /// Content is copy from WindowsAppRuntimeInstallerCS/WindowsAppRuntimeInstaller/UndockedRegFreeWinRTCS/AutoInitialize.cs
    /// </summary>
    class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // We recommend setting the environment variables ahead of any add-dependencies calls
            // in case one or more of them are in windows app sdk framework package.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            // The process id pairs the base directory with this process, so a child that inherits
            // the environment can tell the value was not set for it.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
            // Both variables must be set before this call, since loading may resolve dependencies
            // from the framework package. A failed load is thrown here, at start-up, with its HRESULT.
            Marshal.ThrowExceptionForHR(NativeMethods.WindowsAppRuntime_EnsureIsLoaded());
        }
    }
}
