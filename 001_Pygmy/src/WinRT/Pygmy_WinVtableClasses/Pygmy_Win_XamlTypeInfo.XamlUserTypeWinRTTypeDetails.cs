namespace WinRT.Pygmy_WinVtableClasses
{
    /// <summary>
    /// Exposes the XAML user type to WinRT through its single IXamlType interface entry.
    /// </summary>
    internal sealed class Pygmy_Win_Pygmy_Win_XamlTypeInfo_XamlUserTypeWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return
            [
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
                },
            ];
        }
    }
}
