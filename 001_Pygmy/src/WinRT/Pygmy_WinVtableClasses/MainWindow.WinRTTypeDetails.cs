namespace WinRT.Pygmy_WinVtableClasses
{
    /// <summary>
    /// Exposes MainWindow to WinRT only as IComponentConnector, which XAML uses to connect markup
    /// elements.
    /// </summary>
    internal sealed class Pygmy_Win_MainWindowWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return
            [
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
                },
            ];
        }
    }
}
