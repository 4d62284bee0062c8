/*
 * Turns the state of an ITaskbarService into bindable taskbar properties: icon, overlay, status
 * description and thumb buttons. Initialize resolves the service, subscribes to its events and
 * seeds the fields. Presence, application-state and call events are marshalled to the UI thread
 * through LanbeNoObject.RunOnUiThread, and the private setters there raise PropertyChanged. Icons
 * for each ApplicationState are loaded from pack resources and cached. The "Clear" thumb button is
 * in Buttons only while presence is Busy, and its command calls the service's ClearPresence.
 * Dispose unhooks every handler and disposes the service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;

using Welnolin;

using Unity;

using Prism.Commands;

using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using LanbeNo.Ui.Services;

namespace LanbeNo.Ui
{
	/// <summary>
	/// Holds the two images loaded for one ApplicationState, so that a repeated state reuses the
	/// same ImageSource objects.
	/// </summary>
	public class CachedImageSources
	{
		public ImageSource IconOverlay { get; set; }
		public ImageSource Icon { get; set; }
	}

	public class TaskbarModel : BaseViewModel, ITaskbarModel
	{
		private bool _disposed;
		private readonly LogWriter _log;
		private readonly IUnityContainer m_container;

		/// <summary>
		/// Filled lazily by DoEvaluateIcons, with one entry per state seen; entries are never
		/// removed.
		/// </summary>
		private readonly Dictionary<ApplicationState, CachedImageSources> _imageSources = new Dictionary<ApplicationState, CachedImageSources>();
		private ITaskbarService m_taskbarService;
		private ApplicationState m_applicationState;
		/// <summary>
		/// The call fields are seeded in Initialize and then written by ProcessCallStateChanged;
		/// only a change of call state raises a notification.
		/// </summary>
		private Welnolin.LanbeNo.Softphone.SPCallState m_callState;
		private Welnolin.LanbeNo.Softphone.SPCallDirection m_callDirection;
		private ICall m_activeCall;
		private string m_applicationDescription;
		private bool m_hasOverlay;
		private ImageSource m_icon;
		private ImageSource m_iconWithOverlay;
		private ImageSource m_iconOverlay;
		private Welnolin.LanbeNo.Presence.PresenceStatus m_presenceStatus;
		/// <summary>
		/// Backs the Clear thumb button; CanClearPresence decides whether it is enabled.
		/// </summary>
		private readonly DelegateCommand m_clearButtonCommand;
		private ThumbButtonInfo m_clearButton;
		/// <summary>
		/// A single collection instance that the taskbar binds to; SetPresenceStatus adds and
		/// removes the Clear button in place.
		/// </summary>
		private ThumbButtonInfoCollection m_buttons = new ThumbButtonInfoCollection();

		/// <summary>
		/// Shows the default "wp" icon and the hidden overlay until state is known; the service
		/// itself is only resolved in Initialize.
		/// </summary>
		public TaskbarModel(IUnityContainer container)
		{
			m_container = container ?? throw new ArgumentNullException("container");

			ImageSource icon = ImageSourceFromName("wp");

			_log = Platform.Current.GetLogWriter("ui")["TaskbarModel"];

			m_icon = icon;
			m_iconWithOverlay = icon;
			m_iconOverlay = OverlayImageSourceFromName("hidden_overlay");

			m_clearButtonCommand = new DelegateCommand(OnClearPresence, CanClearPresence);
		}

		/// <summary>
		/// Example: service set and status Busy gives true; any other status, or no service yet,
		/// gives false.
		/// </summary>
		private bool CanClearPresence()
		{
			return m_taskbarService != null && m_presenceStatus == Welnolin.LanbeNo.Presence.PresenceStatus.Busy;
		}

		private void OnClearPresence()
		{
			m_taskbarService?.ClearPresence();
		}

		public void Initialize()
		{
			ITaskbarService taskbarService = m_container.Resolve<ITaskbarService>() ?? throw new InvalidOperationException("Failed to resolve TaskbarService during initialization");
			// Stores the service and hooks PropertyChanged, which is how presence updates arrive.
			SetTaskbarService(taskbarService);
			taskbarService.ApplicationStateChanged += OnTaskbarService_ApplicationStateChanged;
			taskbarService.ApplicationStatusDescriptionChanged += OnTaskbarService_ApplicationDescriptionStatusChanged;
			taskbarService.CallChanged += OnCallChanged;

			// These fields are seeded directly, bypassing the setters, so no notifications fire
			// here; the SetPresenceStatus call below runs EvaluateIcons, which picks up the seeded
			// application state.
			m_applicationState = taskbarService.ApplicationStatus;
			m_callState = taskbarService.CallState;
			m_callDirection = taskbarService.CallDirection;
			m_activeCall = taskbarService.ActiveCall;

			m_applicationDescription = taskbarService.ApplicationStatusDescription;

			m_presenceStatus = taskbarService.PresenceStatus;
			m_clearButtonCommand?.RaiseCanExecuteChanged();
			// The button needs the command, so it is created after it; SetPresenceStatus then adds
			// it only if the seeded presence is Busy.
			m_clearButton = CreateButton(OverlayImageSourceFromName("clear_presence_thumbinfo"), "Clear", m_clearButtonCommand);
			// Applies the seeded presence and state so the buttons and icons match the service.
			LanbeNoObject.RunOnUiThread<Welnolin.LanbeNo.Presence.PresenceStatus>(SetPresenceStatus, m_presenceStatus, "Initialize");
		}

		/// <summary>
		/// Only "PresenceStatus" is handled, and the value is read from the service rather than the
		/// event args. The local copy guards against Dispose swapping the field to null between the
		/// check and the use.
		/// </summary>
		private void OnTaskbarService_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (sender == null || e == null)
			{
				return;
			}

			ITaskbarService taskbarService = m_taskbarService;
			if (taskbarService == null)
			{
				return;
			}

			if (e.PropertyName == "PresenceStatus")
			{
				LanbeNoObject.RunOnUiThread<Welnolin.LanbeNo.Presence.PresenceStatus>(SetPresenceStatus, taskbarService.PresenceStatus, "OnTaskbarService_PropertyChanged");
			}
		}

		/// <summary>
		/// Runs on the thread that raised the event; a null description is stored as an empty
		/// string.
		/// </summary>
		private void OnTaskbarService_ApplicationDescriptionStatusChanged(object sender, EventArgs s)
		{
			string description = m_taskbarService.ApplicationStatusDescription ?? "";
			ApplicationDescription = description;
		}

		private void OnTaskbarService_ApplicationStateChanged(object sender, ApplicationStateChangedEventArgs e)
		{
			if (sender == null || e == null)
			{
				return;
			}

			// Uses the overload that takes the log, so failures are logged instead of escaping on
			// the UI thread.
			LanbeNoObject.RunOnUiThread(SetApplicationState, e.State, _log, "OnTaskbarService_ApplicationStateChanged");
		}

		private void OnCallChanged(object sender, CallEventArgs e)
		{
			if (e == null)
			{
				return;
			}

			LanbeNoObject.RunOnUiThread(ProcessCallStateChanged, e.Call, "OnCallChanged");
		}

		/// <summary>
		/// A call that has a LocalMember copies its direction and state; a null call or member
		/// resets to Unknown and Disconnected. Exceptions are logged, not rethrown.
		/// </summary>
		private void ProcessCallStateChanged(ICall call)
		{
			try
			{
				var localmem = call?.LocalMember;
				if (call != null && localmem != null)
				{
					SetActiveCall(call);
					SetCallDirection(localmem.Direction);
					SetCallState(localmem.CallState);
				}
				else
				{
                    SetActiveCall(null);
					SetCallDirection(Welnolin.LanbeNo.Softphone.SPCallDirection.Unknown);
					SetCallState(Welnolin.LanbeNo.Softphone.SPCallState.Disconnected);
				}
			}
			catch (Exception ex)
			{
				_log.Error("Failed to process OnCallChanged", ex);
			}
		}

		/// <summary>
		/// A null log means the exception is swallowed without a record.
		/// </summary>
		private void SetApplicationState(ApplicationState state, LogWriter log)
		{
			try
			{
				SetApplicationState(state);
			}
			catch (Exception ex)
			{
				if (log != null)
				{
					log.Error("Failed to process ApplicationStateChanged", ex);
				}
			}
		}

		/// <summary>
		/// An unchanged state is a no-op; a change re-evaluates the icons and raises "Buttons".
		/// </summary>
		private void SetApplicationState(ApplicationState value)
		{
			if (m_applicationState != value)
			{
				m_applicationState = value;
				EvaluateIcons();
				OnPropertyChanged("Buttons");
			}
		}

		/// <summary>
		/// Example: Busy adds the Clear button once, since the Contains check prevents duplicates;
		/// switching to any other status removes it. RaiseCanExecuteChanged is needed because
		/// CanClearPresence depends on the presence. "Buttons" is raised even though the collection
		/// instance is unchanged.
		/// </summary>
		private void SetPresenceStatus(Welnolin.LanbeNo.Presence.PresenceStatus status)
		{
			this.PresenceStatus = status;
			EvaluateIcons();

			if (status == Welnolin.LanbeNo.Presence.PresenceStatus.Busy)
			{
				if (!m_buttons.Contains(m_clearButton))
				{
					m_buttons.Add(m_clearButton);
				}
			}
			else
			{
				if (m_buttons.Contains(m_clearButton))
				{
					m_buttons.Remove(m_clearButton);
				}
			}

			m_clearButtonCommand.RaiseCanExecuteChanged();

			OnPropertyChanged("Buttons");
		}

		private void SetCallState(Welnolin.LanbeNo.Softphone.SPCallState value)
		{
			if (m_callState != value)
			{
				m_callState = value;
				OnPropertyChanged("Buttons");
			}
		}

		/// <summary>
		/// Stores only; there is no notification for direction or active call.
		/// </summary>
		private void SetCallDirection(Welnolin.LanbeNo.Softphone.SPCallDirection value)
		{
			if (m_callDirection != value)
			{
				m_callDirection = value;
			}
		}

		private void SetActiveCall(ICall value)
		{
			if (m_activeCall != value)
			{
				m_activeCall = value;
			}
		}

		public string ApplicationDescription
		{
			get => m_applicationDescription;
			private set
			{
				if (m_applicationDescription != value)
				{
					m_applicationDescription = value;
					OnPropertyChanged("ApplicationDescription");
				}
			}
		}

		public bool HasOverlay
		{
			get => m_hasOverlay;
			private set
			{
				if (m_hasOverlay != value)
				{
					m_hasOverlay = value;
					OnPropertyChanged("HasOverlay");
				}
			}
		}

		public ImageSource IconOverlay
		{
			get => m_iconOverlay;
			// HasOverlay is recomputed on every set, even when the value is the same.
			// IconWithOverlay is notified as well, because bindings may depend on the overlay.
			private set
			{
				if (m_iconOverlay != value)
				{
					m_iconOverlay = value;
					OnPropertyChanged("IconOverlay");
					OnPropertyChanged("IconWithOverlay");
				}
				this.HasOverlay = m_iconOverlay != null;
			}
		}

		public ImageSource Icon
		{
			get => m_icon;
			private set
			{
				if (m_icon != value)
				{
					m_icon = value;
					OnPropertyChanged("Icon");
				}
			}
		}

		public ImageSource IconWithOverlay
		{
			get => m_iconWithOverlay;
			private set
			{
				if (m_iconWithOverlay != value)
				{
					m_iconWithOverlay = value;
					OnPropertyChanged("IconWithOverlay");
				}
			}
		}

		/// <summary>
		/// Read from platform settings on every get and never notified.
		/// </summary>
		public string Tooltip => LanbeNoPlatformSettings.GetInstance().ApplicationName;

		private Welnolin.LanbeNo.Presence.PresenceStatus PresenceStatus
		{
			get => m_presenceStatus;
			set {
				if (m_presenceStatus != value)
				{
					m_presenceStatus = value;
					OnPropertyChanged("PresenceStatus");
				}
			}
		}

		public ThumbButtonInfoCollection Buttons
		{
			get => m_buttons;
			private set
			{
				if (m_buttons != value)
				{
					m_buttons = value;
					OnPropertyChanged("Buttons");
				}
			}
		}

		/// <summary>
		/// Removing the handler before adding it keeps at most one subscription if the same service
		/// is set again. The command is re-queried because CanClearPresence tests the service.
		/// </summary>
		private void SetTaskbarService(ITaskbarService value)
		{
			if (m_taskbarService != value)
			{
				m_taskbarService = value;
				if (value != null)
				{
					value.PropertyChanged -= OnTaskbarService_PropertyChanged;
					value.PropertyChanged += OnTaskbarService_PropertyChanged;
				}
				m_clearButtonCommand?.RaiseCanExecuteChanged();
			}
		}

		/// <summary>
		/// DismissWhenClicked closes the thumbnail preview after a click.
		/// </summary>
		private ThumbButtonInfo CreateButton(ImageSource imageSource, string description, ICommand command)
		{
			return new ThumbButtonInfo
			{
				Command = command,
				CommandParameter = null,
				Description = description,
				ImageSource = imageSource,
				IsEnabled = true,
				IsInteractive = true,
				DismissWhenClicked = true
			};
		}

		/// <summary>
		/// On the UI thread the icons are updated synchronously; from other threads the update is
		/// queued with BeginInvoke and runs later. Exceptions are logged on both paths.
		/// Application.Current must exist.
		/// </summary>
		private void EvaluateIcons()
		{
			Dispatcher dispatcher = Application.Current.Dispatcher;
			if (dispatcher.CheckAccess())
			{
				try
				{
					DoEvaluateIcons();
				}
				catch (Exception ex)
				{
					_log.Error("Exception while trying to EvaluateIcons", ex);
				}
			}
			else
			{
				dispatcher.BeginInvoke(new Action(() =>
				{
					try
					{
						DoEvaluateIcons();
					}
					catch (Exception ex)
					{
						_log.Error("Exception while trying to EvaluateIcons on Ui thread", ex);
					}
				}));
			}
		}

		/// <summary>
		/// The state is read once, so a concurrent change cannot mix images from two states. On a
		/// cache miss the switch picks the images. Example: the first CallActive loads wp_busy and
		/// busy_overlay under the CallActive key; a later Busy loads them again under its own key.
		/// Offline and any unlisted state use the hidden overlay.
		/// </summary>
		private void DoEvaluateIcons()
		{
			ApplicationState state = m_applicationState;
			
			if (!_imageSources.TryGetValue(state, out CachedImageSources sources))
			{
				sources = new CachedImageSources();
				switch (state)
				{
					case ApplicationState.Away:
						{
							sources.Icon = ImageSourceFromName("wp_away");
							sources.IconOverlay = OverlayImageSourceFromName("away_overlay");
							break;
						}
					case ApplicationState.Busy:
					case ApplicationState.CallIncoming:
					case ApplicationState.CallOutgoing:
					case ApplicationState.CallActive:
						{
							sources.Icon = ImageSourceFromName("wp_busy");
							sources.IconOverlay = OverlayImageSourceFromName("busy_overlay");
							break;
						}
					case ApplicationState.DoNotDisturb:
						{
							sources.Icon = ImageSourceFromName("wp_dnd");
							sources.IconOverlay = OverlayImageSourceFromName("dnd_overlay");
							break;
						}
					case ApplicationState.Notice:
						{
							sources.Icon = ImageSourceFromName("wp_notice");
							sources.IconOverlay = OverlayImageSourceFromName("notice_overlay");
							break;
						}
					case ApplicationState.Offline:
						{
							sources.Icon = ImageSourceFromName("wp_offline");
							sources.IconOverlay = OverlayImageSourceFromName("hidden_overlay");
							break;
						}
					default:
						{
							sources.Icon = ImageSourceFromName("wp");
							sources.IconOverlay = OverlayImageSourceFromName("hidden_overlay");
							break;
						}
				}
				_imageSources[state] = sources;
			}

			// IconWithOverlay gets the same base icon as Icon; the overlay is exposed separately
			// through IconOverlay and HasOverlay.
			this.IconWithOverlay = sources.Icon;
			this.Icon = sources.Icon;
			this.IconOverlay = sources.IconOverlay;
		}

		/// <summary>
		/// Builds the same pack URI as ImageSourceFromName but with UriKind.RelativeOrAbsolute, and
		/// returns the concrete BitmapImage.
		/// </summary>
		private BitmapImage BitmapImageFromName(string name)
		{
			try
			{
				var uri = new Uri("pack://application:,,,/Resources/Icons/" + name + ".ico", UriKind.RelativeOrAbsolute);
				var image = new BitmapImage();
				image.BeginInit();
				image.UriSource = uri;
				image.EndInit();
				return image;
			}
			catch (Exception ex)
			{
				_log.Error("Failed to load ImageSourceFromName '" + name + "'", ex);
				throw;
			}
		}


		private ImageSource ImageSourceFromName(string name)
		{
			try
			{
				var uri = new Uri("pack://application:,,,/Resources/Icons/" + name + ".ico", UriKind.Absolute);
				var image = new BitmapImage();
				image.BeginInit();
				image.UriSource = uri;
				image.EndInit();
				return image;
			}
			catch (Exception ex)
			{
				_log.Error("Failed to load ImageSourceFromName '" + name + "'", ex);
				throw;
			}
		}

		/// <summary>
		/// Overlays come from the same folder and extension as icons.
		/// </summary>
		private ImageSource OverlayImageSourceFromName(string name)
		{
			return ImageSourceFromName(name);
		}

		/// <summary>
		/// Interlocked.Exchange takes the service and nulls the field in one step, so handlers
		/// running concurrently see null. All four event handlers are removed before the service is
		/// disposed.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}

			if (disposing)
			{
				ITaskbarService taskbarService = Interlocked.Exchange(ref m_taskbarService, null);
				if (taskbarService != null)
				{
					taskbarService.PropertyChanged -= OnTaskbarService_PropertyChanged;
					taskbarService.ApplicationStateChanged -= OnTaskbarService_ApplicationStateChanged;
					taskbarService.ApplicationStatusDescriptionChanged -= OnTaskbarService_ApplicationDescriptionStatusChanged;
					taskbarService.CallChanged -= OnCallChanged;
					taskbarService.Dispose();
				}
				m_activeCall = null;
				m_iconOverlay = null;
				m_icon = null;
			}

			base.Dispose(disposing);

			// Only a disposing call marks the object as disposed; a call with false leaves a later
			// Dispose(true) able to run the cleanup.
			_disposed = disposing;
		}
	}
}
