/*
 * Represents one voicemail in the list as a RecordingBaseViewModel and maps its message status to
 * a background colour and glyph. The constructor gives each instance its own log through a shared
 * counter. It then hides empty title lines, applies the initial status and builds the context
 * menu. Most command handlers pass the work to RecordingObject or to services on
 * ModuleMainWindowModule.Client. Deleting, archiving, playback and contact creation start tasks
 * that are not awaited.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using JetBrains.Annotations;
using Prism.Commands;
using Prism.Mvvm;
using Welnolin;
using Welnolin.LanbeNo.DataObjects.Classes;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Services;

namespace ModuleMainWindow.Voicemail {
  /// <summary>
  /// Represents a voicemail button that can be used to play voicemail, mark voicemail as new  or archived, remove the voicemail.
  /// </summary>
  public sealed class VoicemailViewModel : RecordingBaseViewModel, IContentSearch, IEntity {
    /// <summary>
    /// Set from the disposing flag, so it becomes true only after Dispose(true); later calls then
    /// return at once.
    /// </summary>
    private bool _disposed;

    /// <summary>Glyph for new state.</summary>
    private readonly string _newVoicemailGlyph;

    /// <summary>Glyph for old state.</summary>
    private readonly string _oldVoicemailGlyph;

    /// <summary>Glyph for archived state.</summary>
    private readonly string _archivedVoicemailGlyph;

    /// <summary>Used to generate unique log names</summary>
    private static int _viewModelCounter;

    /// <summary>
    /// Created on the first menu build and reused by every later rebuild.
    /// </summary>
    private ContextMenuItemViewModel<object> _detailsMenuItem;

    public VoicemailViewModel(
      LanbeNo.Ui.Services.RecordedCall voicemail,
      [NotNull] string newVoicemailGlyph,
      [NotNull] string oldVoicemailGlyph,
      [NotNull] string archiveGlyph)
      : base(voicemail, Platform.Current.GetLogWriter("UI")[String.Format(@"Voicemail#{0}", Interlocked.Increment(ref _viewModelCounter))]) {
      _newVoicemailGlyph = newVoicemailGlyph;
      _oldVoicemailGlyph = oldVoicemailGlyph;
      _archivedVoicemailGlyph = archiveGlyph;

      TitleView.HideWhenEmpty = true;
      SubtitleView.HideWhenEmpty = true;
      Sub2titleView.HideWhenEmpty = true;
      Sub3titleView.HideWhenEmpty = true;

      // Sets Status, IsArchived, background and glyph before the context menu is built.
      UpdateMessageStatus(voicemail.Status);

      CopyToClipboardCommand.RaiseCanExecuteChanged();
      MarkAsNewCommand.RaiseCanExecuteChanged();

      CreateContextMenu();
    }

    /// <summary>
    /// Unknown, New and any value not listed get the blue-grey background and new glyph. Old and
    /// Deleted get the dark grey background with the old glyph, and Archived gets the same grey
    /// with the archived glyph.
    /// </summary>
    protected override void UpdateMessageStatus(MessageStatus newStatus) {
      Status = newStatus;
      IsArchived = newStatus == MessageStatus.Archived;

      switch (newStatus) {
        case MessageStatus.Unknown: //unknown
        case MessageStatus.New: //new
        default:
          ImageBackground = new SolidColorBrush(Color.FromRgb(125, 167, 188));
          Glyph = _newVoicemailGlyph;
          break;
        case MessageStatus.Old:
        case MessageStatus.Deleted:
          ImageBackground = new SolidColorBrush(Color.FromRgb(83, 83, 85));
          Glyph = _oldVoicemailGlyph;
          break;
        case MessageStatus.Archived:
          ImageBackground = new SolidColorBrush(Color.FromRgb(83, 83, 85));
          Glyph = _archivedVoicemailGlyph;
          break;
      }

      if (newStatus == MessageStatus.Deleted) {
        //Fake set IsRemoved to queue for removal
        SetIsRemoved();
      }
    }

    /// <summary>
    /// Rebuilds ContextMenuItems from scratch on each call, and null entries act as separators. The
    /// final order is: call item and separator if there is a from address, then details, then
    /// separator and delete if the recording can be deleted.
    /// </summary>
    protected override void CreateContextMenu() {
      var voicemail = RecordingObject;
      if (voicemail == null) return;

      ContextMenuItems.Clear();

      ContextMenuItemViewModel<object> callMenuItem = null;
      ContextMenuItemViewModel<object> copyToClipboardMenu = null;
      ContextMenuItemViewModel<object> deleteMenuItem = null;

      if (voicemail.HaveFromAddress) {
        var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Answer];
        // Without a from name the label is the call text plus the address. Otherwise it is the
        // call text, the name and the address in parentheses.
        var name = String.IsNullOrEmpty(FromName) ? LanbeNo.Ui.Infrastructure.Properties.Resources.MenuItemCall + @" " + FromAddress : LanbeNo.Ui.Infrastructure.Properties.Resources.MenuItemCall + @" " + FromName + @" (" + FromAddress + @")";

        callMenuItem = new ContextMenuItemViewModel<object>(icon, name, CallCommand, this);
      }

      var fromName = voicemail.FromName;
      var fromAddress = voicemail.FromAddress;
      var haveFromName = !String.IsNullOrWhiteSpace(fromName);
      var haveFromAddress = !String.IsNullOrWhiteSpace(fromAddress);
      if (haveFromName || haveFromAddress) {
        var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Create];
        copyToClipboardMenu = new ContextMenuItemViewModel<object>(icon, LanbeNo.Ui.Infrastructure.Properties.Resources.Copy);
        if (haveFromName) {
          var text = fromName ?? "";
          // Each submenu item passes its own text as the command parameter, and OnCopyToClipboard
          // copies that text.
          var copyToClipboardCommand = new DelegateCommand<object>(OnCopyToClipboard, CanCopyToClipboard);
          var menuItem = new ContextMenuItemViewModel<object>(null, text, copyToClipboardCommand, text);
          copyToClipboardMenu.SubmenuItems.Add(menuItem);
        }

        if (haveFromAddress) {
          var text = fromAddress ?? "";
          var copyToClipboardCommand = new DelegateCommand<object>(OnCopyToClipboard, CanCopyToClipboard);
          var menuItem = new ContextMenuItemViewModel<object>(null, text, copyToClipboardCommand, text);
          copyToClipboardMenu.SubmenuItems.Add(menuItem);
        }
      }

      ContextMenuBuilder.CreateSearchContextMenuItem(this, LanbeNo.Ui.Infrastructure.Properties.Resources.Search + @" " + FromAddress);

      if (voicemail.CanDelete) {
        var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Remove];
        deleteMenuItem = new ContextMenuItemViewModel<object>(icon, LanbeNo.Ui.Infrastructure.Properties.Resources.Delete,
                                                              DeleteCommand, this);
      }

      if (_detailsMenuItem == null) {
        var icon = ContextMenuIconWrapper.Instance[ContextMenuIconWrapper.IconIndex.Info];
        _detailsMenuItem = new ContextMenuItemViewModel<object>(icon, LanbeNo.Ui.Infrastructure.Properties.Resources.ShowUserInfoContextMenu,
                                                                ShowDetailsCommand, this);
      }

      if (callMenuItem != null) {
        ContextMenuItems.Add(callMenuItem);
        // The separator is added only together with the call item, so the menu never starts with a
        // separator.
        ContextMenuItems.Add(null);
      }

      ContextMenuItems.Add(_detailsMenuItem);

      if (deleteMenuItem != null) {
        ContextMenuItems.Add(null);
        ContextMenuItems.Add(deleteMenuItem);
      }
    }

    protected override bool CanSearch(object obj) {
      // Returns false when there is no external web search service.
      return ModuleMainWindowModule.Client.ExternalWebSearchService?.WebserviceProvider.IsEnabled ?? false;
    }

    protected override bool CanForwardMessage(object obj) {
      return true;
    }

    protected override void OnForwardMessage(object obj) {
    }

    protected override bool CanMarkAsNew(object obj) {
      var recording = RecordingObject;
      return recording?.CanMarkAsNew ?? false;
    }

    protected override void OnMarkAsNew(object obj) {
      var recording = RecordingObject;
      recording?.MarkAsNew();
    }
    protected override void OnShowDetails(object obj) {
      try {
        var mainWindow = Application.Current.MainWindow;
        if (mainWindow != null) {
          ((IShellViewModel)mainWindow.DataContext).ShowMessageDetailsWindow(this);
        }
      }
      catch (Exception e) {
        _log.Error(@"Error when trying to display userdetails window for userid: " + RecordingObject?.ObjectId, e);
      }
    }
    public override ContentItemType ContentType => ContentItemType.VoiceMail;


    protected override bool CanCopyToClipboard(object obj) {
      return true;
    }

    protected override void OnCopyToClipboard(object obj) {
      // A null parameter falls back to FromAddress, and an empty result copies nothing. Clipboard
      // failures are logged instead of thrown.
      var text = obj == null ? FromAddress : (string)obj;
      if (String.IsNullOrEmpty(text)) return;

      try {
        Clipboard.SetText(text);
      } catch (Exception e) {
        _log.Error("Error when copying to clipboard", e);
      }
    }

    protected override bool CanCreateContact(object arg) {
      return ModuleMainWindowModule.Client.ContactService.IsInitialized;
    }

    protected override void OnCreateContact(object obj) {
      if (_log.IsVerboseEnabled) {
        _log.Verbose(@"OnCreateContact()");
      }

      // Runs on the thread pool and the task is not awaited, so every exception is caught and
      // logged inside the lambda.
      Task.Run(() => {
        try {
          var voiceMail = RecordingObject;
          if (voiceMail != null) {
            var contactService = ModuleMainWindowModule.Client.ContactService;
            var newContact = contactService.CreateContact();

            var fromName = voiceMail.FromName;
            if (!String.IsNullOrWhiteSpace(fromName)) {
              newContact.Displayname = fromName;
            }

            var fromAddress = voiceMail.FromAddress;
            if (!String.IsNullOrWhiteSpace(fromAddress)) {
              try {
                // If the address cannot be parsed, only a warning is logged, and the contact is
                // still added without a phone number.
                var phonenumber = PhoneNumber.Parse(fromAddress);
                newContact.Phonenumbers.Add(new ContactPhoneNumber(ContactPhoneNumberType.Primary, phonenumber.ToString()));
              } catch (FormatException formatException) {
                _log.Warn("Failed to parse phoneNumber " + fromAddress, formatException);
              } catch (ArgumentException argumentException) {
                _log.Warn(@"Error when parsing phoneNumber " + fromAddress, argumentException);
              }
            }

            contactService.AddContact(newContact.AsContact());
          }
        } catch (Exception exception) {
          _log.Error("Error when registering contact", exception);
        }
      }).Forget();
    }

    protected override bool CanArchive(object obj) {
      // The archive toggle is available if the message can be archived, marked as new or marked as
      // old.
      return CanArchiveMessage || CanMarkAsNew(null) || CanMarkAsOld;
    }

    protected override void OnArchive(object obj) {
      ToggleArchiveStatusAsync().Forget();
    }

    protected override bool CanSaveToDisk(object obj) {
      return true;
    }

    protected override bool CanFastForward(object obj) {
      return CanForward;
    }

    protected override void OnFastForward(object obj) {
      // Each execution flips fast-forward on or off.
      IsForwarding = !IsForwarding;
    }

    protected override bool CanCall(object obj) {
      return !String.IsNullOrWhiteSpace(FromAddress);
    }

    protected override void OnCall(object obj) {
      // Checks the address again because the command can be run without CanCall being consulted
      // first.
      if (!String.IsNullOrWhiteSpace(FromAddress)) {
        ModuleMainWindowModule.Client.CurrentUser.CallService.MakeCall(FromAddress, FromName);
      }
    }

    protected override bool CanListen(object obj) {
      return true;
    }

    protected override void OnListen(object obj) {
      TogglePlayPauseAsync().Forget();
    }

    protected override bool CanExecuteDelete(object obj) {
      return CanDelete;
    }
    protected override void DeleteButtonExecuted(object obj) {
      if (_log.IsVerboseEnabled) {
        _log.Verbose(@"DeleteButtonExecuted()");
      }

      var recording = RecordingObject;
      if (recording == null) return;

      // The delete runs without being awaited, and removal from the list is left to the status
      // update.
      recording.DeleteAsync().Forget();
    }
    protected override void Dispose(bool disposing) {
      if (_disposed) {
        return;
      }
      // The base class is still called on each first call, with the same flag.
      _disposed = disposing;


      base.Dispose(disposing);
    }
  }
}
