using System;
using System.Windows;
using Welnolin;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// Base of the view models of the detail windows: title, size, visibility and state of the
    /// window, the window it is shown in, and the always-on-top setting read under the window's name.
    /// </summary>
    public abstract class BaseWindowViewModel : BaseViewModel
    {
        protected readonly LogWriter p_log;
        private WeakReference<Window> _window;
        private WindowState _currentWindowState;
        private bool _currentWindowVisible;

        /// <summary>
        /// A zero width or height of the size leaves that side to the content.
        /// </summary>
        protected BaseWindowViewModel(string windowName, LogWriter log, bool showInTaskbar, bool showAlwaysOnTopDefault, Size size)
        {
            WindowName = windowName ?? throw new ArgumentNullException(nameof(windowName));
            p_log = log ?? throw new ArgumentNullException(nameof(log));
            ShowInTaskbar = showInTaskbar;
            ShowAlwaysOnTopDefault = showAlwaysOnTopDefault;
            WindowWidth = size.Width > 0 ? size.Width : double.NaN;
            WindowHeight = size.Height > 0 ? size.Height : double.NaN;
        }

        public string WindowName { get; }

        public bool ShowInTaskbar { get; }

        private bool ShowAlwaysOnTopDefault { get; }

        public double WindowWidth { get; }

        public double WindowHeight { get; }

        public virtual string WindowTitle => WindowName;

        public bool ShowAlwaysOnTop => LanbeNoSettings.GetSetting(WindowName, "AlwaysOnTop", ShowAlwaysOnTopDefault);

        public WindowState CurrentWindowState
        {
            get => _currentWindowState;
            set => Set(ref _currentWindowState, value);
        }

        public bool CurrentWindowVisible
        {
            get => _currentWindowVisible;
            set
            {
                if (Set(ref _currentWindowVisible, value))
                    OnPropertyChanged(nameof(WindowVisibility));
            }
        }

        public Visibility WindowVisibility => _currentWindowVisible ? Visibility.Visible : Visibility.Hidden;

        protected void InvalidateWindowTitle()
        {
            OnPropertyChanged(nameof(WindowTitle));
        }

        protected void SetWindow(Window window)
        {
            if (window != null)
                _window = new WeakReference<Window>(window);
        }

        public Window GetWindow()
        {
            Window window = null;
            _window?.TryGetTarget(out window);
            return window;
        }

        /// <summary>
        /// Closes the window the view model was last activated in; the window disposes the view model.
        /// </summary>
        public void Close()
        {
            GetWindow()?.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _window = null;
            base.Dispose(disposing);
        }
    }
}
