/*
 * Backs one context-menu entry: an id, a display name, an optional command with its parameter, a
 * check state and child entries. The icon is held as a System.Drawing.Icon and turned into a WPF
 * Image only when IconImage is first read. The result is then cached in the field. SetIcon, called
 * from the constructor, rejects null or zero-size icons so that the getter only converts usable
 * ones. Dispose drops the command, disposes and drops the parameter, and blanks the strings.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Welnolin;
using ModuleMainWindow.Helpers;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using Image = System.Windows.Controls.Image;

namespace ModuleMainWindow
{
    public sealed class ContentItemContextAction : BaseViewModel, IContentItemContextAction
    {
        private bool _disposed;

        private string _id;
        private string _name;
        private bool _isChecked;

        private DelegateCommand<IContentItemAction> _menuCommand;

        private IContentItemAction _menuCommandParameter;
        
        private Icon _icon;
        private Image _iconImage;

        private string _inputGestureText = "";

        /// <summary>
        /// The collection is created once per instance and only exposes children. Callers fill it,
        /// and Dispose leaves it untouched.
        /// </summary>
        public ObservableCollection<IContentItemContextAction> SubMenuItems { get; } =
            new ObservableCollection<IContentItemContextAction>();

        public ContentItemContextAction(
            string id,
            string name,
            Icon icon = null,
            DelegateCommand<IContentItemAction> menuCommand = null,
            IContentItemAction menuCommandParameter = null,
            bool isCheckable = false,
            bool isChecked = false)
        {
            _id = id;
            _name = name;
            _menuCommand = menuCommand;
            IsCheckable = isCheckable;
            _isChecked = isChecked;
            _menuCommandParameter = menuCommandParameter;

            SetIcon(icon);
        }

        public string Id
        {
            get => _id;
            set
            {
                if (_id == value) return;
                _id = value;
                OnPropertyChanged();
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                if (_name == value) return;
                _name = value;
                OnPropertyChanged();
            }
        }

        public DelegateCommand<IContentItemAction> MenuCommand
        {
            get => _menuCommand;
            set
            {
                if (ReferenceEquals(_menuCommand, value)) return;
                _menuCommand = value;
                OnPropertyChanged();
            }
        }

        public Icon Icon => _icon;

        /// <summary>
        /// An icon whose Size is empty counts as no icon, so no conversion is tried for it.
        /// </summary>
        private bool HasValidIcon => _icon != null && _icon.Size.IsEmpty == false;

        public Image IconImage
        {
            get
            {
                // Conversion runs only on a cache miss with a valid icon. If it throws, the error
                // is logged and null is returned, so the next read tries again.
                if (_iconImage == null && HasValidIcon)
                {
                    try
                    {
                        BitmapSource wpfBitmap;
                        // The using block releases the GDI+ bitmap once the WPF source has been
                        // built from it.
                        using (var bitmap = _icon.ToBitmap())
                        {
                            // GetHbitmap creates a GDI handle that the caller owns. DeleteObject
                            // below frees it after CreateBitmapSourceFromHBitmap has copied the
                            // pixels.
                            var hbitmap = bitmap.GetHbitmap();
                            // A zero palette handle and Int32Rect.Empty take the whole bitmap, and
                            // the size options keep its pixel width and height.
                            wpfBitmap = Imaging.CreateBitmapSourceFromHBitmap(
                                hbitmap,
                                IntPtr.Zero,
                                Int32Rect.Empty,
                                BitmapSizeOptions.FromWidthAndHeight(bitmap.Width, bitmap.Height));

                            Helpers.NativeMethods.DeleteObject(hbitmap);
                        }

                        var img = new Image {Source = wpfBitmap};

                        // The cache is filled directly through the field, so reading the image
                        // raises no PropertyChanged.
                        _iconImage = img;
                    }
                    catch (Exception exc)
                    {
                        Platform.Current.GetLogWriter("UI")
                            .Error("Exception while trying to generate ContentItemContextAction IconImage", exc);
                    }
                }

                return _iconImage;
            }
            // Notification fires only when a non-null image is cleared or a different instance is
            // set. Setting null while already null does nothing.
            private set
            {
                switch (value)
                {
                    case null when _iconImage != null:
                        _iconImage = null;
                        OnPropertyChanged();
                        break;
                    case Image v when !ReferenceEquals(v, _iconImage):
                        _iconImage = value;
                        OnPropertyChanged();
                        break;
                }
            }
        }

        public IContentItemAction MenuCommandParameter
        {
            get => _menuCommandParameter;
            set
            {
                if (ReferenceEquals(_menuCommandParameter, value)) return;
                _menuCommandParameter = value;
                OnPropertyChanged();
            }
        }

        public string InputGestureText
        {
            get => _inputGestureText;
            set
            {
                if (_inputGestureText == value) return;
                _inputGestureText = value;
                OnPropertyChanged();
            }
        }

        public bool IsCheckable { get; }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Returns true only when a new, non-empty icon is stored. Passing null while no icon is
        /// held, or the same instance again, returns false at once. An icon with an empty Size
        /// clears both the icon and the cached image.
        /// </summary>
        private bool SetIcon(Icon ico)
        {
            if (_icon == null && ico == null ||
                ReferenceEquals(_icon, ico))
            {
                return false;
            }

            try
            {
                if (ico == null || ico.Size.IsEmpty)
                {
                    _icon = null;
                    IconImage = null;
                    return false;
                }

                _icon = ico;
                return true;
            }
            catch (Exception exc)
            {
                Platform.Current.GetLogWriter("UI")
                    .Error("Exception while trying to update ContentItemContextAction Icon", exc);
            }

            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // The references are dropped and the strings reset to empty, so a disposed entry shows
            // no name or id.
            if (disposing)
            {
                _menuCommand = null;
                ((IDisposable)_menuCommandParameter)?.Dispose();
                _menuCommandParameter = null;
                _icon = null;
                _iconImage = null;
                _name = "";
                _id = "";
                _inputGestureText = "";
            }

            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}
