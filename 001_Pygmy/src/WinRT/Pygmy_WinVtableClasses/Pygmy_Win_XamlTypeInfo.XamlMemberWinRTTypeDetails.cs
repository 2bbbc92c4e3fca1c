namespace WinRT.Pygmy_WinVtableClasses
{
    /// <summary>
    /// Exposes the XAML member type to WinRT through its single IXamlMember interface entry.
    /// </summary>
    internal sealed class Pygmy_Win_Pygmy_Win_XamlTypeInfo_XamlMemberWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return
            [
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMemberMethods.AbiToProjectionVftablePtr
                },
            ];
        }
    }
}
