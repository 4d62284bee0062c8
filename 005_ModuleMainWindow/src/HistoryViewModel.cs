/*
 * Presents one call-history record as a list item. The constructor copies values from the record,
 * fills the title lines, picks a glyph and background by call type, and builds a context menu and
 * a key/value tooltip. It then subscribes to property changes on the record and on the contact
 * service. Those events are moved to the UI thread and re-run the text, tooltip, menu or
 * single-property updates, so the item follows the record. Call, delete, create-contact, copy and
 * show-message commands hand off to the record or the contact service and log failures rather than
 * throw. CompareTo and the comparer interface work on ObjectId, and Dispose detaches the two
 * handlers attached in the constructor.
 */
using Welnolin;
using Welnolin.LanbeNo.DataObjects.Classes;
using ModuleMainWindow.Voicemail;
using Prism.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;
using LanbeNo.Ui.Services;
using Application = System.Windows.Application;

namespace ModuleMainWindow
{
  /// <summary>
  ///   Class for presentation of a call history item
  /// </summary>
  public sealed class HistoryViewModel : ContentItemBaseViewModel, IEqualityComparer<HistoryViewModel>, IComparable<HistoryViewModel>
  {
    /// <summary>
    /// Both colours are read from application resources when the type is first used.
    /// Application.Current and both resource keys must therefore exist before any item is created,
    /// or type initialization fails.
    /// </summary>
    private static readonly Color Gray = (Color)System.Windows.Application.Current.Resources["HistoryItemAnsweredBackgroundColor"];
    private static readonly Color Red = (Color)System.Windows.Application.Current.Resources["HistoryItemUnansweredBackgroundColor"];

    /// <summary>
    /// Set by Dispose so that a second call returns early.
    /// </summary>
    private bool _disposed;

    private readonly LogWriter _log;
    private readonly IClientService _client;
    private readonly ICallHistory _history;

    private TimeSpan _duration;
    private bool _missed;
    private bool _callEnabled;

    private string _createDate;
    private bool _isVerified;

    /// <summary>
    /// Created on the first successful details request and reused by later requests, so the message
    /// is resolved only once.
    /// </summary>
    private VoicemailViewModel _messageViewModel;
    /// <summary>
    /// The call, create-contact and remove items are kept here so that a menu reload reuses the
    /// same instances instead of building new ones.
    /// </summary>
    private ContextMenuItemViewModel<object> _makeCallMenuItem;
    private ContextMenuItemViewModel<object> _copyToClipboardMenuItem;
    private ContextMenuItemViewModel<object> _createContactMenuItem;
    private ContextMenuItemViewModel<object> _removeMenuItem;
    private IExternalWebService _selectedProvider;

    /// <summary>
    /// Filled once in the constructor from the client's web-search provider list. Nothing in this
    /// class reads that list again.
    /// </summary>
    public ObservableCollection<IExternalWebService> SearchProviders { get; } = new ObservableCollection<IExternalWebService>();

