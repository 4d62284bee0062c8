using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using LanbeNo.Ui.Infrastructure;

using Forms = System.Windows.Forms;

namespace LanbeNo.Ui
{
    /// <summary>
    /// The main window. Its size, position, state and visibility are bound to the shell view model,
    /// which is also told of activation, closing, deactivation, the window handle and the hotkey
    /// keys (Ctrl shows the hotkeys, Ctrl+1..9 presses a button). The tray icon shows the taskbar
    /// icon (or the view model's tray icon) and the view model's tray menu.
    /// </summary>
    public partial class Shell : Window
    {
        private readonly IShellViewModel _viewModel;
        private readonly Forms.NotifyIcon _trayIcon;

        public Shell(IShellViewModel viewModel)
        {
            _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));

            InitializeComponent();

            Activated += viewModel.OnWindowActivated;
            Closing += viewModel.OnWindowClosing;
            Deactivated += viewModel.OnWindowDeactivated;
            SourceInitialized += (sender, e) => viewModel.WindowHandle = new WindowInteropHelper(this).Handle;
            PreviewKeyDown += Shell_PreviewKeyDown;
            PreviewKeyUp += Shell_PreviewKeyUp;

            _trayIcon = new Forms.NotifyIcon { ContextMenuStrip = new Forms.ContextMenuStrip() };
            _trayIcon.DoubleClick += (sender, e) => viewModel.ActivateShellCommand.Execute();
            _trayIcon.ContextMenuStrip.Opening += (sender, e) => FillMenu(_trayIcon.ContextMenuStrip.Items, viewModel.SystrayContextMenuItems);
            FillMenu(_trayIcon.ContextMenuStrip.Items, viewModel.SystrayContextMenuItems);
            viewModel.PropertyChanged += ViewModel_PropertyChanged;
            if (viewModel.TaskBarModel is INotifyPropertyChanged taskbarModel)
            {
                taskbarModel.PropertyChanged += ViewModel_PropertyChanged;
            }
            UpdateTrayIcon();
            _trayIcon.Visible = true;

            // Last, since the bound visibility may show the window at once.
            DataContext = viewModel;

            // The window is only hidden when closed, so the tray icon goes with the application.
            Application.Current.Exit += (sender, e) => _trayIcon.Dispose();
        }

        private void Shell_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                if (!e.IsRepeat)
                {
                    _viewModel.PreviewHotkeys(true);
                }
            }
            else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key >= Key.D1 && e.Key <= Key.D9)
            {
                e.Handled = _viewModel.SelectUiButton(e.Key);
            }
        }

        private void Shell_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftCtrl || e.Key == Key.RightCtrl)
            {
                _viewModel.PreviewHotkeys(false);
            }
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "TrayIconSource":
                case "Icon":
                case nameof(IShellViewModel.WindowTitle):
                    Dispatcher.BeginInvoke(new Action(UpdateTrayIcon));
                    break;
            }
        }

        /// <summary>
        /// The tray shows the view model's tray icon when it has one, else the taskbar icon of the
        /// application state; its tooltip is the window title (the tray takes 63 characters).
        /// </summary>
        private void UpdateTrayIcon()
        {
            var source = (_viewModel as ShellViewModel)?.TrayIconSource ?? _viewModel.TaskBarModel?.Icon;
            var icon = ToIcon(source as BitmapSource);
            if (icon != null)
            {
                var previous = _trayIcon.Icon;
                _trayIcon.Icon = icon;
                previous?.Dispose();
            }

            var title = _viewModel.WindowTitle ?? "";
            _trayIcon.Text = title.Length > 63 ? title.Substring(0, 63) : title;
        }

        /// <summary>
        /// The image as an icon: its PNG in a one-image .ico.
        /// </summary>
        private static System.Drawing.Icon ToIcon(BitmapSource source)
        {
            if (source == null)
            {
                return null;
            }

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using (var png = new MemoryStream())
            using (var ico = new MemoryStream())
            using (var writer = new BinaryWriter(ico))
            {
                encoder.Save(png);
                // ICONDIR (reserved, type 1, one image), then its ICONDIRENTRY (0 = 256 pixels).
                writer.Write((short)0);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write((byte)Math.Min(source.PixelWidth, 256));
                writer.Write((byte)Math.Min(source.PixelHeight, 256));
                writer.Write((short)0);
                writer.Write((short)1);
                writer.Write((short)32);
                writer.Write((int)png.Length);
                writer.Write(22);
                png.WriteTo(ico);
                ico.Position = 0;
                return new System.Drawing.Icon(ico);
            }
        }

        /// <summary>
        /// The tray menu as the items are now: a null item is a separator, an item with children a
        /// sub-menu; clicking an item runs its command.
        /// </summary>
        private static void FillMenu(Forms.ToolStripItemCollection items, IEnumerable<IContextMenuItem> menuItems)
        {
            foreach (Forms.ToolStripItem old in items.Cast<Forms.ToolStripItem>().ToArray())
            {
                old.Dispose();
            }

            foreach (var item in menuItems ?? Enumerable.Empty<IContextMenuItem>())
            {
                if (item == null)
                {
                    items.Add(new Forms.ToolStripSeparator());
                    continue;
                }

                var menuItem = new Forms.ToolStripMenuItem(item.Header, item.Icon?.ToBitmap())
                {
                    Enabled = item.IsEnabled,
                    Checked = item.IsChecked
                };
                menuItem.Click += (sender, e) =>
                {
                    if (item.Command != null && item.Command.CanExecute(item.CommandParameters))
                    {
                        item.Command.Execute(item.CommandParameters);
                    }
                };
                if (item.HasChildren)
                {
                    FillMenu(menuItem.DropDownItems, item.Children);
                }

                items.Add(menuItem);
            }
        }
    }
}
