/*
 * Wraps one planned call as a list item in the main window. It builds title and subtitle texts, a
 * tooltip and context-menu entries from the call's address and display name, and it exposes call
 * and delete commands. The constructor builds all of this once, then listens to the planned call's
 * PropertyChanged and rebuilds texts and tooltip on the UI thread when the address, display name
 * or call count changes. Calling and deleting go through the planned call's async methods, and
 * failures are logged instead of thrown. Identity, hashing and ordering are based on ObjectId, and
 * Dispose detaches the event handler.
 */
namespace ModuleMainWindow
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Media;
    using Welnolin;
    using Prism.Commands;
    using LanbeNo.Ui.Infrastructure;

    public sealed class PlannedCallViewModel : ContentItemBaseViewModel, IPlannedCallViewModel, IEqualityComparer<PlannedCallViewModel>, IComparable<PlannedCallViewModel>
    {
        private bool _disposed;
        private readonly LogWriter _log;
        private readonly IPlannedCall _plannedCall;
        public ObservableCollection<IExternalWebService> SearchProviders { get; } = new ObservableCollection<IExternalWebService>();

        public PlannedCallViewModel(IPlannedCall plannedCall, LogWriter log)
        {
            _plannedCall = plannedCall ?? throw new ArgumentNullException(nameof(plannedCall));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            ObjectId = plannedCall.ObjectId;

            SearchParameter = null;
            // Every text view gets HideWhenEmpty; UpdateTextInfo always leaves Sub2titleView
            // empty, and it leaves SubtitleView empty when there is no display name.
            TitleView.HideWhenEmpty = true;
            SubtitleView.HideWhenEmpty = true;
            Sub2titleView.HideWhenEmpty = true;
            Sub3titleView.HideWhenEmpty = true;
            Sub4titleView.HideWhenEmpty = true;

            // Sets the backing field directly, so no change notification or UI-thread dispatch
            // runs before the commands exist.
            _callEnabled = true;
            // The commands must exist before CreateContextMenu runs, because it passes CallCommand
            // and DeleteCommand into the menu items; created later, those items would hold null.
            CallCommand = new DelegateCommand<object>(OnInitiateCall, CanInitiateCall);
            DeleteCommand = new DelegateCommand<object>(OnDeleteItem, CanDeleteItem);

            UpdateTextInfo();
            CreateContextMenu(_plannedCall);
            GenerateTooltip();

            // Subscribes only after the initial build; Dispose removes this handler.
            plannedCall.PropertyChanged += OnPlannedCall_PropertyChanged;

            // Asks the inherited click commands to re-query, since the double-click check depends
            // on the planned call that is now set.
            ClickCommand.RaiseCanExecuteChanged();
            DoubleClickCommand.RaiseCanExecuteChanged();
        }

        private static readonly Color Gray = (Color) System.Windows.Application.Current.Resources["HistoryItemAnsweredBackgroundColor"];

        /// <summary>
        /// Adds a Call entry only when the planned call can make a call, and a Remove entry only
        /// when it can be deleted. A search entry labelled with the address goes through
        /// ContextMenuBuilder. The call and remove entries are added at the end, call first, so
        /// their order in ContextMenuItems is fixed.
        /// </summary>
        private void CreateContextMenu(IPlannedCall item)
        {
            ContextMenuItemViewModel<object> contextMenuCallNumber = null;
            ContextMenuItemViewModel<object> contextMenuDelete = null;
            if (item.CanMakeCall())
            {
                var iconAnswer = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Answer];
                var textAnswer = LanbeNo.Ui.Infrastructure.Properties.Resources.Call + " " + item.Address;
                contextMenuCallNumber = new ContextMenuItemViewModel<object>(iconAnswer, textAnswer, CallCommand, this, "", false);
            }

            var contextMenuTextSearch = LanbeNo.Ui.Infrastructure.Properties.Resources.Search + " " + item.Address;

            ContextMenuBuilder.CreateSearchContextMenuItem(this, contextMenuTextSearch);

            if (item.CanDelete())
            {
                var iconRemove = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Remove];
                var remove = LanbeNo.Ui.Infrastructure.Properties.Resources.Remove;
                contextMenuDelete = new ContextMenuItemViewModel<object>(iconRemove, remove, DeleteCommand, this, "", false);
            }

            // Add menu items in a specific order. Call, Search, Remove
            if (contextMenuCallNumber != null)
            {
                ContextMenuItems.Add(contextMenuCallNumber);
            }

            if (contextMenuDelete != null)
            {
                ContextMenuItems.Add(contextMenuDelete);
            }
        }

        private IExternalWebService _selectedProvider;

        public IExternalWebService SelectedProvider
        {
            get => _selectedProvider;
            // Raises PropertyChanged only when a different provider is assigned; assigning the
            // same instance does nothing.
            set
            {
                if (_selectedProvider != value)
                {
                    _selectedProvider = value;
                    OnPropertyChanged(nameof(SelectedProvider));
                }
            }
        }


        /// <summary>
        /// Read live from the planned call; RefreshData re-raises this notification when
        /// CallsMadeCount changes.
        /// </summary>
        public int CallAttemptsMade => _plannedCall.CallsMadeCount;

        private bool _callEnabled;


        public bool CallEnabled
        {
            get => _callEnabled;
            // Besides notifying bindings, a change makes CallCommand re-evaluate CanInitiateCall,
            // dispatched to the UI thread, so bound controls enable or disable.
            set
            {
                if (_callEnabled != value)
                {
                    _callEnabled = value;
                    OnPropertyChanged(nameof(CallEnabled));

                    LanbeNoObject.RunOnUiThread(() => CallCommand.RaiseCanExecuteChanged(),$"{nameof(CallEnabled)}");
                }
            }
        }

        public DelegateCommand<object> CallCommand { get; }

        public DelegateCommand<object> DeleteCommand { get; }

        /// <summary>
        /// Ignores a null sender or null args. Only Address, Displayname and CallsMadeCount trigger
        /// a refresh, and other property names are dropped. The refresh goes through RunOnUiThread
        /// because it updates bound views.
        /// </summary>
        private void OnPlannedCall_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender == null || e == null)
            {
                return;
            }

            var name = e.PropertyName;
            switch (name)
            {
                case "Address":
                case "Displayname":
                case "CallsMadeCount":
                    LanbeNoObject.RunOnUiThread(RefreshData,nameof(OnPlannedCall_PropertyChanged));
                    break;
            }

        }

        private int refreshes;

        /// <summary>
        /// Rebuilds texts and tooltip, then re-notifies CallAttemptsMade and IsSearchEnabled and
        /// re-queries SearchCommand, since UpdateTextInfo has just reset the views' search
        /// parameters.
        /// </summary>
        private void RefreshData()
        {
            refreshes++;
            UpdateTextInfo();
            GenerateTooltip();
            OnPropertyChanged(nameof(CallAttemptsMade));
            OnPropertyChanged(nameof(IsSearchEnabled));
            SearchCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Both checks must pass: with CallEnabled false, the command stays disabled even for a
        /// dialable address.
        /// </summary>
        private bool CanInitiateCall(object obj)
        {
            return _callEnabled && CanMakeCall();
        }

        private void OnInitiateCall(object obj)
        {
            // Checked again at execution, because the address or dialability may have changed
            // since CanExecute last ran.
            if (!CanMakeCall())
            {
                return;
            }

            OnMakeCall();
        }

        /// <inheritdoc />
        protected override bool CanDoubleClickCommand(object arg) => CanMakeCall();

        /// <inheritdoc />
        protected override void OnDoubleClickCommand(object arg)
        {
            // Same re-check as the call command, so a double-click never dials an address that has
            // become blank or undialable.
            if (!CanMakeCall())
            {
                return;
            }

            OnMakeCall();
        }

        /// <summary>
        /// Without a planned call this reports false instead of throwing.
        /// </summary>
        private bool CanDeleteItem(object obj) => _plannedCall?.CanDelete() ?? false;

        /// <summary>
        /// DoDeleteItemAsync catches its own exceptions, so none escape this async void command
        /// handler.
        /// </summary>
        private async void OnDeleteItem(object obj) => await DoDeleteItemAsync();

        /// <summary>
        /// Marks the item removed and shows the handled notification only when DeleteAsync returns
        /// true. A false result returns quietly, and any exception is logged and swallowed.
        /// </summary>
        private async Task DoDeleteItemAsync()
        {
            //SuppressContextFlow prevents timeout - It runs this method on a different thread pool.
            try
            {
                if (!await _plannedCall.DeleteAsync().SuppressContextFlow())
                {
                    return;
                }

                SetIsRemoved();
                ModuleMainWindowModule.Client.NotificationService.Info(LanbeNo.Ui.Infrastructure.Properties.Resources.PlannedCallHandled);
            }
            catch (Exception e)
            {
                _log.Error($"Failed to delete call planned item", e);
            }
        }

        /// <summary>
        ///     Only checks if a call can be made
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        private bool CanMakeCall(object a = null)
        {
            if (string.IsNullOrWhiteSpace(this._plannedCall.Address))
            {
                return false;
            }

            if (!this._plannedCall.CanMakeCall())
            {
                //Show messsage that the destination cannot be dialed from the current location
                ModuleMainWindowModule.Client.NotificationService.Info(
                    string.Format(LanbeNo.Ui.Infrastructure.Properties.Resources.ErrorCantCallDestination, this._plannedCall.Address));
                return false;
            }

            return true;
        }

        private async void OnMakeCall(object a = null) => await DoMakeCallAsync();

        /// <summary>
        /// Exceptions from MakeCallAsync are logged and not rethrown, so the async void OnMakeCall
        /// does not fault.
        /// </summary>
        private async Task DoMakeCallAsync()
        {
            //SuppressContextFlow prevents timeout - It runs this method on a different thread pool.
            try
            {
                await _plannedCall.MakeCallAsync().SuppressContextFlow();
            }
            catch (Exception e)
            {
                _log.Error($"Failed to make call for history item", e);
            }
        }

        /// <summary>
        /// With name "Ann" and address "123", the title is "Ann", the subtitle is "123" and only
        /// the subtitle gets a search parameter. With no name and address "123", the title is
        /// "123", the subtitle is empty and the title carries the search parameter. With neither,
        /// the title shows the UnknownCallerAddress text and also becomes the title's search
        /// parameter. Sub2titleView is always cleared.
        /// </summary>
        private void UpdateTextInfo()
        {
            string text1;
            var text2 = "";
            var contactName = _plannedCall.Displayname;
            var destination = _plannedCall.Address;

            if (!string.IsNullOrWhiteSpace(contactName))
            {
                text1 = contactName;
                text2 = destination;
            }
            else
            {
                text1 = string.IsNullOrWhiteSpace(destination) ? LanbeNo.Ui.Infrastructure.Properties.Resources.UnknownCallerAddress : destination;
            }

            var text3 = "";

            TitleView.Text = text1;
            SubtitleView.Text = text2;
            Sub2titleView.Text = text3;

            TitleView.SearchParameter = string.IsNullOrWhiteSpace(contactName) ? text1 : null; //Show number if contact name is empty or null
            SubtitleView.SearchParameter = !string.IsNullOrWhiteSpace(text2) ? text2 : null; //Show number else if we have a name and number (number in subTextView)
        }
        /// <summary>
        /// Clears the tooltip first, so repeated refreshes leave a single line: the double-click
        /// hint followed by the address. Errors are logged rather than thrown.
        /// </summary>
        private void GenerateTooltip()
        {
            try
            {
                var plannedCall = _plannedCall;
                Tooltip.Clear();
                var toolTipItemTextViewModel = new TooltipItemTextViewModel {Value = $"{LanbeNo.Ui.Infrastructure.Properties.Resources.DoubleClickToCall} {plannedCall.Address}"};
                Tooltip.Add(toolTipItemTextViewModel);
                Tooltip.Enabled = true;
            }
            catch (Exception e)
            {
                _log.Error($"Failed to GenerateTooltip :", e);
            }
        }

        /// <summary>
        /// Compares ObjectId with an invariant-culture string comparison; a null x is never equal,
        /// even to a null y.
        /// </summary>
        public bool Equals(PlannedCallViewModel x, PlannedCallViewModel y)
        {
            return x != null && string.Equals(x.ObjectId, y?.ObjectId, StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Calls the instance GetHashCode override, so the result is 91 plus the ObjectId hash, in
        /// line with Equals comparing ObjectId.
        /// </summary>
        public int GetHashCode(PlannedCallViewModel obj)
        {
            // ReSharper disable once BaseObjectGetHashCodeCallInGetHashCode
            return unchecked(13 * 7) + obj.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // unchecked(13 * 7) is the constant 91 added to the ObjectId hash; for example, an
            // ObjectId hashing to 9 gives 100.
            return unchecked(13 * 7) + ObjectId.GetHashCode();
        }

        /// <summary>
        /// Uses a culture-sensitive, case-sensitive comparison of ObjectId. A null other counts as
        /// an empty id, so any non-empty id sorts after it.
        /// </summary>
        public int CompareTo(PlannedCallViewModel other)
        {
            return string.Compare(ObjectId, other?.ObjectId ?? "", false);
        }

        /// <summary>
        /// Two nulls are equal, and a null left never equals a non-null right; otherwise
        /// Equals(object) decides.
        /// </summary>
        public static bool operator ==(PlannedCallViewModel left, PlannedCallViewModel right)
        {
            if (left is null)
            {
                return right is null;
            }

            return left.Equals(right);
        }

        public static bool operator !=(PlannedCallViewModel left, PlannedCallViewModel right)
        {
            return !(left == right);
        }

        /// <summary>
        /// A null left is less than any non-null right; null compared with null is not less.
        /// </summary>
        public static bool operator <(PlannedCallViewModel left, PlannedCallViewModel right)
        {
            return left is null ? !(right is null) : left.CompareTo(right) < 0;
        }

        /// <summary>
        /// A null left is always less than or equal, including when right is also null.
        /// </summary>
        public static bool operator <=(PlannedCallViewModel left, PlannedCallViewModel right)
        {
            return left is null || left.CompareTo(right) <= 0;
        }

        /// <summary>
        /// A null left is never greater.
        /// </summary>
        public static bool operator >(PlannedCallViewModel left, PlannedCallViewModel right)
        {
            return !(left is null) && left.CompareTo(right) > 0;
        }

        /// <summary>
        /// A null left is greater than or equal only to a null right.
        /// </summary>
        public static bool operator >=(PlannedCallViewModel left, PlannedCallViewModel right)
        {
            return left is null ? right is null : left.CompareTo(right) >= 0;
        }

        /// <summary>
        /// When disposing, detaches from the planned call's PropertyChanged so it stops refreshing
        /// this item. After a disposing call has run, later calls return early.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (_plannedCall != null)
                {
                    _plannedCall.PropertyChanged -= OnPlannedCall_PropertyChanged;
                }
            }

            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}
