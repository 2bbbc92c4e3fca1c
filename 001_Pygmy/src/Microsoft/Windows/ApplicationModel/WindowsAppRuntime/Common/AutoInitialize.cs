namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common
{
    internal partial class AutoInitialize
    {
        /// <summary>
        /// Runs at module load, so the runtime is loaded before app code.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeWindowsAppSDK()
        {
            global::Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
        }
    }
}
