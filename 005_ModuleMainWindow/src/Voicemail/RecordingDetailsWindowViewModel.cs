/*
 * Backs a details window for one voicemail or call recording by wrapping the given recording view
 * model and exposing the recording's commands through action buttons and navigation tabs for
 * listening, forwarding and history. The constructor builds the tab pages, tabs and buttons, then
 * Load subscribes to the recording's property changes and points every tab's content at this
 * window. Property changes close the window when the recording is removed and retitle the archive
 * button when its archived flag flips. A change in a call recording service also closes the
 * window. Dispose undoes the subscriptions and context links that the constructor and Load set up.
 */
using System;
using System.Windows;
using System.Windows.Media;
using Welnolin;
using Prism.Events;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Infrastructure.Properties;
using LanbeNo.Ui.Services;
using Application = System.Windows.Application;

namespace ModuleMainWindow.Voicemail
{
    public sealed class RecordingDetailsWindowViewModel : BaseWindowViewModel, IRecordingContentContext
    {
        #region Members

        /// <summary>
        /// Guards Dispose, and only becomes true after a disposing call, so a Dispose(false) still
        /// lets a later Dispose(true) do the cleanup.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// One light grey (192, 192, 192) is shared by every navigation tab.
        /// </summary>
        private readonly Color Grey = Color.FromRgb( 192, 192, 192 );
        private RecordingContentBaseViewModel _currentPage;

        #endregion

        #region Constructors

        /// <summary>
        /// A null argument is caught by the ?? check, but an argument of another view model type
        /// fails the cast with InvalidCastException before that check.
        /// </summary>
        public RecordingDetailsWindowViewModel( IViewModel recordingViewModel ) : base( "Voicemail",
                                                                                       Platform.Current.GetLogWriter( "UI" )[ "VoicemailWindowViewModel" ],
                                                                                       true,
                                                                                       false,
                                                                                       new Size( 0d, 795d ) )
        {
            this.RecordingViewModel = (RecordingBaseViewModel)recordingViewModel ?? throw new ArgumentNullException( nameof(recordingViewModel) );

            CurrentWindowState       = WindowState.Normal;
            this.CurrentWindowVisible = true;

            var listenRecordingViewModel  = new ListenRecordingViewModel();
            var forwardRecordingViewModel = new ForwardRecordingViewModel();
            var historyRecordingViewModel = new HistoryRecordingViewModel();

            LanbeNoObject owner = this.RecordingViewModel.RecordingObject.Owner;

            // Buddy support stays on unless the owner's exact runtime type is Group, so a subclass
            // of Group still enables it.
            forwardRecordingViewModel.BuddySupportEnabled = owner is null || owner.GetType() != typeof(Group);

            this.ListenViewModel  = listenRecordingViewModel;
            this.ForwardViewModel = forwardRecordingViewModel;
            this.HistoryViewModel = historyRecordingViewModel;

            var navigationViewModel = new NavigationViewModel( this );

            navigationViewModel.Categories.Add( new CategoryViewModel( this, Resources.MenuItemListen, "T", this.Grey, listenRecordingViewModel, null, true, true ) );
            // The Forward tab is added only when the recording can be forwarded, so the navigation
            // holds either two or three tabs, with Listen always first.
            if( this.RecordingViewModel.CanForward )
                navigationViewModel.Categories.Add( new CategoryViewModel( this, Resources.MenuItemForward, "O", this.Grey, forwardRecordingViewModel, null, true, true ) );
            navigationViewModel.Categories.Add( new CategoryViewModel( this, Resources.CallHistoryButtonTitle, "X", this.Grey, historyRecordingViewModel, null, true, true ) );

            this.ActionButtons = new ActionButtonsViewModel();
            // Each button reuses the recording's own command, so enabling and executing follow the
            // recording view model.
            this.ActionButtons.CallbackViewModel.ActionButtonCommand = this.RecordingViewModel.CallCommand;
            this.ActionButtons.MarkAsNewViewModel.ActionButtonCommand = this.RecordingViewModel.MarkAsNewCommand;
            this.ActionButtons.ArchiveViewModel.ActionButtonCommand = this.RecordingViewModel.ArchiveCommand;
            this.ActionButtons.SaveToDiskViewModel.ActionButtonCommand = this.RecordingViewModel.SaveToDiskCommand;
            this.ActionButtons.DeleteViewModel.ActionButtonCommand = this.RecordingViewModel.DeleteCommand;
            this.ActionButtons.CreateContactViewModel.ActionButtonCommand = this.RecordingViewModel.CreateContactCommand;

            // Mark-as-new makes sense only for voicemail, so call recordings hide that button.
            this.ActionButtons.MarkAsNewViewModel.IsVisible = this.RecordingViewModel is VoicemailViewModel;

            this.Navigation = navigationViewModel;

            // Sets the archive button's first title, because later updates come only from
            // IsArchived change notifications.
            UpdateArchiveStatus();

            // The subscription is removed in Dispose, and only a disposing call does that.
            ModuleMainWindowModule.Client.ServiceStateChanged += this.Client_ServiceStateChanged;
        }

