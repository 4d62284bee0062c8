/*
 * Wraps a MessageDataObject as a voicemail recording item for the UI. The constructor copies the
 * data object's fields into the base recording's state through InitDataObject. It then listens for
 * PropertyChanged, so each later change reaches the matching field or property on its own. When
 * the message has no sender name, a name resolution subscription fills in FromName and Title
 * later. Actions such as marking, archiving, forwarding, deleting and saving comments go to the
 * data object's async methods, and several of these are not awaited. Dispose detaches the handler
 * and cancels the name subscription.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.LanbeNo.DataObjects;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;
using Welnolin.LanbeNo.DataObjects.Classes;
using LanbeNo.Ui.Infrastructure.Exceptions;
using LanbeNo.Ui.Infrastructure.Results;

using Res = LanbeNo.Ui.Infrastructure.Properties.Resources;

namespace LanbeNo.Ui.Services
{
	/// <summary>
	/// Represents a voicemail message.
	/// </summary>
	public class Voicemail : RecordedCall, IVoicemail
	{
		/// <summary>
		/// Takes the value of the disposing flag, so only a managed dispose makes later Dispose
		/// calls return early.
		/// </summary>
		bool _disposed;
		readonly MessageDataObject _message;

		/// <summary>
		/// Copied from the message once; ObjectId reads this copy and not the data object.
		/// </summary>
		string _objectId;

		/// <summary>
		/// The latest subscription reported by name resolution; it is cancelled when a different
		/// one reports and on dispose.
		/// </summary>
		INameResolutionSubscription _nameSubscription;

		public Voicemail(MessageDataObject message)
		{
			_message = message ?? throw new ArgumentNullException(nameof(message));

			_objectId = message.ObjectId;

			// The logger tag includes the object id, so _objectId must be set before this call.
			SetLogger(
				Platform.Current.GetLogWriter("ContentService")["Voicemail"]["[Msg" + _objectId + "]"]
			);

			// Fields are loaded before the PropertyChanged handler is attached, so the handler
			// only sees changes made after the first load.
			InitDataObject(message);

			message.PropertyChanged += OnMessageDataObject_PropertyChangedEvent;
		}

		void InitDataObject(MessageDataObject message)
		{
			SetCreateDate(message.DateCreatedUtc);

			FromAddress = message.From;
			FromName = message.CommonName;
			// These go straight into backing fields and raise no change notification; ForceRefresh
			// follows with Refresh to announce them.
			_status = message.Status;
			_duration = message.MessageDuration;
			ForwardedBy = message.ForwardedFrom?.CommonName;
			ForwardedWhen = message.DateForwardedUtc;

			LoadHistory(message);

			// A null name gives an empty title until name resolution supplies one.
			SetTitle(FromName ?? "");

			if (string.IsNullOrWhiteSpace(FromName))
			{
				// Runs only for a blank name. ForceRefresh can call this again and subscribe once
				// more; OnUserInfoDataChanged then cancels the older subscription when the new one
				// reports.
				ClientService.ClientContext.NameResolutionService.Subscribe(FromAddress, OnUserInfoDataChanged, true);
			}

			SetSubtitle(FromAddress);

			Uri = message.LocationUri;

			_canArchive = message.CanArchive;
			_canMarkAsNew = message.CanMarkAsNew;
			_canMarkAsOld = message.CanMarkAsOld;

			_canForward = message.CanForward;

			_canDelete = message.ACL.CanDelete();
			// Comment permission follows SupportsNotes, not the message's ACL.
			_canComment = SupportsNotes;

			_canSignalListened = message.CanListened;

			var transcript = message.TransscriptText;
			if (!string.IsNullOrWhiteSpace(transcript))
			{
				Transcript = transcript;
				// The LCID is read only when transcript text exists; the English culture name is
				// preferred, and the native name is used when it is empty.
				var transcriptCulture = System.Globalization.CultureInfo.GetCultureInfo(message.TransscriptLCID);
				TranscriptCultureName = string.IsNullOrEmpty(transcriptCulture.EnglishName) ?
					transcriptCulture.NativeName :
					transcriptCulture.EnglishName;
			}

			_log?.Verbose(string.Format("Message from '{0}' created '{1}' with Status '{2}' and duration {3} sec loaded.", FromAddress, DateCreated, Status, Duration.TotalSeconds));
		}

		void OnUserInfoDataChanged(
			INameResolutionSubscription subscription,
			IResolveNameResultEventArgs item
			)
		{
			if (_nameSubscription != subscription)
			{
				_nameSubscription?.Cancel();
				_nameSubscription = subscription;
			}

			// Only a Found result changes the name; any other status keeps the current FromName
			// and Title.
			if (item.Status == SearchStatus.Found)
			{
				var nameResult = item.Result.Name;
				FromName = nameResult;
				Title = nameResult;
			}
		}

		void OnMessageDataObject_PropertyChangedEvent(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (sender == null || e == null)
			{
				return;
			}
			_log?.Verbose("property '" + e.PropertyName + "' changed ..");

			switch (e.PropertyName)
			{
				// Each case copies the changed value from the data object into the matching field
				// or property.
				case nameof(MessageDataObject.Status):
					Set(ref _status, _message.Status, nameof(Status), _log);
					break;

				case nameof(MessageDataObject.CanForward):
					Set(ref _canForward, _message.CanForward, nameof(CanForward), _log);
					break;

				case nameof(MessageDataObject.CanArchive):
					Set(ref _canArchive, _message.CanArchive, nameof(CanArchive), _log);
					break;

				case nameof(MessageDataObject.CanMarkAsNew):
					Set(ref _canMarkAsNew, _message.CanMarkAsNew, nameof(CanMarkAsNew), _log);
					break;

				case nameof(MessageDataObject.CanMarkAsOld):
					Set(ref _canMarkAsOld, _message.CanMarkAsOld, nameof(CanMarkAsOld), _log);
					break;

				case nameof(MessageDataObject.CanListened):
					CanSignalListened = _message.CanListened;
					break;

				// These flags have no UI counterpart; they, and any property name not listed,
				// leave the item unchanged.
				case nameof(MessageDataObject.IsMonitored):
				case nameof(MessageDataObject.IsModified):
					break;

				case nameof(MessageDataObject.DateCreatedUtc):
					SetCreateDate(_message.DateCreatedUtc);
					break;

				case nameof(MessageDataObject.ACL):
					CanDelete = _message.ACL.CanDelete();
					break;

				case nameof(MessageDataObject.DateFirstOpenUtc):
					DateListened = _message.DateFirstOpenUtc;
					break;

				case nameof(MessageDataObject.Note):
					Comment = _message.Note;
					break;

				case nameof(MessageDataObject.History):
					LoadHistory(_message);
					break;
			}
		}

		public MessageDataObject MessageDataObject => _message;

		protected override CallRecordingType RecordingType
		{
			get { return CallRecordingType.Voicemail; }
		}

		public override string ObjectId
		{
			get { return _objectId; }
			set { SetValue<string>(ref _objectId, value, nameof(ObjectId)); }
		}

		public override string Comment
		{
			// Read straight from the message's Note, so there is no cached comment to keep in
			// sync.
			get { return _message?.Note ?? ""; }

			set
			{
				var message = _message;
				if (message == null)
				{
					return;
				}

				// The note is saved only when the text differs under an invariant-culture
				// comparison, but the Comment notification is raised either way.
				var saveNote = false;
				if (!string.Equals(value, message.Note, StringComparison.InvariantCulture))
				{
					saveNote = true;
					message.Note = value;
				}

				OnPropertyChanged(nameof(Comment));

				if (saveNote)
				{
					// The save is not awaited. A false result is logged and shown to the user as a
					// warning, with localized text preferred over detailed text.
					message.UpdateAsync().ContinueWith(t =>
					{
						// Only a save that ran to completion is inspected; faulted or cancelled
						// saves produce no log or warning here.
						if (t.IsCompleted && (t.Status == TaskStatus.RanToCompletion))
						{
							try
							{
								var result = t.Result;
								if (!result)
								{
									// error
									_log.Error($"Failed to update note for voicemail code:{result.Code}, message: '{result.DetailedText}'");

									var warning = result.HaveLocalizedText ? result.LocalizedText : result.DetailedText;
									ClientService.ClientContext.NotificationService.Warn(warning);
								}
							}
							catch (Exception ex)
							{
								_log.Error("Error when updating comment for message", ex);
							}
						}
					}).Forget();
				}
			}
		}

		public override void SetRemoved()
		{
			base.SetRemoved();

			// Publishes a Removed state keyed by this message's id after the base removal has run.
			ClientService.ClientContext.EventAggregator
				.GetEvent<RecordingStateChangedEvent>()
				.Publish(new RecordingStateChangedEvent(_message.ObjectId, MessageStatus.Removed));
		}

		public override void MarkAsNew()
		{
			var message = _message;
			if (message?.CanMarkAsNew == true)
			{
				message.MarkAsNewAsync().Forget();
			}
		}

		public override void MarkAsOld()
		{
			var message = _message;
			if (message?.CanMarkAsOld == true)
			{
				message.MarkAsOldAsync().Forget();
			}
		}

		public override void SignalListened()
		{
			var message = _message;
			if (message?.CanListened == true)
			{
				_log.Info($"Signalling listened for : {message.MessageType}|{message.InstanceId}");
				message.ListenedAsync().Forget();
			}
			else
			{
				// When a listen can't be signalled, the message is marked old instead, and that
				// also does nothing if marking old is not allowed.
				MarkAsOld();
			}
		}

		public ContentItemType ContentType => ContentItemType.VoiceMail;

		public override void ForceRefresh()
		{
			// Fields are reloaded on the calling thread, and the change notifications are then
			// raised on the UI thread.
			InitDataObject(_message);

			LanbeNoObject.RunOnUiThread(() =>
			{
				Refresh();
			});
		}

		public override Task DeleteAsync() => _message.DeleteAsync();

		public override async Task ArchiveAsync()
		{
			if (!this.CanArchive)
			{
				_log.Warn("No Message exists with id " + ObjectId + ", unable to set message status.");
				return;
			}
			_log.Info("Archiving VoiceMail with id '" + ObjectId + "'.");
			var result = await _message.ArchiveAsync().ConfigureAwait(continueOnCapturedContext: true);
			_log.Info(string.Format("Archive result {0} '{1}'.", result.Code, result.DetailedText));
		}

		public override async Task UnarchiveAsync()
		{
			// Unarchiving works by marking the message old, so it depends on CanMarkAsOld rather
			// than on an archive permission.
			if (!this.CanMarkAsOld)
			{
				_log.Warn("Not allowed to reset Archive with id " + ObjectId + ", unable to unarchive message.");
				return;
			}

			_log.Info("UnArchiving VoiceMail with id '" + ObjectId + "'.");
			var result = await _message.MarkAsOldAsync().ConfigureAwait(false);
			_log.Info(string.Format("UnArchive result {0} '{1}'.", result.Code, result.DetailedText));
		}

		public override async Task<AudioDownloadResult> DownloadAsync()
		{
			// A missing URI returns an unsuccessful result, but a failed read below throws
			// DownloadMessageFailedException.
			if (Uri == null)
			{
				_log.Warn("No Message URI exists for message with id " + ObjectId + ", unable to download message");
				return new AudioDownloadResult(false, "", "", null);
			}

			if (_log.IsVerboseEnabled)
			{
				_log.Verbose("Requesting message with id " + ObjectId + ".");
			}

			using (var result = await ClientService.ClientContext.WebReader.ReadAsync(Uri).ConfigureAwait(false))
			{

				if (result.Code == Welnolin.ErrorCode.Succeeded)
				{
					// The body is copied into memory and rewound, so the caller gets a stream at
					// position zero that stays usable after the read result is disposed.
					var audioStream = new MemoryStream();
					await result.Stream.CopyToAsync(audioStream).ConfigureAwait(true);
					audioStream.Position = 0;

					return new AudioDownloadResult(true, result.ContentType, result.FileName, audioStream);
				}

				_log.Warn(string.Format("Unable to fetch message, error {0} '{1}'.", result.Code, result.Message));

				throw new DownloadMessageFailedException(Res.UnableToLoadRecording);
			}
		}

		public override void Refresh()
		{
			_log?.Verbose("Refreshing voicemail '" + ObjectId + "'");

			// Raises notifications for each displayed property, because InitDataObject writes
			// several backing fields without notifying.
			OnPropertyChanged(nameof(Uri));
			OnPropertyChanged(nameof(Duration));
			OnPropertyChanged(nameof(FromAddress));
			OnPropertyChanged(nameof(FromName));
			OnPropertyChanged(nameof(Status));
			OnPropertyChanged(nameof(ObjectId));
			OnPropertyChanged(nameof(Title));
			OnPropertyChanged(nameof(Subtitle));
			OnPropertyChanged(nameof(Picture));
			OnPropertyChanged(nameof(DateCreated));
		}

		protected override void Dispose(bool disposing)
		{
			if (_disposed)
			{
				return;
			}

			if (disposing)
			{
				var message = _message;
				if (message != null)
				{
					message.PropertyChanged -= OnMessageDataObject_PropertyChangedEvent;
				}

				_nameSubscription?.Cancel();
				_nameSubscription = null;
			}
			// Stays false after a call with disposing set to false, so a later managed dispose
			// still detaches the handler.
			_disposed = disposing;

			base.Dispose(disposing);
		}

		public override async Task ForwardAsync(object target)
		{
			DataObjectReference forwardTo;

			// A string target is treated as an extension; if no user has that extension, a warning
			// is logged and nothing is forwarded.
			if (target is string extension)
			{
				// find user by extension
				forwardTo = ClientService.ClientContext.UserObjectWithExtension(extension);
				if (forwardTo == null)
				{
					_log.Warn($"No User exists with extension {extension} when forwarding message with id {ObjectId}, unable to forward message.");
					return;
				}
			}
			else if (target is TelephonyGroupSnapshot snapshot)
			{
				// Group snapshots and users supply their own data object reference; any other
				// target type throws.
				forwardTo = snapshot.DataObject;
			}
			else if (target is User user)
			{
				forwardTo = user.DataObject;
			}
			else
			{
				throw new InvalidOperationException($"Specified target data type is not supported: {target.GetType()}");
			}

			_log.Info($"Forwarding VoiceMail with id '{ObjectId}' to '{forwardTo}'.");
			var result = await _message.ForwardAsync(forwardTo).ConfigureAwait(false);
			_log.Info($"Archive result {result.Code} '{result.DetailedText}'.");
		}
	}


}
