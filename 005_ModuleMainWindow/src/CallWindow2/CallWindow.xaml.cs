/*
 * The window hooks its view model's activation handlers when built, gives the view model itself
 * once a native handle exists, and drives the taskbar and caption flashing through the Win32
 * FlashWindowEx call. Closing unhooks those handlers again.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using LanbeNo.Ui.Infrastructure;
using Unity;

namespace ModuleMainWindow.CallWindow2
{
    /// <summary>
    /// Interaction logic for CallWindow.xaml: the window of one call. It flashes while a call
    /// rings, in the way the CallWindow/FlashMode setting chooses.
    /// </summary>
    public partial class CallWindow : Window
    {
        /// <summary>
        /// Flags for FlashWindowEx, combined with bitwise or; FLASHW_STOP alone ends any flashing.
        /// </summary>
        private const uint FLASHW_STOP = 0;
        private const uint FLASHW_CAPTION = 1;
        private const uint FLASHW_TRAY = 2;
        private const uint FLASHW_TIMER = 4;

        /// <summary>
        /// Sequential layout keeps the fields in the order FlashWindowEx reads them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        public CallWindow(IUnityContainer container, CallWindowViewModel viewModel)
        {
            InitializeComponent();

            ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            Activated += viewModel.OnWindowActivated;
            Deactivated += viewModel.OnWindowDeactivated;
            Closed += OnWindow_Closed;
        }

        /// <summary>
        /// The view model gets the window once it has a handle, so a ringing call can flash it.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var viewModel = ViewModel;
            if (viewModel != null)
                viewModel.Window = this;
        }

        public CallWindowViewModel ViewModel
        {
            get => DataContext as CallWindowViewModel;
            set => DataContext = value;
        }

        public void StartFlashCallWindow()
        {
            // A missing setting counts as FlashAll; modes are compared by their enum names as
            // text.
            var mode = LanbeNoSettings.GetSetting("CallWindow", "FlashMode", NativeMethods.FlashModes.FlashAll.ToString());
            if (mode == NativeMethods.FlashModes.FlashDisabled.ToString())
                return;

            // FlashTrayOnly gives 2|4 = 6 and flashes only the taskbar button. Any other text,
            // including an unknown one, gives 1|2|4 = 7, which also flashes the caption.
            Flash(mode == NativeMethods.FlashModes.FlashTrayOnly.ToString() ? FLASHW_TRAY | FLASHW_TIMER : FLASHW_CAPTION | FLASHW_TRAY | FLASHW_TIMER);
        }

        public void StopFlashCallWindow()
        {
            Flash(FLASHW_STOP);
        }

        public void ActivateAlwaysOnTop()
        {
            Topmost = true;
        }

        private void Flash(uint flags)
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // Before the handle exists, the call does nothing.
            if (hwnd == IntPtr.Zero)
                return;

            // With FLASHW_TIMER the window keeps flashing until Flash(FLASHW_STOP) is called. A
            // timeout of 0 uses the system's default flash rate.
            var info = new FLASHWINFO { hwnd = hwnd, dwFlags = flags, uCount = uint.MaxValue, dwTimeout = 0 };
            // FlashWindowEx needs the structure's size in cbSize.
            info.cbSize = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }

        /// <summary>
        /// Unhooks the view model; disposing it is left to the content view model that made it.
        /// </summary>
        private void OnWindow_Closed(object sender, EventArgs e)
        {
            Closed -= OnWindow_Closed;
            var viewModel = ViewModel;
            if (viewModel != null)
            {
                Activated -= viewModel.OnWindowActivated;
                Deactivated -= viewModel.OnWindowDeactivated;
                // Window is cleared only if it still points here, so a view model already given
                // another window keeps it.
                if (viewModel.Window == this)
                    viewModel.Window = null;
            }
        }
    }
}