    /// <summary>
    /// Both arguments are required. The client comes from a static module property, which must be
    /// set before any item is built.
    /// </summary>
    public HistoryViewModel(ICallHistory history, LogWriter log)
    {
      _history = history ?? throw new ArgumentNullException(nameof(history));
      _log = log ?? throw new ArgumentNullException(nameof(log));
      _client = ModuleMainWindowModule.Client;

      ObjectId = history.ObjectId;

      SearchParameter = history.RemoteAddress;
      // Every text line collapses when empty, so a record with no name, forwarding or duration
      // shows fewer lines.
      TitleView.HideWhenEmpty = true;
      SubtitleView.HideWhenEmpty = true;
      Sub2titleView.HideWhenEmpty = true;
      Sub3titleView.HideWhenEmpty = true;
      Sub4titleView.HideWhenEmpty = true;

      // Calls start enabled. CanInitiateCall checks this flag together with CanMakeCall.
      _callEnabled = true;

      // The commands must exist before CreateContextMenu runs, because the menu items are built
      // around CallCommand, CreateContactCommand and DeleteCommand.
      CallCommand = new DelegateCommand<object>(OnInitiateCall, CanInitiateCall);
      ShowDetailsCommand = new DelegateCommand<object>(OnShowMessageDetails);
      DeleteCommand = new DelegateCommand<object>(OnDeleteItem, CanDeleteItem);
      CreateContactCommand = new DelegateCommand<object>(OnCreateContact, CanCreateContact);

      // This must run before the per-type update below. FormatDuration reads
      // Sub2titleView.HaveText, which UpdateTextInfo sets from the forwarding text.
      UpdateTextInfo();

      _createDate = history.DateCreatedString;
      _isVerified = history.HaveVerifiedIdentity;
      _missed = history.IsMissedCall;

      // A type other than these three leaves the glyph, the background and Sub3titleView unset.
      switch (history.Type)
      {
        case CallHistoryType.IvrCall:
          UpdateVoicemailInfo();
          break;
        case CallHistoryType.InboundCall:
          UpdateIncomingCallInfo();
          break;
        case CallHistoryType.OutboundCall:
          UpdateOutboundCallInfo();
          break;
      }

      CreateContextMenu(history);
      GenerateTooltip();

      // Subscribed only after the item is fully built, and removed again in Dispose.
      history.PropertyChanged += OnHistoryPropertyChanged;
      // Makes the click and double-click commands re-query their state now that the record and
      // call commands are in place.
      ClickCommand.RaiseCanExecuteChanged();
      DoubleClickCommand.RaiseCanExecuteChanged();

      // The add-contact menu entry depends on the contact service being initialized. This
      // subscription lets the menu be rebuilt when that happens later.
      _client.ContactService.PropertyChanged += OnContactService_PropertyChanged;

      var searchProviders = _client.ExternalWebSearchService.WebserviceProvider.Services;
      SearchProviders.AddRange(searchProviders);
      SelectedProvider = _client.ExternalWebSearchService.WebserviceProvider.ActiveService;
    }

    private void OnContactService_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (sender == null || e == null)
      {
        return;
      }

      if (!(sender is IContactService))
      {
        return;
      }

      // Only the IsInitialized change matters. The rebuild is moved to the UI thread because it
      // changes a bound collection.
      if (e.PropertyName == nameof(IContactService.IsInitialized))
      {
        LanbeNoObject.RunOnUiThread(ReloadContextMenu, nameof(OnContactService_PropertyChanged));
      }
    }

    /// <summary>
    /// IVR items turn red when missed. The third subtitle shows the record's activity title or,
    /// when that is empty, the status text from GetStatusDescription.
    /// </summary>
    private void UpdateVoicemailInfo()
    {
      SetGlyph("E");

      ImageBackground = new SolidColorBrush(_history.IsMissedCall ? Red : Gray);

      var title = _history.ActivityTitle;
      Sub3titleView.Text = string.IsNullOrEmpty(title)
          ? GetStatusDescription(_history)
          : title;
    }

    private void UpdateIncomingCallInfo()
    {
      SetGlyph("E");

      ImageBackground = new SolidColorBrush(_history.IsMissedCall ? Red : Gray);

      // In compact layout the direction word is dropped, so the line shows only the duration.
      var prefix = "";
      if (!UseCompactLayout)
      {
        prefix = Resources.CallHistoryIncomingCall;
      }
      Sub3titleView.Text = FormatDuration(prefix);
    }

    private void UpdateOutboundCallInfo()
    {
      SetGlyph("R");

      // Outbound calls are always gray, whether or not they were answered.
      ImageBackground = new SolidColorBrush(Gray);

      var prefix = "";
      if (!UseCompactLayout)
      {
        prefix = Resources.CallHistoryOutboundCall;
      }
      Sub3titleView.Text = FormatDuration(prefix);
    }

    /// <summary>
    /// With prefix P and short duration D the result is "P - D". With no prefix and a forwarding
    /// line it is "- D", and with neither it is just "D". When there is no duration the prefix is
    /// returned as it was, even if it is empty.
    /// </summary>
    private string FormatDuration(string prefix)
    {
      var result = prefix;
      // For a string, Any is true only when it has characters. Null gives false through the
      // null-conditional, so a null duration is treated like an empty one.
      if (_history.FormattedDurationShort?.Any() == true)
      {
        if (!string.IsNullOrEmpty(result))
        {
          result += " - ";
        }
        else if (Sub2titleView.HaveText)
        {
          result += "- ";
        }
        result += _history.FormattedDurationShort;
      }
      return result;
    }

    /// <summary>
    /// Clears and rebuilds the menu. Cached items come back as the same instances, and the copy
    /// submenu is built anew.
    /// </summary>
    private void ReloadContextMenu()
    {
      ContextMenuItems.Clear();
      CreateContextMenu(_history);
    }

