using System;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal partial class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            // The variable is set before the runtime is loaded, so the load can see it.
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);
            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
