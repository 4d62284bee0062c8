/*
 * Holds one entry of a context menu tree as a bindable view model, with an id, header, command,
 * parameters and priority. An optional GDI icon is converted into WPF image objects for binding.
 * Each item owns a list of child items, which can be added or cleared directly or under a
 * descendant found by case-insensitive id search. Within each stretch between null entries,
 * children are kept sorted by descending priority. IsEnabled depends on having a command or
 * children, so changes to the list also raise IsEnabled. Disposing an item disposes its children
 * and any disposable command parameters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Image = System.Windows.Controls.Image;

using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Helpers;

namespace LanbeNo.Ui
{
    public sealed class ContextMenuItem : BaseViewModel, IContextMenuItem
    {
        #region  Members

        /// <summary>
        /// Holds the disposing argument of the last Dispose call, so a call with false does not
        /// block a later Dispose(true).
        /// </summary>
        private bool _disposed;
        private Icon _icon;
        private Image _iconImage;
        /// <summary>
        /// Built from _icon and replaced whenever the Icon changes; _iconImage wraps the same
        /// source in an Image control.
        /// </summary>
        private ImageSource _iconImageSource;
        private bool _isEnabled;
        private bool _isCheckable;
        private bool _isChecked;

        #endregion

        #region Constructor

        /// <summary>
        /// The icon is converted with LoadIcon, which writes the fields directly, so no change
        /// notifications fire during construction; the default priority of -1 sorts after any item
        /// with priority 0 or higher.
        /// </summary>
        public ContextMenuItem(string id, string header, Icon icon, ICommand command, object commandParameters, int priority = -1, bool isEnabled = true)
        {
            this.Id = id;
            this.Header = header;
            this.CommandParameters = commandParameters;
            this.Command = command;
            this.Priority = priority;
            this._isEnabled = isEnabled;

            if (icon != null)
            {
                this._icon = icon;
                this.LoadIcon(icon);
            }
        }

        #endregion

        #region -- Public Properties --

        public int Priority { get; }

        public string Id { get; }

        public string Header { get; }

        /// <summary>
        /// The comparison is by reference, so assigning the same Icon instance does nothing; a null
        /// Icon clears both image properties through their setters.
        /// </summary>
        public Icon Icon
        {
            get
            {
                return this._icon;
            }
            set
            {
                if (this._icon != value)
                {
                    this._icon = value;
                    this.OnPropertyChanged(nameof(this.Icon));
                    this.LoadIconToProperties(value);
                }
            }
        }

        public ImageSource IconImageSource
        {
            get
            {
                return this._iconImageSource;
            }
            // A non-null value is stored and announced only when it differs from the current one
            // by Equals.
            private set
            {
                if (value == null && this._iconImageSource != null)
                {
                    this._iconImageSource = null;
                    this.OnPropertyChanged(nameof(this.IconImageSource));
                }
                else if (value == null || !value.Equals(this._iconImageSource))
                {
                    this._iconImageSource = value;
                    this.OnPropertyChanged(nameof(this.IconImageSource));
                }
            }
        }

        public Image IconImage
        {
            get
            {
                return this._iconImage;
            }
            private set
            {
                if (value == null && this._iconImage != null)
                {
                    this._iconImage = null;
                    this.OnPropertyChanged(nameof(this.IconImage));
                }
                else if (value == null || !value.Equals(this._iconImage))
                {
                    this._iconImage = value;
                    this.OnPropertyChanged(nameof(this.IconImage));
                }
            }
        }

        public ICommand Command { get; }

        public object CommandParameters { get; }

        /// <summary>
        /// Returns true only if the flag is set and the item has a command or at least one child;
        /// for example, a submenu header without a command becomes enabled once a child is added.
        /// </summary>
        public override bool IsEnabled
        {
            get
            {
                return this._isEnabled && (this.Command != null || this.HasChildren);
            }
            set
            {
                this.Set(ref _isEnabled, value, false, nameof(this.IsEnabled));
            }
        }

        public bool IsCheckable
        {
            get
            {
                return this._isCheckable;
            }
            set
            {
                this.Set(ref _isCheckable, value, false, nameof(this.IsCheckable));
            }
        }

        public bool IsChecked
        {
            get
            {
                return this._isChecked;
            }
            set
            {
                this.Set(ref _isChecked, value, false, nameof(this.IsChecked));
            }
        }

        /// <summary>
        /// AddChild silently rejects items whose Id is null, empty or whitespace.
        /// </summary>
        public bool IsValid => !string.IsNullOrWhiteSpace(this.Id);

        /// <summary>
        /// The list may contain null entries, added by AddChild with a null child; they split the
        /// list into separately sorted runs.
        /// </summary>
        public List<IContextMenuItem> Children { get; } = new List<IContextMenuItem>();

        public bool HasChildren => this.Children.Any();

        #endregion

        #region -- Public Methods --

        /// <summary>
        /// The icon goes through a temporary bitmap to a GDI HBITMAP and then to a BitmapSource of
        /// the same size. The handle is deleted afterwards because GetHbitmap creates a GDI object
        /// that the caller must release. The fields are set without notification.
        /// </summary>
        private void LoadIcon(Icon icon)
        {
            ImageSource source = null;
            Image image = null;

            if (icon != null)
            {
                using (var bitmap = icon.ToBitmap())
                {
                    var imagePointer = bitmap.GetHbitmap();
                    source = Imaging.CreateBitmapSourceFromHBitmap(imagePointer, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(bitmap.Width, bitmap.Height));
                    NativeMethods.DeleteObject(imagePointer);

                    image = new Image { Source = source };
                }
            }

            this._iconImageSource = source;
            this._iconImage = image;
        }

        /// <summary>
        /// Same conversion as LoadIcon, but the result is assigned through the private setters so
        /// bindings are notified; the Icon setter calls this.
        /// </summary>
        private void LoadIconToProperties(Icon icon)
        {
            ImageSource source = null;
            Image image = null;

            if (icon != null)
            {
                using (var bitmap = icon.ToBitmap())
                {
                    var imagePointer = bitmap.GetHbitmap();
                    source = Imaging.CreateBitmapSourceFromHBitmap(imagePointer, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(bitmap.Width, bitmap.Height));
                    NativeMethods.DeleteObject(imagePointer);
                    image = new Image { Source = source };
                }
            }
            this.IconImageSource = source;
            this.IconImage = image;
        }

        private static void SortChildren(List<IContextMenuItem> children)
        {
            // Higher priority sorts first, for example 5 before 0 before -1; nulls stay in place and
            // only the items between them are sorted. List.Sort is unstable, so items of equal
            // priority may change order.
            int Comparer(IContextMenuItem x, IContextMenuItem y)
            {
                if (x == null && y == null)
                {
                    return 0;
                }

                if (x == null && y != null)
                {
                    return -1;
                }

                if (x != null && y == null)
                {
                    return 1;
                }

                if (x.Priority > y.Priority)
                {
                    return -1;
                }

                return x.Priority == y.Priority ? 0 : 1;
            }

            var start = 0;
            // The loop runs up to and including Count so the run after the last null is sorted
            // too: [A(0), B(5), null, C(-1), D(2)] sorts indices 0–1 and 3–4, giving [B, A, null,
            // D, C].
            for (var i = 0; i <= children.Count; i++)
            {
                if (i == children.Count || children[i] == null)
                {
                    children.Sort(start, i - start, System.Collections.Generic.Comparer<IContextMenuItem>.Create(Comparer));
                    start = i + 1;
                }
            }
        }

        /// <summary>
        /// Searches only direct children, ignoring case and null entries; a null or whitespace id
        /// returns null.
        /// </summary>
        public IContextMenuItem GetChildWithId(string id)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                return this.Children.FirstOrDefault(x => x != null && id.Equals(x.Id, StringComparison.InvariantCultureIgnoreCase));
            }

            return null;
        }

        /// <summary>
        /// Depth-first search that checks each child and then its whole subtree before moving to
        /// the next sibling, so the first match wins. With children A (containing X) and X, a
        /// search for "x" returns the X under A. This item's own Id is never matched.
        /// </summary>
        public IContextMenuItem GetItemWithId(string idToFind)
        {
            if (string.IsNullOrWhiteSpace(idToFind))
            {
                return null;
            }

            if (!this.Children.Any())
            {
                return null;
            }

            IContextMenuItem result = null;

            foreach (var child in this.Children)
            {
                if (child == null)
                {
                    continue;
                }

                if (string.Equals(child.Id, idToFind, StringComparison.InvariantCultureIgnoreCase))
                {
                    result = child;
                    break;
                }
                else
                {
                    var deepResult = child.GetItemWithId(idToFind);
                    if (deepResult != null)
                    {
                        result = deepResult;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// With an empty parentId the child goes into this item's list; otherwise it goes to the
        /// descendant found by GetItemWithId, and nothing happens if none matches. A child whose id
        /// already exists among the direct children, ignoring case, is dropped without notice.
        /// </summary>
        public void AddChild(string parentId, IContextMenuItem child, bool ignoreOnPropertyChanged = false)
        {
            if (child != null && !child.IsValid)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(parentId))
            {
                var areAnyChildrenInserted = false;
                if (child == null)
                {
                    // A null entry is appended without sorting and stays fixed, so later items
                    // sort only among those added after it.
                    this.Children.Add(null);
                    areAnyChildrenInserted = true;
                }
                else if (this.GetChildWithId(child.Id) == null)
                {
                    this.Children.Add(child);
                    // The list is re-sorted after every insertion so the new item takes its place
                    // by priority within its run.
                    SortChildren(this.Children);
                    areAnyChildrenInserted = true;
                }

                if (!ignoreOnPropertyChanged && areAnyChildrenInserted)
                {
                    this.OnPropertyChanged(nameof(this.Children));
                    this.OnPropertyChanged(nameof(this.IsEnabled));
                }
            }
            else
            {
                var parentItem = this.GetItemWithId(parentId);
                // The parent raises its own notifications; ignoreOnPropertyChanged is passed
                // through, so suppression applies there too.
                parentItem?.AddChild(string.Empty, child, ignoreOnPropertyChanged);
            }
        }

        /// <summary>
        /// With an empty parentId this item's children are disposed and then removed, and nothing
        /// is raised if the list was already empty. Otherwise the matching descendant's children
        /// are cleared, and an unknown id does nothing.
        /// </summary>
        public void ClearChildren(string parentId)
        {
            if (string.IsNullOrWhiteSpace(parentId))
            {
                if (!this.Children.Any())
                {
                    return;
                }

                foreach (var child in this.Children)
                {
                    child?.Dispose();
                }
                this.Children.Clear();
                this.OnPropertyChanged(nameof(this.Children));
                this.OnPropertyChanged(nameof(this.IsEnabled));

            }
            else
            {
                var parentItem = this.GetItemWithId(parentId);
                parentItem?.ClearChildren(string.Empty);
            }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (this._disposed)
            {
                return;
            }

            // Only an explicit dispose releases the icon references, disposes disposable command
            // parameters and disposes and removes every child; a second call returns early once
            // _disposed is true.
            if (disposing)
            {
                this._icon = null;
                this._iconImage = null;

                (this.CommandParameters as IDisposable)?.Dispose();

                foreach (var child in this.Children)
                {
                    child?.Dispose();
                }

                this.Children.Clear();
            }

            this._disposed = disposing;
            base.Dispose(disposing);
        }
    }
}
