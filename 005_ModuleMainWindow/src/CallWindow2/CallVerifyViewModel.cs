/*
 * Backs the caller verification panel of a call window. The agent types an identity number into
 * SSN, which is validated on every change and reported through INotifyDataErrorInfo. VerifyCommand
 * then asks the selected call member to verify that identity asynchronously. The member's own
 * VerificationState drives the outcome: this view model listens to its PropertyChanged, copies the
 * state into its own VerificationState and refreshes every derived display property.
 * SetPartyMemberToVerify must be called before the command runs. Once the member reports Verified,
 * the subscription is dropped and the window hides the verify panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;

using Welnolin;
using Welnolin.CommonControls;
using Welnolin.LanbeNo;
using Welnolin.LanbeNo.Security;

using Prism.Commands;
using Prism.Regions;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.CallWindow2
{
	public sealed class CallVerifyViewModel : CallWindowContentBaseViewModel
										, INotifyDataErrorInfo
	{
		#region INotifyDataErrorInfo
		/// <summary>
		/// Raised by RaiseErrorsChanged whenever the SSN entry in _validationErrors is set or
		/// removed, so bound controls query GetErrors again.
		/// </summary>
		public event EventHandler<DataErrorsChangedEventArgs> ErrorsChanged;

		/// <summary>
		/// Maps a property name to its current error messages; a present key means that property is
		/// invalid, which is what HasErrors and ValidateAll test.
		/// </summary>
		private readonly Dictionary<string, ICollection<string>> _validationErrors
											= new Dictionary<string, ICollection<string>>();
		#endregion

		private readonly LogWriter _log;
		public CallVerifyViewModel()
		{
			// Interlocked gives each instance a distinct number even when instances are built on
			// different threads, so log lines from several verify panels can be told apart by
			// their "VerifyViewModel#n" tag.
			int viewIndex = Interlocked.Increment(ref _viewCount);
			_log = Platform.Current.GetLogWriter("UI")["VerifyViewModel#" + viewIndex];

			if(_log.IsVerboseEnabled)
				_log.Verbose("Initializing");

			// CanVerifyCaller returns true, so the button stays enabled and OnVerifyCaller makes
			// its own checks.
			VerifyCommand = new DelegateCommand<object>(OnVerifyCaller,
														CanVerifyCaller);
			Hide();

			if(_log.IsVerboseEnabled)
				_log.Verbose("Initialized");
		}

		private bool _disposed;
		protected override void Dispose(bool disposing)
		{
			if(_disposed)
				return;

			if(_log.IsVerboseEnabled)
				_log.Verbose("Disposing...");

			_disposed = disposing;

			base.Dispose(disposing);
		}

		/// <summary>
		/// Shared by all instances and only ever incremented, so numbers are not reused within a
		/// process.
		/// </summary>
		private static int _viewCount;

		public string SSN
		{
			get
			{
				if(_log.IsVerboseEnabled)
					_log.Verbose("SSN-Get [" + _ssn + "]");

				return _ssn;
			}
			set
			{
				// Validation runs only when the text actually changes; ValidateAll runs it again
				// before a verify, so a field that was never edited still fails.
				if(_ssn != value)
				{
					if(_log.IsVerboseEnabled)
						_log.Verbose("SSN->Set [" + value + "]");

					_ssn = value;

					// Errors are updated before the notification below, so when the binding reads
					// the value again the error list already matches it.
					ValidateSSN(value);

					//HACK: NOTE!!!!!!!!!!! To get around issues with {Binding Path=(Validation.Errors).CurrentItem.ErrorContent, mode=OneWay,
					//                                                      not showing all current errors...
					OnPropertyChanged(nameof(SSN));
				}
			}
		}

		private string _ssn;
		private VerificationState _verificationState;

		private CallMemberViewModel _memberToVerify;

		/// <summary>
		/// Must be called before VerifyCommand runs, otherwise OnVerifyCaller throws
		/// InvalidOperationException. Passing the member that is already held does nothing, so the
		/// handler is not attached twice to it.
		/// </summary>
		public void SetPartyMemberToVerify(CallMemberViewModel memberToVerify)
		{
			if(memberToVerify is null)
				throw new ArgumentNullException(nameof(memberToVerify));

			if(memberToVerify != _memberToVerify)
			{
				_memberToVerify = memberToVerify;

				memberToVerify.PropertyChanged += MemberToVerify_PropertyChanged;
			}
		}

		/// <summary>
		/// Clears the reference, detaches the handler, then asks the owning window, if there is
		/// one, to hide the verify panel. Called once the member reports Verified.
		/// </summary>
		private void UnloadVerifiedPartyMember(CallMemberViewModel member)
		{
			_memberToVerify = null;

			if(member != null)
				member.PropertyChanged -= MemberToVerify_PropertyChanged;

			GetWindowViewModelOrNull()?.HideVerifyCall();
		}

		/// <summary>
		/// Only VerificationState changes of the member currently held are handled. Events arriving
		/// after the member was cleared are ignored.
		/// </summary>
		private void MemberToVerify_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if(sender is null || e is null)
				return;

			var member = _memberToVerify;
			if(member is null)
				return;

			if(e.PropertyName == nameof(CallMemberViewModel.VerificationState))
			{
				var verificationState = member.VerificationState;

				// Goes through the property setter rather than the field, so the Is* flags,
				// ProgressDescription and the button title all refresh.
				VerificationState = verificationState;

				if(verificationState == VerificationState.Verified)
				{
					UnloadVerifiedPartyMember(member);
				}
			}
		}

		/// <summary>
		/// Returns true only when no property holds errors; SSN is the only property validated.
		/// </summary>
		private bool ValidateAll()
		{
			ValidateSSN(_ssn);

			return !_validationErrors.Any();
		}

		/// <summary>
		/// Example: "123456789012" passes both checks and clears any SSN error. "12345678901" (11
		/// characters) or null gets the too-short message. "12345678901x" has 12 characters but
		/// fails long.TryParse and gets the numerics message. Each failure replaces the list, so at
		/// most one message is held.
		/// </summary>
		private void ValidateSSN(string newSSN)
		{
			if(string.IsNullOrWhiteSpace(newSSN) || 12 != newSSN.Length)
			{
				_validationErrors[nameof(SSN)] = new List<string> { LanbeNo.Ui.Infrastructure.Properties.Resources.InvalidIdentityInputErrorTooShort };

				RaiseErrorsChanged(nameof(SSN));

				return;
			}

			if(!(long.TryParse(newSSN, out long personnummer)))
			{
				_validationErrors[nameof(SSN)] = new List<string> { LanbeNo.Ui.Infrastructure.Properties.Resources.InvalidIdentityInputErrorOnlyNumerics };

				RaiseErrorsChanged(nameof(SSN));

				return;
			}

			// ErrorsChanged is raised only when an error is actually removed, so edits between two
			// valid values stay silent.
			if(_validationErrors.ContainsKey(nameof(SSN)))
			{
				_validationErrors.Remove(nameof(SSN));

				RaiseErrorsChanged(nameof(SSN));
			}
		}

		/// <summary>
		/// While Verifying, the same button reads Cancel, matching the branch in OnVerifyCaller
		/// that resets the state instead of starting a request.
		/// </summary>
		public string VerifyCommandTitle
		{
			get
			{
				string verifyCommandTitle;
				if(_verificationState == VerificationState.Verifying)
					verifyCommandTitle = LanbeNo.Ui.Infrastructure.Properties.Resources.Cancel;
				else
					verifyCommandTitle = LanbeNo.Ui.Infrastructure.Properties.Resources.VerifyButtonTitle;

				return verifyCommandTitle;
			}
		}

		public DelegateCommand<object> VerifyCommand
		{
			get;
		}

		private bool CanVerifyCaller(object o)
		{
			return true;
		}

		/// <summary>
		/// The steps run in order: an owning window must exist, the input must validate, then the
		/// press either cancels a running verification or starts a new one.
		/// </summary>
		private void OnVerifyCaller(object obj)
		{
			if(_log.IsVerboseEnabled)
				_log.Verbose("OnVerify()");

			var activeCallWindow = GetWindowViewModelOrNull();
			if(activeCallWindow is null)
				return;

			if(!CanVerifyCaller(obj))
				return;

			if(!ValidateAll())
				return;

			// The active call part is reset to Unverified on every accepted press, whether it
			// starts or cancels a verification.
			activeCallWindow.ActiveCallPartViewModel.VerificationState = VerificationState.Unverified;

			// A press during Verifying acts as cancel: only the local state goes back to
			// Unverified. The member's pending request is not touched here.
			if(IsVerifying)
			{
				VerificationState = VerificationState.Unverified;

				return;
			}

			var memberToVerify = _memberToVerify;

			if(memberToVerify is null)
				throw new InvalidOperationException("Did not have any active party member to request verification of");

			// Not awaited: the result arrives through the member's PropertyChanged and
			// MemberToVerify_PropertyChanged, not through this task.
			VerifyCallPartyAsync(SSN, memberToVerify).Forget();
		}

		private async Task VerifyCallPartyAsync(string ssn, CallMemberViewModel memberViewModel)
		{
			// Set before awaiting, so progress text and the Cancel title show at once.
			VerificationState = VerificationState.Verifying;

			// ConfigureAwait(true) resumes on the captured context, normally the UI thread.
			await memberViewModel.VerifyIdentityAsync(ssn).ConfigureAwait(true);
		}

		public VerificationState VerificationState
		{
			get => _verificationState;

			// Setting the same value raises nothing. A real change notifies every property derived
			// from the state, because those have no backing fields of their own.
			set
			{
				if(_verificationState != value)
				{
					_verificationState = value;

					OnPropertyChanged(nameof(VerificationState));

					OnPropertyChanged(nameof(IsVerified));
					OnPropertyChanged(nameof(IsUnverified));

					OnPropertyChanged(nameof(IsVerificationFailed));
					OnPropertyChanged(nameof(IsVerifying));

					OnPropertyChanged(nameof(ProgressDescription));

					OnPropertyChanged(nameof(VerifyCommandTitle));

					OnPropertyChanged(nameof(ShowProgressDescription));
				}
			}
		}

		public bool IsUnverified
		{
			get
			{
				return (_verificationState == VerificationState.Unverified);
			}
		}

		public bool IsVerified
		{
			get
			{
				return (_verificationState == VerificationState.Verified);
			}
		}

		public bool IsVerificationFailed
		{
			get
			{
				return (_verificationState == VerificationState.Failed);
			}
		}

		public bool IsVerifying
		{
			get
			{
				return (_verificationState == VerificationState.Verifying);
			}
		}

		/// <summary>
		/// Unverified, Verified and unknown states show nothing. Verifying formats the entered SSN
		/// into the waiting text. Failed prefers the member's own failure message and falls back to
		/// the generic resource text.
		/// </summary>
		public string ProgressDescription
		{
			get
			{
				switch(_verificationState)
				{
					case VerificationState.Unverified:
						return "";

					case VerificationState.Verifying:
						return string.Format(LanbeNo.Ui.Infrastructure.Properties.Resources.AwaitingAuthentication, SSN);

					case VerificationState.Verified:
						return "";

					case VerificationState.Failed:
						return _memberToVerify.VerificationFailedMessage ?? LanbeNo.Ui.Infrastructure.Properties.Resources.VerificationFailed;

					default:
						return "";
				}
			}
		}

		/// <summary>
		/// True in exactly the two states where ProgressDescription can be non-empty.
		/// </summary>
		public bool ShowProgressDescription
		{
			get
			{
				return (IsVerifying || IsVerificationFailed);
			}
		}

		/// <summary>
		/// Returns null rather than an empty list when the name is null or empty, or when that
		/// property has no errors.
		/// </summary>
		public IEnumerable GetErrors(string propertyName)
		{
			return (string.IsNullOrEmpty(propertyName)
					|| !_validationErrors.ContainsKey(propertyName))
				   ? null
				   : _validationErrors[propertyName];
		}

		/// <summary>
		/// True while any property has at least one error entry.
		/// </summary>
		public bool HasErrors
		{
			get
			{
				return (_validationErrors.Count > 0);
			}
		}

		private void RaiseErrorsChanged(string propertyName)
		{
			ErrorsChanged?.Invoke(this,
								  new DataErrorsChangedEventArgs(propertyName));
		}
	}
}
