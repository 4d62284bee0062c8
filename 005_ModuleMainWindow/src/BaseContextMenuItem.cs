/*
 * Models one node of a context menu tree that a WPF menu can bind to, holding a header, an icon, a
 * command with its parameter, check state and an ordered list of child nodes. Ids are trimmed and
 * lower-cased on the way in, so lookups, additions and removals by id ignore case and surrounding
 * spaces. Tree edits start at any node and walk down depth-first, and AddChild re-sorts a list by
 * priority after each non-null addition. A System.Drawing icon is turned into a WPF ImageSource
 * and an Image control through a temporary GDI bitmap handle. Disposing a node disposes its whole
 * subtree.
 */
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LanbeNo.Ui.Infrastructure;
using Prism.Mvvm;
using Unity;
using Prism.Regions;
using LanbeNo.Ui.Services;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using ModuleMainWindow.Helpers;
using Image = System.Windows.Controls.Image;

namespace ModuleMainWindow
{
    public class BaseContextMenuItem : BaseViewModel
    {
        private bool _disposed;
        private int _priority;
        private string _id;
        private string _header;
        private Icon _icon;
        private Image _iconImage;
        private ImageSource _iconImageSource;
        private ICommand _command;
        private object _commandParameters;
        private bool _isEnabled;
        private bool _isCheckable;
        private bool _isChecked;

        /// <summary>
        /// Holds only direct children. It may contain null entries added through AddChild, and
        /// every traversal below checks for null before touching an entry.
        /// </summary>
        public List<BaseContextMenuItem> Children { get; } = new List<BaseContextMenuItem>();

        public BaseContextMenuItem(string id, string header, Icon icon,
            DelegateCommand<object> menuCommand, object menuCommandParameter,
            int priority = -1, bool isEnabled = true)
        {
            // FixIdString maps a null or blank id to "", which makes IsValid false for this item,
            // so AddChild will refuse to add it under any parent.
            _id = FixIdString(id);
            _header = header;
            _command = menuCommand;
            _commandParameters = menuCommandParameter;
            _priority = priority;
            _isEnabled = isEnabled;

            if (icon != null)
            {
                // We keep the icon here to avoid garbage collection.
                _icon = icon;
                // DoLoadIcon writes the backing fields directly, so the initial icon raises no
                // change notification for IconImageSource or IconImage.
                LoadIcon(icon);
            }
        }

        public int Priority
        {
            get => _priority;
            // Raises no notification and does not re-sort the parent's list, so a new priority
            // only takes effect when the parent next sorts during an AddChild.
            set => _priority = value;
        }

        public string Id
        {
            get => _id;
            // For example, "  Copy " is stored as "copy".
            set => _id = FixIdString(value);
        }

        public string Header
        {
            get => _header;
            set
            {
                if (_header != value)
                {
                    _header = value;
                    OnPropertyChanged(nameof(Header));
                }
            }
        }

        public Icon Icon
        {
            get => _icon;
            set
            {
                if (_icon != value)
                {
                    _icon = value;
                    OnPropertyChanged(nameof(Icon));
                    // Unlike the constructor path, this goes through the private setters, so
                    // bindings on IconImageSource and IconImage are told about the new images.
                    LoadIconToProperties(value);
                }
            }
        }

        public ImageSource IconImageSource
        {
            get => _iconImageSource;
            private set
            {
                // A null value clears the image and notifies only if one was set, and a non-null
                // value notifies only when it differs by Equals.
                if (value == null && _iconImageSource != null)
                {
                    _iconImageSource = null;
                    OnPropertyChanged(nameof(IconImageSource));
                }
                else if (value != null && !value.Equals(_iconImageSource))
                {
                    _iconImageSource = value;
                    OnPropertyChanged(nameof(IconImageSource));
                }
            }
        }

        public Image IconImage
        {
            get => _iconImage;
            private set
            {
                if (value == null && _iconImage != null)
                {
                    _iconImage = null;
                    OnPropertyChanged(nameof(IconImage));
                }
                else if (value != null && !value.Equals(_iconImage))
                {
                    _iconImage = value;
                    OnPropertyChanged(nameof(IconImage));
                }
            }
        }

        public ICommand Command
        {
            get => _command;
            set
            {
                if (_command != value)
                {
                    _command = value;
                    OnPropertyChanged(nameof(Command));
                    // IsEnabled is also announced so that bindings re-read it whenever the command
                    // changes.
                    OnPropertyChanged(nameof(IsEnabled));
                }
            }
        }

        public object CommandParameters
        {
            get => _commandParameters;
            set
            {
                if (_commandParameters != value)
                {
                    _commandParameters = value;
                    OnPropertyChanged(nameof(CommandParameters));
                }
            }
        }

