/*
 * Presents one call history entry as a list item. It reads an ICallHistory and fills the item's
 * text lines, glyph and background, tooltip rows and context menu from it, and it exposes commands
 * to call back, delete, reserve, open the attached message and create a contact. The constructor
 * builds all visible state once and then subscribes to the history's PropertyChanged, and
 * OnHistoryPropertyChanged routes later changes to the refresh methods, mostly through
 * RunOnUiThread. Reservation state flows from the history into ReservedByName, whose setter
 * rebuilds the context menu so the reserve/unreserve entry stays current. Equality, hashing and
 * ordering are keyed on ObjectId, which is copied from the history at construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Welnolin;
using Welnolin.LanbeNo.DataObjects.Classes;
using ModuleMainWindow.Properties;
using ModuleMainWindow.Voicemail;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using Resources = LanbeNo.Ui.Infrastructure.Properties.Resources;

namespace ModuleMainWindow.Groups
{
	/// <summary>
	/// Wraps a single ICallHistory. It is compared and sorted by ObjectId, so two instances built
	/// over the same history entry count as equal.
	/// </summary>
	public sealed class GroupCallHistoryItemViewModel : ContentItemBaseViewModel, IEqualityComparer< GroupCallHistoryItemViewModel >, IComparable< GroupCallHistoryItemViewModel >
	{
		private bool _disposed = false;
		private readonly global::Welnolin.LogWriter _log;
		private readonly ICallHistory _history;
		private TimeSpan _duration;
		private bool _missed;
		private bool _callEnabled;
		private string _createDate;
		private bool _isVerified;
		private string _reservedByName;
		/// <summary>
		/// Caches the voicemail view model after the first successful resolve, so later detail
		/// requests reuse it without asking the history again.
		/// </summary>
		private ModuleMainWindow.Voicemail.VoicemailViewModel _messageViewModel;
		
		static readonly System.Windows.Media.Color Gray = System.Windows.Media.Color.FromRgb( 192, 192, 192 );

		static readonly System.Windows.Media.Color Red = System.Windows.Media.Color.FromRgb( 158, 71, 92 );

		/// <summary>
		/// Backing field for SelectedProvider. The constructor seeds it with the active external
		/// web search service.
		/// </summary>
		private IExternalWebService _selectedProvider;

		/// <summary>
		/// Cached tooltip rows. GenerateTooltip creates each one on first use and later only
		/// updates its Value, so repeated refreshes reuse the same objects.
		/// </summary>
		private TooltipItemKeyValueViewModel _callDirectionTooltip;
		private TooltipItemKeyValueViewModel _fromTooltip;
		private TooltipItemKeyValueViewModel _viaTooltip;
		private TooltipItemTextViewModel _remoteAddressTooltip;
		private TooltipItemKeyValueViewModel _toTooltip;
		private TooltipItemKeyValueViewModel _dateCreatedTooltip;
		private TooltipItemKeyValueViewModel _callStatusTooltip;
		private TooltipItemKeyValueViewModel _durationTooltip;

		public ObservableCollection< IExternalWebService > SearchProviders { get; } = new ObservableCollection< IExternalWebService >();

		public GroupCallHistoryItemViewModel( ICallHistory history, global::Welnolin.LogWriter log )
		{
			_history = history ?? throw new ArgumentNullException( nameof(history) );
			_log = log ?? throw new ArgumentNullException( nameof(log) );
			// ObjectId must be copied before anything else, because equality, hashing and the log
			// message in OnShowMessageDetails all rely on it.
			base.ObjectId = _history.ObjectId;
			SearchParameter = history.RemoteAddress;
			_callEnabled = true;

			// Empty text lines are hidden, so rows that have no answered-by, wait or duration text
			// take no space.
			TitleView.HideWhenEmpty = true;
			SubtitleView.HideWhenEmpty = true;
			Sub2titleView.HideWhenEmpty = true;
			Sub3titleView.HideWhenEmpty = true;
			Sub4titleView.HideWhenEmpty = true;

			CallCommand = new DelegateCommand< object >( OnInitiateCall, CanInitiateCall );
			ShowDetailsCommand = new DelegateCommand< object >( OnShowMessageDetails );
			DeleteCommand = new DelegateCommand< object >( OnDeleteItem, CanDeleteItem );
			CreateContactCommand = new DelegateCommand< object >( OnCreateContact, CanCreateContact );
			ReserveCommand = new DelegateCommand< object >( OnReserveHistoryItem );

			// Sets the title and subtitle lines from the remote name and address. RefreshHistory
			// calls it again when those values change.
			UpdateTextInfo();

			_createDate = history.DateCreatedString;
			_missed = history.IsMissedCall;
			_isVerified = history.HaveVerifiedIdentity;

			var glyph = "E";
			Color background = Gray;
			switch( history.Type )
			{
				// The guarded cases must stay above the plain InboundCall case, because a label
				// already handled by an earlier case cannot follow. Only missed received or
				// deviated calls turn red. A missed Redirected call matches no case here and keeps
				// the gray background with glyph "E".
				case CallHistoryType.InboundCall  when _missed:
				// Missed inbound and missed redirected calls get the red background. Answered
				// inbound and redirected calls match no setting case, so they keep the gray
				// background and glyph "E".
				case CallHistoryType.Redirected  when _missed: background = Red; break;
				case CallHistoryType.InboundCall: break;
				// Outbound calls keep the gray background whether or not they were answered; only
				// the glyph changes.
				case CallHistoryType.OutboundCall:
					glyph = "R";
					break;
			}

			ImageBackground = new SolidColorBrush( background );
			SetGlyph( glyph );

			// answered by/ missed call
			if( _missed )
			{
				Sub2titleView.Text = Resources.MissedCall;
			}
			else
			{
				// The answered-by line falls back from the name to the address. If both are blank,
				// the line stays empty and is hidden.
				string answeredBy = history.AnsweredByName;

				if( string.IsNullOrWhiteSpace( answeredBy ) )
				{
					answeredBy = history.AnsweredByAddress;
				}

				if( !string.IsNullOrWhiteSpace( answeredBy ) )
				{
					Sub2titleView.Text = string.Format( Resources.AnsweredBy, answeredBy );
				}
			}

			string queueTimeText = "";
			var waitTime = history.WaitTime;
			// The wait line is only written for a positive wait. For example, 75 seconds gives
			// "01:15" and 3725 seconds gives "01:02:05".
			if( waitTime.TotalSeconds > 0.0 )
			{
				string waitTimeValue = waitTime.Hours >= 1 ? waitTime.ToString( @"hh\:mm\:ss" ) : waitTime.ToString( @"mm\:ss" );
				queueTimeText = string.Format( Resources.WaitTimeInQueue, waitTimeValue );
			}

			Sub3titleView.Text = queueTimeText;

			string durationText = "";
			var duration = history.Duration;
			// Uses the same rule as the wait time: zero or negative durations leave the line
			// empty, so it is hidden.
			if( duration.TotalSeconds > 0.0 )
			{
				string durationValue = duration.Hours >= 1 ? duration.ToString( @"hh\:mm\:ss" ) : duration.ToString( @"mm\:ss" );
				durationText = string.Format( Resources.CallDuration, durationValue );
			}

			Sub4titleView.Text = durationText;
			// Runs before the context menu is built, because the ReservedByName it sets drives
			// IsReserved.
			UpdateReservedByName();

			CreateContextMenu( history );

			GenerateTooltip();

			// Wire up to the history item
			history.PropertyChanged += OnHistoryPropertyChanged;


			// just to keep group status in sync for all items
			ClickCommand.RaiseCanExecuteChanged();
			DoubleClickCommand.RaiseCanExecuteChanged();

			var services = ModuleMainWindowModule.Client.ExternalWebSearchService.WebserviceProvider.Services;
			// Copies the provider list once; later changes to the service's list are not reflected
			// here.
			SearchProviders.AddRange( services );
			SelectedProvider = ModuleMainWindowModule.Client.ExternalWebSearchService.WebserviceProvider.ActiveService;
		}

		/// <summary>
		/// Toggles the reservation. An item reserved by this user is released, a free item is
		/// reserved, and an item held by someone else is left as it is. Failures are logged, not
		/// rethrown, because async void cannot report them to the caller.
		/// </summary>
		private async void OnReserveHistoryItem( object obj )
		{
			try
			{
				if( _history.IsReservedByMe )
				{
					await _history.UnreserveAsync();
				}
				else if( !_history.IsReserved )
				{
					await _history.ReserveAsync();
				}
			}
			catch( Exception x )
			{
				_log.Error( "Failed to change reservation of call history item", x );
			}
		}

		/// <summary>
		/// Rebuilds the whole context menu from current history state. The resulting order is call,
		/// search, reserve/unreserve, copy, add contact, remove; each entry appears only when its
		/// condition holds.
		/// </summary>
		private void CreateContextMenu( ICallHistory history )
		{
			ContextMenuItemViewModel< object > callContextViewModel = null;
			ContextMenuItemViewModel< object > copyContextViewModel = null;
			ContextMenuItemViewModel< object > addContextViewModel = null;
			ContextMenuItemViewModel< object > removeContextViewModel = null;
			ContextMenuItemViewModel< object > reservationContextViewModel = null;

			// The reservation entry is offered only when the item can be reserved and is either
			// free ("reserve") or held by this user ("unreserve"). An item reserved by another
			// user gets no entry at all.
			if( _history.CanReserveItem )
			{
				if( !_history.IsReserved || _history.IsReservedByMe  )
				{
					string reserveText = "";
					if( _history.IsReservedByMe )
					{
						reserveText = Resources.unreserve;
					}
					else if( !_history.IsReserved )
					{
						reserveText = Resources.reserve;
					}

					reservationContextViewModel = new ContextMenuItemViewModel< object >( ContextMenuIconWrapper.Instance[ ContextMenuIconWrapper.IconIndex.Edit ], reserveText, ReserveCommand, this );
				}
			}

			if( history.CanMakeCall() )
			{
				callContextViewModel = new ContextMenuItemViewModel< object >( ContextMenuIconWrapper.Instance[ ContextMenuIconWrapper.IconIndex.Answer ], Resources.Call + " " + history.RemoteAddress, CallCommand, this );
			}

			ContextMenuBuilder.CreateSearchContextMenuItem( this, Resources.Search + " " + history.RemoteAddress );

			string remoteName = history.RemoteName;
			string remoteAddress = history.RemoteAddress;
			bool addAddress = !string.IsNullOrWhiteSpace( remoteName );
			bool addPhone = !string.IsNullOrWhiteSpace( remoteAddress );

			//copy
			if( addAddress || addPhone )
			{
				copyContextViewModel = new ContextMenuItemViewModel< object >( ContextMenuIconWrapper.Instance[ ContextMenuIconWrapper.IconIndex.Create ], Resources.Copy, null, null );
				if( addAddress )
				{
					var addAddressCommand = new DelegateCommand< object >( OnCopyToClipboard, CanCopyToClipboard );
					var remoteNameContextViewModel = new ContextMenuItemViewModel< object >( null, remoteName, addAddressCommand, remoteName );
					copyContextViewModel.SubmenuItems.Add( remoteNameContextViewModel );
				}

				if( addPhone )
				{
					var addressCommand = new DelegateCommand< object >( OnCopyToClipboard, CanCopyToClipboard );
					var addressContextViewModel = new ContextMenuItemViewModel< object >( null, remoteAddress, addressCommand, remoteAddress );
					copyContextViewModel.SubmenuItems.Add( addressContextViewModel );
				}
			}

			if( ModuleMainWindowModule.Client.ContactService.IsInitialized )
			{
				addContextViewModel = new ContextMenuItemViewModel< object >( ContextMenuIconWrapper.Instance[ ContextMenuIconWrapper.IconIndex.Create ], Resources.AddContact, CreateContactCommand, this );
			}

			if( history.CanDelete() )
			{
				removeContextViewModel = new ContextMenuItemViewModel< object >( ContextMenuIconWrapper.Instance[ ContextMenuIconWrapper.IconIndex.Remove ], Resources.Remove, DeleteCommand, this );
			}

			// Clearing first lets this method run again from the ReservedByName setter without
			// adding duplicate entries.
			ContextMenuItems.Clear();

			if( callContextViewModel != null )
			{
				ContextMenuItems.Add( callContextViewModel );
			}

			// Whatever SearchMenuItem holds at this point is added; when it is null, the menu has
			// no search entry.
			if( SearchMenuItem != null )
			{
				ContextMenuItems.Add( SearchMenuItem );
			}

			if( reservationContextViewModel != null )
			{
				ContextMenuItems.Add( reservationContextViewModel );
			}

			if( copyContextViewModel != null )
			{
				ContextMenuItems.Add( copyContextViewModel );
			}

			if( addContextViewModel != null )
			{
				ContextMenuItems.Add( addContextViewModel );
			}

			if( removeContextViewModel != null )
			{
				ContextMenuItems.Add( removeContextViewModel );
			}
		}

		public IExternalWebService SelectedProvider
		{
			get => _selectedProvider;
			set
			{
				if( _selectedProvider != value )
				{
					_selectedProvider = value;
					OnPropertyChanged(nameof(SelectedProvider));
				}
			}
		}

		private bool CanCreateContact( object arg )
		{
			return ModuleMainWindowModule.Client.ContactService.IsInitialized;
		}

		/// <summary>
		/// Builds and saves a contact from the remote name and address on a thread-pool task that
		/// is not awaited, so the UI returns at once. All errors end in the log.
		/// </summary>
		private void OnCreateContact( object obj )
		{
			if( _log.IsVerboseEnabled )
			{
				_log.Verbose( "OnAddPartyMemberAsContact()" );
			}

			Task.Run( () =>
			          {
				          try
				          {
					          var service = ModuleMainWindowModule.Client.ContactService;
					          var contact = service.CreateContact();
					          string name = _history.RemoteName;
					          if( !string.IsNullOrWhiteSpace( name ) )
					          {
						          contact.Displayname = name;
					          }

					          string phoneAsString = _history.RemoteAddress;
					          if( !string.IsNullOrWhiteSpace( phoneAsString ) )
					          {
						          // A number that fails to parse is logged as a warning, but the
						          // contact is still added, just without a phone number.
						          try
						          {
							          var phone = global::Welnolin.PhoneNumber.Parse( phoneAsString );
							          // The number is stored in the form produced by
							          // PhoneNumber.Parse(...).ToString(), as a business number.
							          contact.Phonenumbers.Add( new ContactPhoneNumber( ContactPhoneNumberType.Business, phone.ToString() ) );
						          }
						          catch( FormatException e )
						          {
							          _log.Warn( "Failed to parse phoneNumber " + phoneAsString, e );
						          }
						          catch( ArgumentException e ) //invalid Uri when CreateContact
						          {
							          _log.Warn( "Error when parsing phoneNumber " + phoneAsString, e );
						          }
					          }

					          service.AddContact( contact.AsContact() );
				          }
				          catch( Exception x )
				          {
					          _log.Error( "Error when registering contact", x );
				          }
			          } ).Forget();
		}

		public string CreateDate
		{
			get => _createDate;
			set => Set( ref _createDate, value, false );
		}

		public DateTime DateTimeCreatedUtc => _history.DateCreatedUtc;


		public TimeSpan Duration
		{
			get => _duration;
			private set => Set( ref _duration, value, false );
		}

		public bool Missed
		{
		    get => _missed;
		    private set => Set( ref _missed, value, false );
		}

		public bool CallEnabled
		{
			get => _callEnabled;

			// Changing this flag re-queries CallCommand, whose CanInitiateCall depends on it. The
			// re-query runs on the UI thread.
			set
			{
				if( _callEnabled != value )
				{
					_callEnabled = value;
					OnPropertyChanged();
					RunOnUiThread( CallCommand.RaiseCanExecuteChanged, nameof( CallEnabled ) );
				}
			}
		}

		public bool MessageDetailsEnabled => _history.HaveMessage;

		public bool IsVerified
		{
			get => _isVerified;
			set => Set( ref _isVerified, value, false );
		}

		public string ReservedByName
		{
			get => _reservedByName;
			set
			{
				// Runs only when Set reports a change. IsReserved is then re-announced, and the
				// context menu is rebuilt so its reserve/unreserve entry matches the new state.
				if( Set( ref  _reservedByName, value, false ) )
				{
					OnPropertyChanged( nameof(IsReserved) );
					RunOnUiThread( CreateContextMenu, _history, nameof( ReservedByName ) );
				}
			}
		}

		/// <summary>
		/// Derived from the display text and not from the history, so it is true exactly when
		/// UpdateReservedByName produced non-empty text.
		/// </summary>
		public bool IsReserved => !string.IsNullOrEmpty( _reservedByName );

		public DelegateCommand< object > CallCommand { get; }

		public DelegateCommand< object > DeleteCommand { get; }

		public DelegateCommand< object > CreateContactCommand { get; }

		public DelegateCommand< object > ShowDetailsCommand { get; }

		public DelegateCommand< object > ReserveCommand { get; }

		private void OnHistoryPropertyChanged( object sender, PropertyChangedEventArgs e )
		{
			// Ignores events that come without a sender or without arguments.
			if( sender == null || e == null )
			{
				return;
			}

			switch( e.PropertyName )
			{
				// Any change to the remote or the via party refreshes the text lines, tooltip and
				// search state together.
				case nameof(ICallHistory.CompletaryAddress):
				case nameof(ICallHistory.CompletaryName):
				case nameof(ICallHistory.RemoteAddress):
				case nameof(ICallHistory.RemoteName):
					RunOnUiThread( RefreshHistory, nameof(OnHistoryPropertyChanged) );
					break;

				case nameof(ICallHistory.DateCreatedString):
					RunOnUiThread( SetCreateDate, _history.DateCreatedString, nameof(OnHistoryPropertyChanged) );
					break;

				case nameof(ICallHistory.HaveVerifiedIdentity):
					RunOnUiThread( SetIsVerified, _history.HaveVerifiedIdentity, nameof(OnHistoryPropertyChanged) );
					break;

				case nameof(ICallHistory.HaveMessage):
					// Raised directly, without RunOnUiThread, because only a change notification
					// for the computed MessageDetailsEnabled is needed.
					OnPropertyChanged(nameof(MessageDetailsEnabled));
					break;

				case nameof( _history.ReservedByName ):
					RunOnUiThread( UpdateReservedByName, _history.ReservedByName );
					break;
			}
		}

		/// <summary>
		/// Used after remote or via details change. It refreshes the text lines and tooltip, then
		/// re-evaluates search, since the search target depends on the remote address.
		/// </summary>
		private void RefreshHistory()
		{
			UpdateTextInfo();
			GenerateTooltip();
			OnPropertyChanged(nameof(IsSearchEnabled));
			SearchCommand.RaiseCanExecuteChanged();
		}

		/// <summary>
		/// Picks the title and subtitle from name and address. Name "Sales" with address "+4930123"
		/// gives title "Sales" (not searchable) and subtitle "+4930123" (searchable). Address only
		/// gives the address as a searchable title. Neither gives the unknown-caller text with no
		/// search.
		/// </summary>
		private void UpdateTextInfo()
		{
			string name = _history.RemoteName;
			string address = _history.RemoteAddress;

			if( string.IsNullOrWhiteSpace( name ) )
			{
				if( string.IsNullOrWhiteSpace( address ) )
				{
					TitleView.Text = Resources.UnknownCallerAddress;
					TitleView.SearchParameter = null;

					SubtitleView.Text = "";
					SubtitleView.SearchParameter = null;
				}
				else
				{
					TitleView.Text = address;
					TitleView.SearchParameter = address;

					SubtitleView.Text = "";
					SubtitleView.SearchParameter = null;
				}
			}
			else
			{
				TitleView.Text = name;
				TitleView.SearchParameter = null;

				SubtitleView.Text = address;
				SubtitleView.SearchParameter = address;
			}
		}

		private void SetCreateDate( string date )
		{
			CreateDate = date;
		}

		private void SetIsVerified( bool value )
		{
			IsVerified = value;
		}

		/// <summary>
		/// Being reserved by this user takes precedence over the generic reserved case. A reserved
		/// item with no name still yields the ReservedBy text formatted with an empty string. A
		/// free item yields "", which makes IsReserved false.
		/// </summary>
		private void UpdateReservedByName()
		{
			var reservedBy = "";
			if( _history.IsReservedByMe )
			{
				reservedBy = Resources.ReservedByMe;
			}
			else if( _history.IsReserved )
			{
				var name = _history.ReservedByName ?? "";
				reservedBy = string.Format( Resources.ReservedBy, name );
			}

			ReservedByName = reservedBy;
		}

		private bool CanCopyToClipboard( object arg )
		{
			return true;
		}

		/// <summary>
		/// Clipboard errors are logged rather than thrown.
		/// </summary>
		private void OnCopyToClipboard( object obj )
		{
			try
			{
				Clipboard.SetText( (string)obj );
			}
			catch( System.Exception x )
			{
				_log.Error( "Error when copying history item address to clipboard", x );
			}
		}

		/// <summary>
		/// The call command needs both the CallEnabled flag and a callable history. CanMakeCall may
		/// also post a notification while this is evaluated.
		/// </summary>
		private bool CanInitiateCall( object obj )
		{
			return _callEnabled && CanMakeCall(null);
		}

		private void OnInitiateCall( object obj )
		{
			// Checks again on execute, because a command can be invoked without its CanExecute
			// being consulted first.
			if( !CanMakeCall(null) )
			{
				return;
			}

			OnMakeCall(null);
		}

		/// <summary>
		/// Resolves the attached message on the first request and opens it through the main
		/// window's shell view model. A null resolve result is not cached, so the next request
		/// tries again. Any failure, including a DataContext that is not an IShellViewModel, is
		/// logged.
		/// </summary>
		private async void OnShowMessageDetails( object obj )
		{
			try
			{
				var mainWindow = Application.Current.MainWindow;
				if( mainWindow != null )
				{
					var shellVm = (IShellViewModel)mainWindow.DataContext;
					var messageVm = _messageViewModel;
					if( messageVm == null )
					{
						var vm = await _history.ResolveMessageAsync();
						if( vm != null )
						{
							messageVm = new ModuleMainWindow.Voicemail.VoicemailViewModel( (global::LanbeNo.Ui.Services.Voicemail)vm, "U", "U", "c" );
							_messageViewModel = messageVm;
						}
					}

					if( messageVm != null )
					{
						shellVm.ShowMessageDetailsWindow( messageVm );
					}
				}
			}
			catch( Exception x )
			{
				_log.Error( "Error when trying to display userdetails window for userid: " + ObjectId, x );
			}
		}

		/// <summary>
		/// Double-click places the call like CallCommand but ignores the CallEnabled flag.
		/// </summary>
		protected override void OnDoubleClickCommand( object arg )
		{
			if( !CanMakeCall(null) )
			{
				return;
			}

			OnMakeCall(null);
		}

		protected override bool CanDoubleClickCommand( object arg )
		{
			return CanMakeCall(null);
		}

		private bool CanDeleteItem( object obj )
		{
			return _history.CanDelete();
		}

		/// <summary>
		/// Thin async void wrapper; DoDeleteItemAsync catches and logs any failure, so none escapes
		/// the command.
		/// </summary>
		private async void OnDeleteItem( object obj )
		{
			await DoDeleteItemAsync();
		}

		private async Task DoDeleteItemAsync()
		{
			try
			{
				await _history.DeleteAsync().SuppressContextFlow();
			}
			catch( Exception x )
			{
				_log.Error( "Failed to delte call history item", x );
			}
		}

		/// <summary>
		/// A blank callable address fails silently. An address the history refuses to call posts an
		/// info notification naming that address before returning false.
		/// </summary>
		private bool CanMakeCall( object a )
		{
			if( string.IsNullOrWhiteSpace( _history.RemoteAddressToCall ) )
			{
				return false;
			}

			if( !_history.CanMakeCall() )
			{
				ModuleMainWindowModule.Client.NotificationService.Info( String.Format( Resources.ErrorCantCallDestination, _history.RemoteAddressToCall ) );
				return false;
			}

			return true;
		}

		private async void OnMakeCall( object a )
		{
			await DoMakeCallAsync();
		}

		private async Task DoMakeCallAsync()
		{
			try
			{
				await _history.MakeCallAsync().SuppressContextFlow();
			}
			catch( Exception x )
			{
				_log.Error( "Failed to make call for history item", x );
			}
		}

		/// <summary>
		/// Rebuilds the tooltip rows in a fixed order: direction, then From and optional Via for
		/// inbound or To for outbound, then date, status and, when available, duration. Any
		/// exception is logged and the tooltip is left as it stands.
		/// </summary>
		private void GenerateTooltip()
		{
			try
			{
				Tooltip.Clear();

				var tooltipItems = new List< TooltipItemViewModel >();

				var callDirectionTooltip = _callDirectionTooltip ?? ( _callDirectionTooltip = new TooltipItemKeyValueViewModel( Resources.HistoryTooltipCallDirection ) );
				callDirectionTooltip.Value = GetDirectionDescription( _history.Type );
				tooltipItems.Add( callDirectionTooltip );

				switch( _history.Type )
				{
					case CallHistoryType.InboundCall:
					{
						var fromToolTip = _fromTooltip ?? ( _fromTooltip = new TooltipItemKeyValueViewModel( Resources.HistoryTooltipFrom ) );
						fromToolTip.Value = GetRemoteAddressTooltipText( _history.RemoteName, _history.RemoteAddress );
						tooltipItems.Add( fromToolTip );

						string viaToolTipText = GetCalledViaTooltipText( _history.CompletaryName, _history.CompletaryAddress );
						// The Via row appears only when the via party has a name or an address;
						// otherwise GetCalledViaTooltipText returns "".
						if( !string.IsNullOrEmpty( viaToolTipText ) )
						{
							var viaToolTip = _viaTooltip ?? ( _viaTooltip = new TooltipItemKeyValueViewModel( Resources.HistoryTooltipVia ) );
							viaToolTip.Value = viaToolTipText;
							tooltipItems.Add( viaToolTip );
						}

						break;
					}
					case CallHistoryType.OutboundCall:
					{
						var toTooltip = _toTooltip ?? ( _toTooltip = new TooltipItemKeyValueViewModel( Resources.HistoryTooltipTo ) );
						toTooltip.Value = GetRemoteAddressTooltipText( _history.RemoteName, _history.RemoteAddress );
						tooltipItems.Add( toTooltip );
						break;
					}
					// Redirected calls add no party row.
					case CallHistoryType.Redirected:
						break;
				}

				var dateCreatedTooltip = _dateCreatedTooltip ?? ( _dateCreatedTooltip = new TooltipItemKeyValueViewModel( Resources.HistoryTooltipDate ) );
				dateCreatedTooltip.Value = _history.DateCreatedString;
				tooltipItems.Add( dateCreatedTooltip );


				// status
				var tooltipStatus = _callStatusTooltip ?? ( _callStatusTooltip = new TooltipItemKeyValueViewModel( Resources.HistoryTooltipCallStatus ) );
				tooltipStatus.Value = GetStatusDescription( _history );
				tooltipItems.Add( tooltipStatus );

				// duration
				if( !_history.IsMissedCall || _history.Type == CallHistoryType.Redirected )
				{
					if( !string.IsNullOrEmpty( _history.FormattedDuration ) )
					{
						var durationToolTip = _durationTooltip ?? ( _durationTooltip = new TooltipItemKeyValueViewModel( Resources.HistoryTooltipDuration ) );
						durationToolTip.Value = _history.FormattedDuration;
						tooltipItems.Add( durationToolTip );
					}
				}

				var remoteAddressTooltip = _remoteAddressTooltip;
				if( remoteAddressTooltip == null )
				{
					remoteAddressTooltip = new TooltipItemTextViewModel
					                       {
						                       Value = Resources.DoubleClickToCall + " " + _history.RemoteAddress
					                       };
					_remoteAddressTooltip = remoteAddressTooltip;
					tooltipItems.Add( remoteAddressTooltip );
				}


				Tooltip.AddRange( tooltipItems, true );

				Tooltip.Enabled = true;
			}
			catch( Exception x )
			{
				_log.Error( "Failed to GenerateTooltip :", x );
			}
		}

		/// <summary>
		/// Formats a party as "name (address)". A blank address gives just the name, a blank name
		/// gives just the address, and if both are blank the result is "". For example, "Sales" and
		/// "+4930123" give "Sales (+4930123)".
		/// </summary>
		private static string GetRemoteAddressTooltipText( string name, string address )
		{
			var sb = new StringBuilder( 30 );

			if( string.IsNullOrWhiteSpace( name ) )
			{
				if( !string.IsNullOrWhiteSpace( address ) )
				{
					sb.Append( address );
				}
			}
			else
			{
				sb.Append( name );
				if( !string.IsNullOrWhiteSpace( address ) )
				{
					sb.Append( " (" )
					  .Append( address )
					  .Append( ")" );
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Uses the same formatting rule as GetRemoteAddressTooltipText. An empty result tells
		/// GenerateTooltip to omit the Via row.
		/// </summary>
		private static string GetCalledViaTooltipText( string name, string address )
		{
			var sb = new StringBuilder();

			if( string.IsNullOrWhiteSpace( name ) )
			{
				if( !string.IsNullOrWhiteSpace( address ) )
				{
					sb.Append( address );
				}
			}
			else
			{
				sb.Append( name );
				if( !string.IsNullOrWhiteSpace( address ) )
				{
					sb.Append( " (" )
					  .Append( address )
					  .Append( ")" );
				}
			}

			return sb.ToString();
		}

		private static string GetStatusDescription( ICallHistory history )
		{
			// A redirected call with cause Busy is reported as busy, even if it also counts as
			// missed. Other calls are unanswered when missed and answered otherwise.
			if( history.Type == CallHistoryType.Redirected && history.Cause == LanbeNo.Ui.Infrastructure.CallHistoryCause.Busy )
				return Resources.HistoryCallReasonBusy;
			if( history.IsMissedCall )
				return Resources.HistoryCallStateUnanswered;
			return Resources.HistoryCallStateAnswered;
		}

		private static string GetDirectionDescription( CallHistoryType type )
		{
			switch( type )
			{
				case CallHistoryType.OutboundCall:
					return Resources.HistoryCallDirectionOutgoing;
				case CallHistoryType.InboundCall:
					return Resources.HistoryCallDirectionIncoming;
				case CallHistoryType.Redirected:
					// Redirected calls are shown as incoming.
					return Resources.HistoryCallDirectionIncoming;
				// Unknown call types get an empty direction value.
				default: return "";
			}
		}

		#region IEqualityComparer<GroupCallHistoryItemViewModel>

		public bool Equals( GroupCallHistoryItemViewModel x, GroupCallHistoryItemViewModel y )
		{
			return ( x != null ) && string.Equals( x.ObjectId, y.ObjectId, StringComparison.InvariantCulture );
		}

		public int GetHashCode( GroupCallHistoryItemViewModel obj )
		{
			return unchecked(13 * 7) + obj.GetHashCode();
		}

		/// <summary>
		/// A null argument returns false and the same reference returns true. Every other case is
		/// decided by the base class.
		/// </summary>
		public override bool Equals( object obj )
		{
			if( obj == null )
			{
				return false;
			}

			if( ReferenceEquals( this, obj ) )
			{
				return true;
			}

			return base.Equals( obj );
		}

		/// <summary>
		/// Hash is 91 plus the ObjectId hash, which keeps it in line with ObjectId-based
		/// comparison.
		/// </summary>
		public override int GetHashCode()
		{
			return unchecked(13 * 7) + ObjectId.GetHashCode();
		}

		public int CompareTo( GroupCallHistoryItemViewModel other )
		{
			// Compares ObjectId with string.Compare. A null other is treated as an empty id, so an
			// item with any non-empty id sorts after it.
			return string.Compare( ObjectId, other?.ObjectId ?? "" );
		}


		public static bool operator ==( GroupCallHistoryItemViewModel left, GroupCallHistoryItemViewModel right )
		{
			if( left is null )
				return right is null;
			return left.Equals( right );
		}

		public static bool operator !=( GroupCallHistoryItemViewModel left, GroupCallHistoryItemViewModel right )
		{
			return !( left == right );
		}

		public static bool operator <( GroupCallHistoryItemViewModel left, GroupCallHistoryItemViewModel right )
		{
			// A null left side is less than any non-null right side, and null < null is false.
			return left is object ? left.CompareTo( right ) < 0 : right is object;
		}

		public static bool operator <=( GroupCallHistoryItemViewModel left, GroupCallHistoryItemViewModel right )
		{
			// A null left side is always less than or equal to anything.
			return left is null || left.CompareTo( right ) <= 0;
		}

		public static bool operator >( GroupCallHistoryItemViewModel left, GroupCallHistoryItemViewModel right )
		{
			// A null left side is never greater.
			return left is object && left.CompareTo( right ) > 0;
		}

		public static bool operator >=( GroupCallHistoryItemViewModel left, GroupCallHistoryItemViewModel right )
		{
			// A null left side is greater than or equal only to another null.
			return left is object ? left.CompareTo( right ) >= 0 : right is null;
		}

		#endregion

		protected override void Dispose( bool disposing )
		{
			if( _disposed )
			{
				return;
			}

			// Removes the handler added in the constructor, so the history's event no longer
			// references this item, and empties the provider list.
			if( disposing )
			{
				var history = _history;
				if( history != null )
				{
					history.PropertyChanged -= OnHistoryPropertyChanged;
					SearchProviders.Clear();
				}
			}

			_disposed = disposing;
			base.Dispose( disposing );
		}
	} // class GroupCallHistoryItemViewModel

} // namespace ModuleMainWindow.Groups