    /// <summary>
    /// Items are added in a fixed order: call, search, copy, create contact, remove. The call,
    /// create-contact and remove items are built once, when their condition first holds, and
    /// cached. After that the cached item is added on every rebuild, without checking the condition
    /// again.
    /// </summary>
    private void CreateContextMenu(ICallHistory history)
    {
      var makeCall = _makeCallMenuItem;
      var copyTo = _copyToClipboardMenuItem;
      var createContact = _createContactMenuItem;
      var remove = _removeMenuItem;

      if (history.CanMakeCall())
      {
        if (makeCall == null)
        {
          var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Answer];
          // The header holds the remote address as it was when the item was first built. Later
          // address changes do not update it.
          var header = Resources.Call + " " + history.RemoteAddress;
          makeCall = new ContextMenuItemViewModel<object>(icon, header, CallCommand, this);
          _makeCallMenuItem = makeCall;
        }
      }

      {
        var header = Resources.Search + " " + history.RemoteAddress;
        // The builder is given this item, and its result is read back from SearchMenuItem when the
        // list is assembled.
        ContextMenuBuilder.CreateSearchContextMenuItem(this, header);
      }

      {
        var remoteName = history.RemoteName;
        var remoteAddress = history.RemoteAddress;
        // Whitespace-only values count as missing. With neither a name nor an address, no copy
        // entry is built.
        var haveName = !string.IsNullOrWhiteSpace(remoteName);
        var haveAddress = !string.IsNullOrWhiteSpace(remoteAddress);

        if (haveName || haveAddress)
        {
          var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Create];
          var header = Resources.Copy;
          copyTo = new ContextMenuItemViewModel<object>(icon, header);
          if (haveName)
          {
            var command1 = new DelegateCommand<object>(OnCopyToClipboard, CanCopyToClipboard);
            // Each subitem passes its own text as the command parameter, and OnCopyToClipboard
            // casts that parameter to string.
            var subMenu1 = new ContextMenuItemViewModel<object>(null, remoteName, command1, remoteName);
            copyTo.SubmenuItems.Add(subMenu1);
          }
          if (haveAddress)
          {
            var command1 = new DelegateCommand<object>(OnCopyToClipboard, CanCopyToClipboard);
            var subMenu1 = new ContextMenuItemViewModel<object>(null, remoteAddress, command1, remoteAddress);
            copyTo.SubmenuItems.Add(subMenu1);
          }
        }
      }

      if (_client.ContactService.IsInitialized)
      {
        if (createContact == null)
        {
          var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Create];
          var header = Resources.AddContact;
          createContact = new ContextMenuItemViewModel<object>(icon, header, CreateContactCommand, this);
          _createContactMenuItem = createContact;
        }
      }

      if (history.CanDelete())
      {
        if (remove == null)
        {
          var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Remove];
          var header = Resources.Remove;
          remove = new ContextMenuItemViewModel<object>(icon, header, DeleteCommand, this);
          _removeMenuItem = remove;
        }
      }

      // The items are gathered first and then added to the bound collection in one AddRange call.
      var menuItems = new List<ContextMenuItemViewModel<object>>();
      if (makeCall != null)
      {
        menuItems.Add(makeCall);
      }
      if (SearchMenuItem != null)
      {
        menuItems.Add(SearchMenuItem);
      }
      if (copyTo != null)
      {
        menuItems.Add(copyTo);
      }
      if (createContact != null)
      {
        menuItems.Add(createContact);
      }
      if (remove != null)
      {
        menuItems.Add(remove);
      }
      ContextMenuItems.AddRange(menuItems);
    }

    public IExternalWebService SelectedProvider
    {
      get { return _selectedProvider; }
      // Compares by reference and notifies only when the provider actually changes.
      set
      {
        if (_selectedProvider != value)
        {
          _selectedProvider = value;
          this.OnPropertyChanged();
        }
      }
    }

    #region CreateContact

    private bool CanCreateContact(object arg)
    {
      return _client.ContactService.IsInitialized;
    }

    /// <summary>
    /// The contact is built and stored on a thread-pool task that is not awaited. Every exception
    /// inside it is caught and logged, so nothing reaches the caller.
    /// </summary>
    private void OnCreateContact(object obj)
    {
      if (_log.IsVerboseEnabled)
      {
        _log.Verbose("OnAddPartyMemberAsContact()");
      }

      Task.Run(() =>
      {
        try
        {
          var contactService = _client.ContactService;

          var history = _history;
          if (history == null)
          {
            return;
          }

          // The display name is set only when the record has one. An address that does not parse
          // as a phone number logs a warning, and the contact is still added without a number.
          var createContact = contactService.CreateContact();
          var remoteName = history.RemoteName;
          if (!string.IsNullOrWhiteSpace(remoteName))
          {
            createContact.Displayname = remoteName;
          }

          var remoteAddress = history.RemoteAddress;
          if (!string.IsNullOrWhiteSpace(remoteAddress))
          {
            try
            {
              var phoneNumber = PhoneNumber.Parse(remoteAddress);
              createContact.Phonenumbers.Add(new ContactPhoneNumber(ContactPhoneNumberType.PhoneNumber, phoneNumber.ToString()));
            }
            catch (FormatException exception)
            {
              _log.Warn($"Failed to parse phoneNumber {remoteAddress}", exception);
            }
            catch (ArgumentException exception)
            {
              _log.Warn($"Error when parsing phoneNumber {remoteAddress}", exception);
            }
          }
          contactService.AddContact(createContact.AsContact());
        }
        catch (Exception exception)
        {
          _log.Error("Error when registering contact", exception);
        }
      }).Forget();
    }

    #endregion

    public string CreateDate
    {
      get { return _createDate; }
      // The comparison ignores case, so a value that differs only in case neither replaces the
      // stored date nor raises a notification.
      set
      {
        if ((string.Equals(value, _createDate, StringComparison.InvariantCultureIgnoreCase)) == false)
        {
          _createDate = value;
          this.OnPropertyChanged();
        }
      }
    }

    public DateTime DateTimeCreatedUtc => _history.DateCreatedUtc;

    public TimeSpan Duration
    {
      get { return _duration; }
      private set { Set(ref _duration, value); }
    }

    public bool Missed
    {
      get { return _missed; }
      private set { Set(ref _missed, value); }
    }

    public bool CallEnabled
    {
      get { return _callEnabled; }
      // Raises the change and then has CallCommand re-evaluate on the UI thread, so a bound button
      // updates even when this setter runs on another thread.
      set
      {
        if (_callEnabled != value)
        {
          _callEnabled = value;
          this.OnPropertyChanged();
          LanbeNoObject.RunOnUiThread(CallCommand.RaiseCanExecuteChanged, nameof(CallEnabled));
        }
      }
    }

    /// <summary>
    /// Computed on each read. OnHistoryPropertyChanged raises its notification when HaveMessage
    /// changes.
    /// </summary>
    public bool MessageDetailsEnabled => _history.HaveMessage;

    public bool IsVerified
    {
      get { return _isVerified; }
      set { Set(ref _isVerified, value); }
    }

    public DelegateCommand<object> CallCommand { get; }

    public DelegateCommand<object> DeleteCommand { get; }
    public DelegateCommand<object> CreateContactCommand { get; }
    public DelegateCommand<object> ShowDetailsCommand { get; }

    /// <summary>
    /// Name, address and forwarding changes redraw the text and tooltip. The date and verification
    /// values are read when the event arrives and applied on the UI thread. The HaveMessage change
    /// is raised directly on the calling thread.
    /// </summary>
    private void OnHistoryPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (sender == null || e == null)
      {
        return;
      }
      switch (e.PropertyName)
      {
        case nameof(ICallHistory.CompletaryName):
        case nameof(ICallHistory.CompletaryAddress):
        case nameof(ICallHistory.RemoteAddress):
        case nameof(ICallHistory.RemoteName):
          LanbeNoObject.RunOnUiThread(RefreshHistory, nameof(OnHistoryPropertyChanged));
          break;
        case nameof(ICallHistory.DateCreatedString):
          LanbeNoObject.RunOnUiThread(SetCreateDate, _history.DateCreatedString, nameof(OnHistoryPropertyChanged));
          break;
        case nameof(ICallHistory.HaveVerifiedIdentity):
          LanbeNoObject.RunOnUiThread(SetIsVerified, _history.HaveVerifiedIdentity, nameof(OnHistoryPropertyChanged));
          break;
        case nameof(ICallHistory.HaveMessage):
          this.OnPropertyChanged(nameof(MessageDetailsEnabled));
          break;
      }
    }

    /// <summary>
    /// Refreshes the text lines, the tooltip and the search state. The context menu and its cached
    /// headers are left as they are.
    /// </summary>
    private void RefreshHistory()
    {
      UpdateTextInfo();
      GenerateTooltip();
      this.OnPropertyChanged(nameof(IsSearchEnabled));
      SearchCommand.RaiseCanExecuteChanged();
    }

    private void SetCreateDate(string date)
    {
      CreateDate = date;
    }

    private void SetIsVerified(bool value)
    {
      IsVerified = value;
    }

    #region CopyToClipboard

    private bool CanCopyToClipboard(object arg)
    {
      return true;
    }

    /// <summary>
    /// The parameter must be a string. A failed cast or a clipboard error is logged instead of
    /// being thrown.
    /// </summary>
    private void OnCopyToClipboard(object obj)
    {
      try
      {
        System.Windows.Clipboard.SetText((string)obj);
      }
      catch (Exception exception)
      {
        _log.Error("Error when copying history item address to clipboard", exception);
      }
    }

    #endregion

    #region InitiateCall

    /// <summary>
    /// Evaluating this can show a notification, because CanMakeCall reports destinations that
    /// cannot be called.
    /// </summary>
    private bool CanInitiateCall(object obj)
    {
      return _callEnabled && CanMakeCall(null);
    }

    /// <summary>
    /// The check runs again here, since the command can be executed without a prior CanExecute
    /// query.
    /// </summary>
    private void OnInitiateCall(object obj)
    {
      if (!CanMakeCall(null))
      {
        return;
      }
      OnMakeCall(null);
    }

    #endregion

    #region ShowMessageDetails

    /// <summary>
    /// The message is resolved on the first request and cached. If resolution returns null, nothing
    /// is shown and the next request tries again. The shell's view model is taken from the main
    /// window's DataContext. Every exception is caught, because an async void method cannot pass
    /// one on to its caller.
    /// </summary>
    private async void OnShowMessageDetails(object obj)
    {
      try
      {
        var mainWindow = Application.Current.MainWindow;
        if (mainWindow != null)
        {
          var shellVm = (IShellViewModel)mainWindow.DataContext;
          var messageVm = _messageViewModel;
          if (messageVm == null)
          {
            var history = await _history.ResolveMessageAsync();
            if (history != null)
            {
              messageVm = new VoicemailViewModel((LanbeNo.Ui.Services.Voicemail)history, "U", "U", "c");
              _messageViewModel = messageVm;
            }
          }
          if (messageVm != null)
          {
            shellVm.ShowMessageDetailsWindow(messageVm);
          }
        }
      }
      catch (Exception exception)
      {
        p_log.Error("Error when trying to display userdetails window for userid: " + base.ObjectId, exception);
      }
    }

    #endregion

    #region CommandDoubleClick

    /// <summary>
    /// Double-click calls like CallCommand does, but without checking the CallEnabled flag.
    /// </summary>
    protected override void OnDoubleClickCommand(object arg)
    {
      if (!CanMakeCall(null))
      {
        return;
      }
      OnMakeCall(null);
    }

    protected override bool CanDoubleClickCommand(object arg)
    {
      return CanMakeCall(null);
    }

    #endregion

    #region Remove

    private bool CanDeleteItem(object obj)
    {
      // A null record gives false.
      return _history?.CanDelete() ?? false;
    }

    /// <summary>
    /// Async void as a command handler. DoDeleteItemAsync catches every exception, so nothing
    /// escapes from here.
    /// </summary>
    private async void OnDeleteItem(object obj)
    {
      await DoDeleteItemAsync();
    }

    private async Task DoDeleteItemAsync()
    {
      try
      {
        await _history.DeleteAsync().SuppressContextFlow();
      }
      catch (Exception exception)
      {
        _log.Error("Failed to delte call history item", exception);
      }
    }

    #endregion

    #region MakeCall

    /// <summary>
    /// Returns false silently when there is no address to call. When there is an address but the
    /// record refuses the call, it also shows an info notification. Because CanExecute checks call
    /// this method, that notification can appear each time a command re-evaluates.
    /// </summary>
    private bool CanMakeCall(object _)
    {
      if (string.IsNullOrWhiteSpace(_history.RemoteAddressToCall))
      {
        return false;
      }
      if (!_history.CanMakeCall())
      {
        _client.NotificationService.Info(string.Format(Resources.ErrorCantCallDestination, _history.RemoteAddressToCall));
        return false;
      }
      return true;
    }

    /// <summary>
    /// Like OnDeleteItem, it relies on DoMakeCallAsync to catch every exception.
    /// </summary>
    private async void OnMakeCall(object _)
    {
      await DoMakeCallAsync();
    }

    private async Task DoMakeCallAsync()
    {
      try
      {
        await _history.MakeCallAsync().SuppressContextFlow();
      }
      catch (Exception exception)
      {
        _log.Error("Failed to make call for history item", exception);
      }
    }

    #endregion

    #region Info / Text elements

    /// <summary>
    /// With name N and address A the title is N and the subtitle is A. With only A the title is A
    /// and the subtitle is empty. With neither, the title is the unknown-caller text. Forwarded
    /// inbound and IVR calls get a via line naming the other party, with the name preferred over
    /// the address.
    /// </summary>
    private void UpdateTextInfo()
    {
      string caller;
      var called = "";

      var remoteName = _history.RemoteName;
      var remoteAddress = _history.RemoteAddress;
      if (!string.IsNullOrWhiteSpace(remoteName))
      {
        caller = remoteName;
        called = remoteAddress;
      }
      else
      {
        caller = string.IsNullOrWhiteSpace(remoteAddress)
                     ? Resources.UnknownCallerAddress
                     : remoteAddress;
      }

      var viaText = "";
      if (_history.Type == CallHistoryType.InboundCall
          || _history.Type == CallHistoryType.IvrCall)
      {
        if (_history.IsCallForwarded)
        {
          var completaryName = _history.CompletaryName;
          var completaryAddress = _history.CompletaryAddress;
          if (!string.IsNullOrWhiteSpace(completaryName))
          {
            viaText = $"{Resources.Via} {completaryName}";
          }
          else
          {
            viaText = $"{Resources.Via} {completaryAddress}";
          }
        }
      }

      TitleView.Text = caller;
      SubtitleView.Text = called;
      Sub2titleView.Text = viaText;

      // The title is searchable only when it shows the address or the unknown text, that is, when
      // there is no name. The subtitle is searchable whenever it holds an address.
      TitleView.SearchParameter = string.IsNullOrWhiteSpace(remoteName)
          ? caller
          : null;
      SubtitleView.SearchParameter = !string.IsNullOrWhiteSpace(called)
          ? called
          : null;
    }

    #endregion

    #region ToolTip

    /// <summary>
    /// Tooltip rows are created once and reused. GenerateTooltip updates their values on each run.
    /// </summary>
    private TooltipItemKeyValueViewModel _callDirectionTooltip;
    private TooltipItemKeyValueViewModel _fromTooltip;
    private TooltipItemKeyValueViewModel _viaTooltip;
    private TooltipItemKeyValueViewModel _toTooltip;
    private TooltipItemKeyValueViewModel _dateCreatedTooltip;
    private TooltipItemKeyValueViewModel _callStatusTooltip;
    private TooltipItemKeyValueViewModel _durationTooltip;
    private TooltipItemTextViewModel _remoteAddressTooltip;

    /// <summary>
    /// Rows are built in order: direction, then from and via for inbound or to for outbound, then
    /// date, status, duration and the double-click hint. IVR calls get no from or to row. Any
    /// exception is logged and the tooltip is left unchanged.
    /// </summary>
    private void GenerateTooltip()
    {
      var tooltip = new List<TooltipItemViewModel>();
      try
      {
        var history = _history;
        {
          var callDirectionTooltip = _callDirectionTooltip;
          if (callDirectionTooltip == null)
          {
            callDirectionTooltip = new TooltipItemKeyValueViewModel(Resources.HistoryTooltipCallDirection);
            _callDirectionTooltip = callDirectionTooltip;
          }
          callDirectionTooltip.Value = GetDirectionDescription(history.Type);
          tooltip.Add(callDirectionTooltip);
        }
        switch (history.Type)
        {
          case CallHistoryType.InboundCall:
            {
              var fromTooltip = _fromTooltip;
              if (fromTooltip == null)
              {
                fromTooltip = new TooltipItemKeyValueViewModel(Resources.HistoryTooltipFrom);
                _fromTooltip = fromTooltip;
              }
              fromTooltip.Value = GetRemoteAddressTooltipText(history.RemoteName, history.RemoteAddress);
              tooltip.Add(fromTooltip);

              var calledVia = GetCalledViaTooltipText(history.CompletaryName, history.CompletaryAddress);
              if (string.IsNullOrEmpty(calledVia) == false)
              {
                var viaTooltip = _viaTooltip;
                if (viaTooltip == null)
                {
                  viaTooltip = new TooltipItemKeyValueViewModel(Resources.HistoryTooltipVia);
                  _viaTooltip = viaTooltip;
                }
                viaTooltip.Value = calledVia;
                tooltip.Add(viaTooltip);
              }
              break;
            }
          case CallHistoryType.OutboundCall:
            {
              var toTooltip = _toTooltip;
              if (toTooltip == null)
              {
                toTooltip = new TooltipItemKeyValueViewModel(Resources.HistoryTooltipTo);
                _toTooltip = toTooltip;
              }
              toTooltip.Value = GetRemoteAddressTooltipText(history.RemoteName, history.RemoteAddress);
              tooltip.Add(toTooltip);
              break;
            }
        }
        {
          var dateCreatedTooltip = _dateCreatedTooltip;
          if (dateCreatedTooltip == null)
          {
            dateCreatedTooltip = new TooltipItemKeyValueViewModel(Resources.HistoryTooltipDate);
            _dateCreatedTooltip = dateCreatedTooltip;
          }
          dateCreatedTooltip.Value = history.DateCreatedString;
          tooltip.Add(dateCreatedTooltip);
        }
        {
          var callStatusTooltip = _callStatusTooltip;
          if (callStatusTooltip == null)
          {
            callStatusTooltip = new TooltipItemKeyValueViewModel(Resources.HistoryTooltipCallStatus);
            _callStatusTooltip = callStatusTooltip;
          }
          var title = history.ActivityTitle;
          callStatusTooltip.Value = string.IsNullOrEmpty(title) ? GetStatusDescription(history) : title;
          tooltip.Add(callStatusTooltip);
        }

        // Duration appears for answered calls and for every IVR call, and only when the formatted
        // duration is not empty.
        if (history.IsMissedCall == false || history.Type == CallHistoryType.IvrCall)
        {
          if (string.IsNullOrEmpty(history.FormattedDuration) == false)
          {
            var durationTooltip = _durationTooltip;
            if (durationTooltip == null)
            {
              durationTooltip = new TooltipItemKeyValueViewModel(Resources.HistoryTooltipDuration);
              _durationTooltip = durationTooltip;
            }
            durationTooltip.Value = history.FormattedDuration;
            tooltip.Add(durationTooltip);
          }
        }

        // The hint text is fixed when the row is first created, so later address changes do not
        // update it.
        var remoteAddressTooltip = _remoteAddressTooltip;
        if (remoteAddressTooltip == null)
        {
          remoteAddressTooltip = new TooltipItemTextViewModel
          {
            Value = Resources.DoubleClickToCall + " " + history.RemoteAddress
          };
          _remoteAddressTooltip = remoteAddressTooltip;
        }
        tooltip.Add(remoteAddressTooltip);

        Tooltip.AddRange(tooltip, true);
        Tooltip.Enabled = true;
      }
      catch (Exception exception)
      {
        _log.Error("Failed to GenerateTooltip :", exception);
      }
    }

    /// <summary>
    /// Name N with address A gives "N (A)". Only A gives "A", and neither gives an empty string.
    /// The capacity of 30 is only an initial size.
    /// </summary>
    private static string GetRemoteAddressTooltipText(string name, string address)
    {
      StringBuilder stringBuilder = new StringBuilder(30);
      if (!string.IsNullOrWhiteSpace(name))
      {
        stringBuilder.Append(name);
        if (!string.IsNullOrWhiteSpace(address))
        {
          stringBuilder.Append(" (").Append(address).Append(")");
        }
      }
      else if (!string.IsNullOrWhiteSpace(address))
      {
        stringBuilder.Append(address);
      }
      return stringBuilder.ToString();
    }

    /// <summary>
    /// Same format as GetRemoteAddressTooltipText. An empty result makes GenerateTooltip skip the
    /// via row.
    /// </summary>
    private static string GetCalledViaTooltipText(string name, string address)
    {
      StringBuilder stringBuilder = new StringBuilder();
      if (!string.IsNullOrWhiteSpace(name))
      {
        stringBuilder.Append(name);
        if (!string.IsNullOrWhiteSpace(address))
        {
          stringBuilder.Append(" (").Append(address).Append(")");
        }
      }
      else if (!string.IsNullOrWhiteSpace(address))
      {
        stringBuilder.Append(address);
      }
      return stringBuilder.ToString();
    }

    /// <summary>
    /// An IVR record with a Busy cause is checked first, so such a record reads as busy whether it
    /// was missed or not. All other records read as answered or unanswered.
    /// </summary>
    private static string GetStatusDescription(ICallHistory history)
    {
      if (history.Type == CallHistoryType.IvrCall && history.Cause == LanbeNo.Ui.Infrastructure.CallHistoryCause.Busy)
      {
        return Resources.HistoryCallReasonBusy;
      }
      if (history.IsMissedCall == false)
      {
        return Resources.HistoryCallStateAnswered;
      }
      return Resources.HistoryCallStateUnanswered;
    }

    /// <summary>
    /// IVR calls are described as incoming. Any other type gives an empty string.
    /// </summary>
    private static string GetDirectionDescription(CallHistoryType type)
    {
      string result;
      switch (type)
      {
        case CallHistoryType.InboundCall:
          result = Resources.HistoryCallDirectionIncoming;
          break;
        case CallHistoryType.OutboundCall:
          result = Resources.HistoryCallDirectionOutgoing;
          break;
        case CallHistoryType.IvrCall:
          result = Resources.HistoryCallDirectionIncoming;
          break;
        default:
          result = "";
          break;
      }
      return result;
    }

    #endregion

    #region IEqualityComparer<HistoryViewModel>

    /// <summary>
    /// Compares ObjectId using the invariant culture. A null x gives false.
    /// </summary>
    public bool Equals(HistoryViewModel x, HistoryViewModel y)
    {
      return x != null && string.Equals(x.ObjectId, y.ObjectId, StringComparison.InvariantCulture);
    }

    /// <summary>
    /// Delegates to the instance override, which hashes ObjectId. Items equal by this comparer
    /// therefore get equal hashes.
    /// </summary>
    public int GetHashCode(HistoryViewModel obj)
    {
      return unchecked(13 * 7) + obj.GetHashCode();
    }

    #endregion IEqualityComparer<HistoryViewModel>

    #region Compare, '==' and '<' operator overloads

    /// <summary>
    /// After the null and same-reference checks, the decision is left to the base class.
    /// </summary>
    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;

      return base.Equals(obj);
    }

    public override int GetHashCode()
    {
      // Adds the constant 91 to the ObjectId hash. The result depends only on ObjectId.
      return unchecked(13 * 7) + base.ObjectId.GetHashCode();
    }

    /// <summary>
    /// A null other is compared as an empty ObjectId. string.Compare uses the current culture.
    /// </summary>
    public int CompareTo(HistoryViewModel other)
    {
      return string.Compare(this.ObjectId, other?.ObjectId ?? "");
    }

    /// <summary>
    /// Two nulls are equal, and a null is never equal to an item. Otherwise the result comes from
    /// Equals(object).
    /// </summary>
    public static bool operator ==(HistoryViewModel left, HistoryViewModel right)
    {
      return (ReferenceEquals(left, null))
          ? ReferenceEquals(right, null)
          : left.Equals(right);
    }

    public static bool operator !=(HistoryViewModel left, HistoryViewModel right)
    {
      return !(left == right);
    }

    /// <summary>
    /// Null sorts before every item: null &lt; item is true, and null &lt; null is false.
    /// </summary>
    public static bool operator <(HistoryViewModel left, HistoryViewModel right)
    {
      if (!ReferenceEquals(left, null))
      {
        return left.CompareTo(right) < 0;
      }
      return !ReferenceEquals(right, null);
    }

    public static bool operator <=(HistoryViewModel left, HistoryViewModel right)
    {
      // A null left side is always less than or equal, which matches the ordering used by the <
      // operator.
      return ReferenceEquals(left, null) || left.CompareTo(right) <= 0;
    }

    public static bool operator >(HistoryViewModel left, HistoryViewModel right)
    {
      // A null left side is never greater.
      return !ReferenceEquals(left, null) && left.CompareTo(right) > 0;
    }

    public static bool operator >=(HistoryViewModel left, HistoryViewModel right)
    {
      // A null left side is greater than or equal only to another null.
      if (!ReferenceEquals(left, null))
      {
        return left.CompareTo(right) >= 0;
      }
      return ReferenceEquals(right, null);
    }

    #endregion

    #region IDisposable

    /// <summary>
    /// Only a disposing call detaches the record and contact-service handlers. The flag is then
    /// set, so a later call returns at the guard.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (_disposed)
      {
        return;
      }
      if (disposing)
      {
        if (_history != null)
        {
          _history.PropertyChanged -= OnHistoryPropertyChanged;
        }
        _client.ContactService.PropertyChanged -= OnContactService_PropertyChanged;
      }

      _disposed = disposing;
      base.Dispose(disposing);
    }
    #endregion IDisposable
  }
}