        #endregion

        #region Properties

        public ActionButtonsViewModel ActionButtons { get; }

        public NavigationViewModel Navigation { get; }

        public RecordingContentBaseViewModel CurrentPage
        {
            get { return _currentPage; }
            set
            {
                // The old page is deactivated before the new one is stored and activated.
                // Assigning the same page again deactivates and then reactivates it, and null
                // simply leaves no active page.
                _currentPage?.Deactivated();
                _currentPage = value;
                value?.Activated();

                OnPropertyChanged();
            }
        }

        public RecordingBaseViewModel RecordingViewModel { get; }

        public ListenRecordingViewModel ListenViewModel { get; }

        public ForwardRecordingViewModel ForwardViewModel { get; }

        public HistoryRecordingViewModel HistoryViewModel { get; }

        public override string WindowTitle
        {
            get
            {
                // Voicemail and call recordings get their own title formats, each filled with the
                // caller's name and address. Any other recording type falls back to the base
                // title.
                if ( this.RecordingViewModel is VoicemailViewModel )
                    return String.Format( Resources.MessageInfoWindowTitle,
                                          this.RecordingViewModel.FromName,
                                          this.RecordingViewModel.FromAddress );

                return this.RecordingViewModel is CallRecordingViewModel
                           ? String.Format( Resources.RecordingInfoWindowTitle,
                                            this.RecordingViewModel.FromName,
                                            this.RecordingViewModel.FromAddress )
                           : base.WindowTitle;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Must follow construction. It wires the recording's property changes, refreshes the
        /// title, and gives every tab's content this window as its context before ReloadCategories
        /// runs.
        /// </summary>
        public void Load()
        {
            this.RecordingViewModel.PropertyChanged += this.RecordingViewModel_PropertyChanged;

            InvalidateWindowTitle();

            foreach( CategoryViewModel category in this.Navigation.Categories )
                category.Content.Context = this;

            this.Navigation.ReloadCategories();
        }

        #endregion

        #region Event handlers

        private void RecordingViewModel_PropertyChanged( object sender, System.ComponentModel.PropertyChangedEventArgs e )
        {
            if( sender is null )
                return;

            if( e is null )
                return;

            // ReSharper disable once ConditionIsAlwaysTrueOrFalse
            if( this.RecordingViewModel is null )
                return;

            // Both actions are sent through RunOnUiThread, so closing the window and retitling the
            // button happen on the UI thread whatever thread raised the change.
            switch( e.PropertyName )
            {
                case nameof(RecordingViewModel.IsRemoved):
                    LanbeNoObject.RunOnUiThread( Close, nameof(this.RecordingViewModel_PropertyChanged) );
                    break;

                case nameof(RecordingViewModel.IsArchived):
                    LanbeNoObject.RunOnUiThread( UpdateArchiveStatus, nameof(this.RecordingViewModel_PropertyChanged) );
                    break;
            }
        }

        private void UpdateArchiveStatus()
        {
            RecordingBaseViewModel model = this.RecordingViewModel;
            if( model is null )
                return;

            // The button offers the opposite action: an archived recording shows Unarchive,
            // anything else shows Archive.
            string title = model.IsArchived
                               ? Resources.MenuItemUnArchive
                               : Resources.MenuItemArchive;

            this.ActionButtons.ArchiveViewModel.Title = title;
        }

        private void OnActivateShell()
        {
            if( p_log.IsVerboseEnabled )
                p_log.Verbose( "OnActivateShell()" );

            this.CurrentWindowVisible = true;

            // The activation is posted at Normal priority and runs after the current dispatcher
            // work, not inside this call.
            Application.Current.Dispatcher
                       .BeginInvoke( System.Windows.Threading.DispatcherPriority.Normal,
                                     new Action( () =>
                                       {
                                           if( p_log.IsVerboseEnabled )
                                               p_log.Verbose( "OnActivateShell() : Activating main window" );

                                           CurrentWindowState = WindowState.Normal;

                                           Window mainWindow = Application.Current.MainWindow;
                                           if( mainWindow != null )
                                           {
                                               // Removing both handlers before adding them keeps
                                               // exactly one subscription from this instance,
                                               // however many times the shell is activated.
                                               mainWindow.Activated -= this.MainWindow_Activated;
                                               mainWindow.Deactivated -= this.MainWindow_Deactivated;
                                               mainWindow.Activated += this.MainWindow_Activated;
                                               mainWindow.Deactivated += this.MainWindow_Deactivated;
                                               mainWindow.Activate();
                                           }
                                       } ) );
        }

        private void MainWindow_Activated( object sender, EventArgs e )
        {
            // Relays the main window's activation as a ShellActivatedEvent with IsActivated set to
            // true, and the handler below sends false on deactivation.
            ModuleMainWindowModule.Client.EventAggregator.GetEvent< ShellActivatedEvent >().Publish( new ShellActivatedEventArgs { IsActivated = true } );
        }

        private void MainWindow_Deactivated( object sender, EventArgs e )
        {
            ModuleMainWindowModule.Client.EventAggregator.GetEvent< ShellActivatedEvent >().Publish( new ShellActivatedEventArgs { IsActivated = false } );
        }

        private void Client_ServiceStateChanged( object sender, ServiceStateChangedEventArgs e )
        {
            // Any state change of a call recording service closes the window, whatever the new
            // state is. Other services are ignored.
            if( e.Service is ICallRecordingService )
                LanbeNoObject.RunOnUiThread( Close, nameof(this.Client_ServiceStateChanged) );
        }

        #endregion

        #region Get/Set

        public void OnWindowActivated( object sender, EventArgs e )
        {
            var window = sender as Window;

            // SetWindow is called even when the sender is not a Window, in which case it receives
            // null.
            SetWindow( window );

            // Topmost is forced only when always-on-top is requested, the window is not minimized,
            // and it is not already topmost.
            if( window != null && this.CurrentWindowState != WindowState.Minimized && this.ShowAlwaysOnTop && !window.Topmost )
                window.Topmost = true;
        }

        public void OnWindow_Deactivated( object sender, EventArgs e )
        {
            if( sender is null )
                return;

            if( this.ShowAlwaysOnTop )
            {
                var window = sender as Window;
                // Besides restoring Topmost, this reactivates the window, taking focus back
                // whenever it loses it under the same conditions as on activation.
                if( window != null && this.CurrentWindowState != WindowState.Minimized && !window.Topmost )
                {
                    window.Topmost = true;
                    window.Activate();
                }
            }
        }

        #endregion

        #region Disposable

        protected override void Dispose( bool dispose )
        {
            if( _disposed )
                return;

            if( dispose )
            {
                this.ActionButtons?.Dispose();

                ModuleMainWindowModule.Client.ServiceStateChanged -= this.Client_ServiceStateChanged;
                this.RecordingViewModel.PropertyChanged -= this.RecordingViewModel_PropertyChanged;

                foreach( CategoryViewModel category in this.Navigation.Categories )
                {
                    if( category is null )
                        continue;

                    // Each tab's context is cleared in its own try block, so one failing content
                    // logs an error and the remaining tabs are still unlinked.
                    try
                    {
                        category.Content.Context = null;
                    }
                    catch( Exception ex )
                    {
                        p_log?.Error( "Error when unloading groupContext", ex );
                    }
                }

                // Clearing the categories after the loop drops every tab. The navigation is then
                // empty, and a later Load would find nothing to link.
                this.Navigation.Categories.Clear();
            }

            // The base cleanup runs on every call that gets past the guard, including
            // non-disposing ones.
            base.Dispose( dispose );
            _disposed = dispose;
        }

        #endregion
    }
}
