namespace WinRT.Pygmy_WinGenericHelpers
{
    internal static partial class GlobalVtableLookup
    {
        /// <summary>
        /// Runs at module load, so both lookups are registered before any object is passed to
        /// WinRT.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            global::WinRT.ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup(LookupVtableEntries);
            global::WinRT.ComWrappersSupport.RegisterTypeRuntimeClassNameLookup(LookupRuntimeClassName);
        }
        /// <summary>
        /// Only the three listed types get an entry, each exposed as IDisposable; every other type
        /// gets null.
        /// </summary>
        private static global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry[] LookupVtableEntries(global::System.Type type)
        {
            var typeFullName = type.ToString();
            if (typeFullName == "System.Security.SecureString" ||
                typeFullName == "Microsoft.Data.SqlClient.SqlConnection" ||
                typeFullName == "System.IO.FileStream")
            {
                return
                [
                    new global::System.Runtime.InteropServices.ComWrappers.ComInterfaceEntry
                    {
                        IID = global::ABI.System.IDisposableMethods.IID,
                        Vtable = global::ABI.System.IDisposableMethods.AbiToProjectionVftablePtr
                    },
                ];
            }
            return null;
        }
        /// <summary>
        /// Matches the same three types as LookupVtableEntries and names them IClosable; other
        /// types get null.
        /// </summary>
        private static string LookupRuntimeClassName(global::System.Type type)
        {
            var typeFullName = type.ToString();
            if (typeFullName == "System.Security.SecureString" ||
                typeFullName == "Microsoft.Data.SqlClient.SqlConnection" ||
                typeFullName == "System.IO.FileStream")
            {
                return "Windows.Foundation.IClosable";
            }
            return null;
        }
    }
}
