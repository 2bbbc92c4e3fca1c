namespace WinRT.Pygmy_WinVtableClasses
{
    /// <summary>
    /// Exposes the metadata provider to WinRT through IXamlMetadataProvider alone, the same entry
    /// App also carries.
    /// </summary>
    internal sealed class Pygmy_Win_Pygmy_Win_XamlTypeInfo_XamlMetaDataProviderWinRTTypeDetails : global::WinRT.IWinRTExposedTypeDetails
    {
        public global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] GetExposedInterfaces()
        {
            return
            [
                new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                {
                    IID = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.IID,
                    Vtable = global::ABI.Microsoft.UI.Xaml.Markup.IXamlMetadataProviderMethods.AbiToProjectionVftablePtr
                },
            ];
        }
    }
}
