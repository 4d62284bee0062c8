using System;
using System.Runtime.InteropServices;
using System.Security;

namespace LanbeNo.Ui.OutlookInterop {
    /// <summary>
    /// Because PreserveSig is false, a failing HRESULT from GetActiveObject, such as when no
    /// running instance is registered, is thrown as an exception instead of returned, so callers
    /// must catch it.
    /// </summary>
    internal class NativeMethods {

        /// <summary>
        /// Gets a reference to an already running instance of an application (not a new instance).
        /// </summary>
        /// <param name="rclsid">The CLSID of the object to retrieve.</param>
        /// <param name="reserved">Reserved for future use. This parameter must be NULL.</param>
        /// <param name="ppunk">The requested interface pointer to the active object.</param>
        /// <remarks>http://msdn.microsoft.com/library/default.asp?url=/library/en-us/com/htm/cmf_gaso_1hxp.asp</remarks>
        [DllImport("oleaut32.dll",
             EntryPoint = "GetActiveObject", PreserveSig = false)]
        [SuppressUnmanagedCodeSecurity]
        [SecurityCritical]
        public static extern void GetActiveObject(
            ref Guid rclsid,
            IntPtr reserved,
            [MarshalAs(UnmanagedType.Interface)] out Object ppunk);
    }
}
