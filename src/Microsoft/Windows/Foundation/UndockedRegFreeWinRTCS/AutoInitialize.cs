using Microsoft.Windows.ApplicationModel.WindowsAppRuntime;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics.CodeAnalysis;
#if !HAS_EXCEPTIONAL_JIT
#endif
using System;
using System.Globalization;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            System.Environment.SetEnvironmentVariable(
                "MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY",
                System.AppContext.BaseDirectory);
            System.Environment.SetEnvironmentVariable(
                "MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID",
                System.Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture));

            NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
