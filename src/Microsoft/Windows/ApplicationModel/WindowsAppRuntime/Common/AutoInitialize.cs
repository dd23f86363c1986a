using System.Runtime.CompilerServices;
using Microsoft.Windows.ApplicationModel.WindowsAppRuntime;
using Microsoft.Win32.SafeHandles;
using System.Diagnostics.CodeAnalysis;
#if !HAS_EXCEPTIONAL_JIT
#endif


namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    internal class AutoInitialize
    {
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            global::Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