        public bool IsCheckable
        {
            get => _isCheckable;
            set
            {
                if (_isCheckable != value)
                {
                    _isCheckable = value;
                    OnPropertyChanged(nameof(IsCheckable));
                }
            }
        }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }

        public bool IsValid { get => !String.IsNullOrWhiteSpace(Id); }
        /// <summary>
        /// Null entries count, so a list holding only nulls still reports true.
        /// </summary>
        public bool HasChildren { get => Children.Any(); }

        #region Icon
        private void LoadIcon(Icon icon)
        {
            // NOTE: the context menu might not be used on the UI thread, so the icon
            // is loaded on the UI thread.
            LanbeNoObject.RunOnUiThread(DoLoadIcon, icon);
        }

        private void DoLoadIcon(Icon icon)
        {
            ImageSource imageSource = null;
            Image imageImage = null;

            if (icon != null)
            {
                using (Bitmap bitmap = icon.ToBitmap())
                {
                    // GetHbitmap creates a GDI handle that the bitmap's using block does not free.
                    // The pixels are copied into the BitmapSource before DeleteObject releases the
                    // handle on the next lines.
                    IntPtr hBitmap = bitmap.GetHbitmap();

                    imageSource =
                        Imaging.CreateBitmapSourceFromHBitmap(
                            hBitmap,
                            IntPtr.Zero,
                            Int32Rect.Empty,
                            BitmapSizeOptions.FromWidthAndHeight(bitmap.Width, bitmap.Height));

                    imageSource.Freeze(); // Prevent cross-thread issues on other properties.
                    Helpers.NativeMethods.DeleteObject(hBitmap);

                    imageImage = new Image {Source = imageSource};
                }
            }

            // Assigned to the fields rather than the properties, so no change notification is
            // raised from here.
            _iconImageSource = imageSource;
            _iconImage = imageImage;
        }

        private void LoadIconToProperties(Icon icon)
        {
            ImageSource imageSource = null;
            Image imageImage = null;

            if (icon != null)
            {
                using (Bitmap bitmap = icon.ToBitmap())
                {
                    IntPtr hBitmap = bitmap.GetHbitmap();
                    imageSource =
                        Imaging.CreateBitmapSourceFromHBitmap(
                            hBitmap,
                            IntPtr.Zero,
                            Int32Rect.Empty,
                            BitmapSizeOptions.FromWidthAndHeight(bitmap.Width, bitmap.Height));

                    // The handle is released once the BitmapSource has copied it. This path does
                    // not freeze the source.
                    Helpers.NativeMethods.DeleteObject(hBitmap);


                    imageImage = new Image {Source = imageSource};
                }
            }

            IconImageSource = imageSource;
            IconImage = imageImage;
        }
        #endregion

        private static string FixIdString(string id)
        {
            return !String.IsNullOrWhiteSpace(id) ? id.Trim().ToLower(CultureInfo.InvariantCulture) : "";
        }
        
        private void SortChildrenAccordingToOrder()
        {
            // Orders children by ascending priority, so -1 sorts before 0. List.Sort is not
            // stable, so children with equal priority may not keep their insertion order. Null
            // entries stay in place and only the children between them are sorted.
            for (int start = 0, end; start < Children.Count; start = end + 1)
            {
                end = Children.IndexOf(null, start);
                if (end < 0)
                    end = Children.Count;
                // The comparer yields -1 or 1 only when priorities differ and 0 when they match.
                // Example: [3, 1, null, 2, 0] sorts 0..2 to [1, 3], then finds no further null and
                // sorts 3..5 to [0, 2], giving [1, 3, null, 0, 2].
                Children.Sort(start, end - start, Comparer<BaseContextMenuItem>.Create((x, y) =>
                {
                    if (x.Priority != y.Priority)
                        return x.Priority >= y.Priority ? 1 : -1;
                    return 0;
                }));
            }
        }

        #region Functions for children modification
        /// <summary>
        /// Searches direct children only, matching the normalized id exactly. It returns null for a
        /// blank id, an empty list or no match.
        /// </summary>
        public BaseContextMenuItem GetChildWithId(string id)
        {
            BaseContextMenuItem foundItem = null;
            if (!String.IsNullOrWhiteSpace(id) && Children.Any())
            {
                id = FixIdString(id);
                foundItem = Children.FirstOrDefault(x => x != null && x.Id == id);
            }
            return foundItem;
        }

