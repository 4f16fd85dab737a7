/*
 * Records the application's base directory in an environment variable, then ensures the Windows
 * App Runtime is loaded.
 */
using System;
using System.Runtime.CompilerServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // Set before the load call so that step can read the directory.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
