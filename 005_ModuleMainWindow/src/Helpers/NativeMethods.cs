/*
 * Declares a P/Invoke into gdi32.dll for freeing GDI object handles.
 */
using System;
using System.Runtime.InteropServices;

namespace ModuleMainWindow.Helpers
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Returns false when the handle could not be freed.
        /// </summary>
        [DllImport("gdi32.dll")]
        internal static extern bool DeleteObject(IntPtr hObject);
    }
}