        public BaseContextMenuItem GetItemWithId(string id)
        {
            BaseContextMenuItem foundItem = null;
            if (!String.IsNullOrWhiteSpace(id) && Children.Any())
            {
                id = FixIdString(id);
                // Depth-first and pre-order: each child is checked before its own subtree, and
                // that whole subtree is searched before the next sibling, so the first match in
                // that order wins.
                foreach (var child in Children)
                {
                    if (String.Equals(child?.Id, id, StringComparison.InvariantCultureIgnoreCase))
                    {
                        foundItem = child;
                        break;
                    }

                    BaseContextMenuItem childItem = child?.GetItemWithId(id); // See if this child has a child we need.
                    if (childItem != null)
                    {
                        foundItem = childItem;
                        break;
                    }
                }
            }
            return foundItem;
        }

        public void AddChild(string parentId, BaseContextMenuItem child, bool ignoreOnPropertyChanged = false)
        {
            // A non-null child with a blank Id is silently dropped, while a null child is accepted
            // as an entry.
            if (child == null || child.IsValid)
            {
                parentId = FixIdString(parentId);
                // An empty parentId or one equal to this item's own Id adds here. Any other
                // parentId is resolved among descendants, and the child is then added there with
                // an empty parentId.
                if (!String.IsNullOrWhiteSpace(parentId) && !String.Equals(parentId, _id))
                {
                    GetItemWithId(parentId)?.AddChild("", child, ignoreOnPropertyChanged);  
                    // If we have a parent (and it's not this item), this method is called on the
                    // item which contains the parentId. Missing parentIds will be ignored.
                }
                else
                {
                    bool madeChange = false;
                    if (child == null)
                    {
                        // A null entry skips the duplicate check and the re-sort, and it stays
                        // where it was appended.
                        Children.Add(null);
                        madeChange = true;
                    }
                    else if (GetChildWithId(child.Id) == null)
                    {
                        Children.Add(child);
                        SortChildrenAccordingToOrder();
                        madeChange = true;
                    }

                    // Callers adding many items can pass ignoreOnPropertyChanged to suppress the
                    // Children and IsEnabled notifications.
                    if (!ignoreOnPropertyChanged && madeChange)
                    {
                        OnPropertyChanged(nameof(Children));
                        OnPropertyChanged(nameof(IsEnabled));
                    }
                }
            }
        }

        public void RemoveChild(string id)
        {
            id = FixIdString(id);
            // If a direct child matches, only that child is removed from this list. Otherwise the
            // search continues in every non-null child's subtree, so each branch removes its own
            // first direct match.
            if (GetChildWithId(id) != null)
            {
                int pos = 0;
                bool hasFound = false;
                bool madeChange = false;

                foreach (var child in Children)
                {
                    if (child != null && child.Id.Equals(id, StringComparison.InvariantCultureIgnoreCase))
                    {
                        hasFound = true;
                        break;
                    }
                    pos++;
                }

                if (hasFound)
                {
                    // The child is disposed before removal, which also disposes its whole subtree
                    // and clears its children.
                    Children[pos].Dispose();
                    Children.RemoveAt(pos);
                    madeChange = true;
                }

                if (madeChange)
                {
                    OnPropertyChanged(nameof(Children));
                    OnPropertyChanged(nameof(IsEnabled));
                }
            }
            else
            {
                foreach (var child in Children)
                {
                    child?.RemoveChild(id);
                }
            }


        }

        public void ClearChildren(string parentId)
        {
            parentId = FixIdString(parentId);
            // An empty parentId clears this item's own list. Any other id is resolved among
            // descendants, and that item's list is cleared instead. An unknown id changes nothing.
            if (String.IsNullOrWhiteSpace(parentId))
            {
                foreach (BaseContextMenuItem child in Children)
                {
                    // Each child's Dispose cascades to its own children, so the whole subtree
                    // below this item is released.
                    child?.Dispose();
                }
                Children.Clear();
                OnPropertyChanged(nameof(Children));
                OnPropertyChanged(nameof(IsEnabled));
            }
            else
            {
                BaseContextMenuItem parent = GetItemWithId(parentId);
                parent?.ClearChildren("");
            }
            
        }

        public void DisableChild(string id)
        {
            // Searches the whole subtree with GetItemWithId, and an unknown id is ignored.
            BaseContextMenuItem targetItem = GetItemWithId(id);
            if (targetItem != null)
            {
                targetItem.IsEnabled = false;
            }
        }

        public void EnableChild(string id)
        {
            BaseContextMenuItem targetItem = GetItemWithId(id);
            if (targetItem != null)
            {
                targetItem.IsEnabled = true;
            }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            // Repeated calls do nothing once cleanup has run with disposing true.
            if (_disposed) { return; }

            if (disposing)
            {
                _icon = null;
                _iconImage = null;
                _command = null;
                (_commandParameters as IDisposable)?.Dispose();
                _commandParameters = null;
                foreach (BaseContextMenuItem child in Children) { child?.Dispose(); }
                Children.Clear();
            }

            // A call with disposing false leaves the flag unset, so a later Dispose(true) still
            // runs the cleanup.
            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}
