using System;
using System.Windows;
using System.Windows.Interop;

namespace ModuleMainWindow
{
    /// <summary>
    /// Base of the detail windows: the view model is the DataContext, and the caption buttons can
    /// be shown or hidden once the window has its handle.
    /// </summary>
    public class BaseWindow : Window
    {
        private const int GWL_STYLE = -16;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const int WS_SYSMENU = 0x00080000;

        public BaseWindowViewModel ViewModel
        {
            get => DataContext as BaseWindowViewModel;
            set => DataContext = value;
        }

        /// <summary>
        /// Call from OnSourceInitialized or later; before that the window has no handle and nothing
        /// changes. Hiding the close button hides the system menu with it.
        /// </summary>
        protected void SetWindowButtonsVisibility(bool minButtonVisibility, bool maxButtonVisibility, bool closeButtonVisibility)
        {
            IntPtr hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd == IntPtr.Zero)
                return;

            int style = NativeMethods.GetWindowLong(hwnd, GWL_STYLE);
            style = minButtonVisibility ? style | WS_MINIMIZEBOX : style & ~WS_MINIMIZEBOX;
            style = maxButtonVisibility ? style | WS_MAXIMIZEBOX : style & ~WS_MAXIMIZEBOX;
            style = closeButtonVisibility ? style | WS_SYSMENU : style & ~WS_SYSMENU;
            NativeMethods.SetWindowLong(hwnd, GWL_STYLE, style);
        }
    }
}
