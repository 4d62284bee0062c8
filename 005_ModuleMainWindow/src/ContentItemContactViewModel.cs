/*
 * Presents a contact as a content item. Its display name is the title, a chosen default phone
 * number is the subtitle, its picture is shown if it has one, and a context menu offers call,
 * email, copy and optional search sub-items built from the contact's number entries. The
 * constructor fixes the order of steps: the default number is chosen first, because the subtitle,
 * the search flag and CanInitiateCall depend on it. The search flag is then computed before the
 * menu is built, so the search entry is added only when search was available at construction.
 * Calls, email and searches are handed to services on the module's client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Welnolin;
using ModuleMainWindow.CommonViews;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow
{
    public class ContentItemContactViewModel : ContentItemBaseViewModel, IContentSearch, IEntity
    {
        /// <summary>
        /// Selects which number entries feed a menu item: every entry, only non-email entries, or
        /// only email entries.
        /// </summary>
        private enum ContextMenuItemType
        {
            Any,
            Phonenumber,
            Email
        }
        /// <summary>
        /// Contact being shown; never null after construction.
        /// </summary>
        private ILanbeNoContact _wpContact;
        /// <summary>
        /// Search availability as of construction or the last SearchEnabled set. It controls
        /// whether the search menu entry is built.
        /// </summary>
        private bool _searchEnabled;
        /// <summary>
        /// Entry chosen by LoadContactDefaultPhoneNumber. It is null when the contact has no usable
        /// non-email entry.
        /// </summary>
        private IContactPhoneNumber _defaultPhoneNumber;

        public ContentItemContactViewModel(ILanbeNoContact contact, string glyph)
        {
            _wpContact = contact ?? throw new ArgumentNullException(nameof(contact));

            // A contact without an ObjectId is rejected with InvalidOperationException.
            this.ObjectId = contact.ObjectId ?? throw new InvalidOperationException("Contact must have a unique identifier");
            SetGlyph(glyph);

            if (contact.HavePicture)
                this.Image = contact.Picture;

            this.Title = contact.DisplayName;
            // Must run before FormatSubtitle, ShouldEnableSearch and the menu build, because all
            // three read the default number.
            LoadContactDefaultPhoneNumber();

            this.Subtitle = FormatSubtitle(_defaultPhoneNumber);

            _searchEnabled = ShouldEnableSearch();

            CallCommand = new DelegateCommand<object>(OnInitiateCall, CanInitiateCall);
            ShowDetailsCommand = new DelegateCommand<object>(OnShowUserDetails, CanShowUserDetails);

            CreateWPContactContextMenu();
        }

        public ContentItemType ContentType => ContentItemType.Outlook;

        public DelegateCommand<object> CallCommand { get; }

        public DelegateCommand<object> ShowDetailsCommand { get; }

        public bool SearchEnabled
        {
            get => _searchEnabled;

            set
            {
                if (_searchEnabled != value)
                {
                    _searchEnabled = value;
                    OnPropertyChanged(nameof(SearchEnabled));
                    // Raised through RunOnUiThread, so controls bound to the command are updated
                    // on the UI thread.
                    LanbeNoObject.RunOnUiThread(SearchCommand.RaiseCanExecuteChanged);
                }
            }
        }

        /// <summary>
        /// Builds 'number (type)' for the entry. For example, number 1234 of type Business gives
        /// '1234 (Business)'. Returns an empty string when there is no entry or the entry has no
        /// number.
        /// </summary>
        private static string FormatSubtitle(IContactPhoneNumber phoneNumber)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            if (phoneNumber != null && phoneNumber.HavePhoneNumber)
            {
                sb.AppendFormat("{0} ({1})", phoneNumber.PhoneNumber, phoneNumber.PhoneNumberType);
            }

            return sb.ToString();
        }

        private void LoadContactDefaultPhoneNumber()
        {
            // Picks the default in three passes: the first non-empty Primary entry, else the first
            // non-empty Business entry, else the first non-empty entry that is not EMail. A null
            // list is treated as empty, and null entries are dropped. Example: entries [EMail,
            // empty Primary, Business] yield the Business entry.
            var phoneNumbers = new List<IContactPhoneNumber>((_wpContact.Phonenumbers ?? Enumerable.Empty<IContactPhoneNumber>()).Where(p => p != null));
            IContactPhoneNumber tempPhone = null;

            foreach (var phoneNumber in phoneNumbers)
            {
                if (!phoneNumber.IsEmptyPhoneNumber && phoneNumber.PhoneNumberType == ContactPhoneNumberType.Primary)
                {
                    tempPhone = phoneNumber;
                    break;
                }
            }

            if (tempPhone == null)
            {
                foreach (var phoneNumber in phoneNumbers)
                {
                    if (!phoneNumber.IsEmptyPhoneNumber && phoneNumber.PhoneNumberType == ContactPhoneNumberType.Business)
                    {
                        tempPhone = phoneNumber;
                        break;
                    }
                }
            }

            if (tempPhone == null)
            {
                foreach (var phoneNumber in phoneNumbers)
                {
                    if (!phoneNumber.IsEmptyPhoneNumber && phoneNumber.PhoneNumberType != ContactPhoneNumberType.EMail)
                    {
                        tempPhone = phoneNumber;
                        break;
                    }
                }
            }

            _defaultPhoneNumber = tempPhone;
        }

        private void CreateWPContactContextMenu()
        {
            // Builds nothing when the contact has no entries. Otherwise, each call below adds its
            // root item only if at least one entry matches its type.
            if (_wpContact.Phonenumbers?.Any() ?? false)
            {
                // Call phonenumber
                CreateWPContactContextMenuItem(
                    ContextMenuItemType.Phonenumber,
                    ContextMenuIconWrapper.IconIndex.Answer,
                    Resources.ContextMenuItemCallTitle,
                    OnCallPhonenumber,
                    CanCallPhonenumber
                );

                // Send email
                CreateWPContactContextMenuItem(
                    ContextMenuItemType.Email,
                    ContextMenuIconWrapper.IconIndex.Email,
                    Resources.ContextMenuItemEmailTitle,
                    OnSendEmail,
                    CanSendEmail
                );

                // Copy to clipboard
                CreateWPContactContextMenuItem(
                    ContextMenuItemType.Any,
                    ContextMenuIconWrapper.IconIndex.Create,
                    Resources.Copy,
                    OnCopyToClipboard,
                    CanCopyToClipboard
                );

                // External web searches
                if (_searchEnabled)
                {
                    // Uses the overridden OnSearch and CanSearch, so each sub-item searches the
                    // default number rather than the clicked entry.
                    CreateWPContactContextMenuItem(
                        ContextMenuItemType.Phonenumber,
                        ContextMenuIconWrapper.IconIndex.Search,
                        Resources.Search,
                        OnSearch,
                        CanSearch
                    );
                }
            }
        }

        /// <summary>
        /// Adds one root menu item, created on the first matching entry, with one sub-item per
        /// matching non-empty entry. Each sub-item gets its own command and carries the entry; the
        /// handlers expect that entry as an IContactPhoneNumber. Phone-number items are titled
        /// 'number (type)'. Email and copy items show the bare number, or an empty string when it
        /// is null.
        /// </summary>
        private void CreateWPContactContextMenuItem(ContextMenuItemType menuItemType, ContextMenuIconWrapper.IconIndex iconIndex, string menuTitle, Action<object> actionMethod, Func<object, bool> canMethodFunc)
        {
            ContextMenuItemViewModel<object> menuRootItem = null;

            // Reached only after the caller found entries in Phonenumbers, so the list is not null
            // here.
            foreach (var cp in _wpContact.Phonenumbers)
            {
                if (cp == null || cp.IsEmptyPhoneNumber)
                    continue;

                if (
                    (menuItemType == ContextMenuItemType.Any) ||
                    (menuItemType == ContextMenuItemType.Email && cp.PhoneNumberType == ContactPhoneNumberType.EMail) ||
                    (menuItemType == ContextMenuItemType.Phonenumber && cp.PhoneNumberType != ContactPhoneNumberType.EMail)
                )
                {
                    if (menuRootItem == null)
                    {
                        menuRootItem = new ContextMenuItemViewModel<object>(ContextMenuIconWrapper.Instance[iconIndex], menuTitle);
                        ContextMenuItems.Add(menuRootItem);
                    }

                    DelegateCommand<object> command = new DelegateCommand<object>(actionMethod, canMethodFunc);
                    string subMenuTitle = (menuItemType == ContextMenuItemType.Phonenumber)
                        ? $"{cp.PhoneNumber} ({cp.PhoneNumberType})"
                        : cp.PhoneNumber ?? "";
                    ContextMenuItemViewModel<object> menuItem = new ContextMenuItemViewModel<object>(null, subMenuTitle, command, cp);
                    menuRootItem.SubmenuItems.Add(menuItem);
                }
            }
        }

        private bool CanCallPhonenumber(object obj)
        {
            return true;
        }

        /// <summary>
        /// Calls the clicked entry's number. Nothing happens when CurrentUser is null or the
        /// argument is not a number entry.
        /// </summary>
        private void OnCallPhonenumber(object obj)
        {
            var number = obj as IContactPhoneNumber;

            if (number != null)
                ModuleMainWindowModule.Client.CurrentUser?.CallService.MakeCall(number.PhoneNumber);
        }

        private bool CanSendChatMessage(object number)
        {
            return true;
        }

        private void OnSendChatMessage(object obj)
        {
            var number = obj as IContactPhoneNumber;

            if (number != null)
                ModuleMainWindowModule.Client.SendChat(number.PhoneNumber);
        }

        private bool CanSendEmail(object number)
        {
            return true;
        }

        /// <summary>
        /// Email addresses are held as number entries of type EMail, so the address is read from
        /// PhoneNumber.
        /// </summary>
        private void OnSendEmail(object obj)
        {
            var number = obj as IContactPhoneNumber;

            if (number != null)
                ModuleMainWindowModule.Client.SendEmail(number.PhoneNumber);
        }

        private bool CanCopyToClipboard(object obj)
        {
            return true;
        }

        /// <summary>
        /// Skips empty entries. Clipboard failures are logged instead of being thrown.
        /// </summary>
        private void OnCopyToClipboard(object obj)
        {
            try
            {
                var number = obj as IContactPhoneNumber;
                if ((number == null) || number.IsEmptyPhoneNumber)
                    return;

                Clipboard.SetText(number.PhoneNumber);
            }
            catch (Exception ex)
            {
                p_log.Error("Error when copying to clipboard", ex);
            }
        }

        /// <summary>
        /// Enabled only when the default entry exists and has a number.
        /// </summary>
        private bool CanInitiateCall(object obj)
        {
            return _defaultPhoneNumber?.HavePhoneNumber ?? false;
        }

        /// <summary>
        /// Calls the default number, passing the contact's name. With no default, it logs a warning
        /// and shows it through the notification service instead.
        /// </summary>
        private void OnInitiateCall(object obj)
        {
            var phoneNumber = _defaultPhoneNumber;

            if (phoneNumber == null)
            {
                var message = string.Format(Resources.WarnNoPrimaryPhonenumberToCall, _wpContact.DisplayName);
                p_log.Warn(message);
                ModuleMainWindowModule.Client.NotificationService.Warn(message);
                return;
            }

            ModuleMainWindowModule.Client.CurrentUser?.CallService.MakeCall(
                phoneNumber.PhoneNumber,
                _wpContact.DisplayName);
        }

        /// <summary>
        /// Always false, so the details command stays disabled.
        /// </summary>
        private bool CanShowUserDetails(object obj)
        {
            return false;
        }

        private void OnShowUserDetails(object obj)
        {
            ModuleMainWindowModule.Client.NotificationService.NotifyNotImplemented();
        }

        /// <summary>
        /// Search needs both an enabled search provider and a default number; a missing search
        /// service counts as disabled.
        /// </summary>
        private bool ShouldEnableSearch()
        {
            if (ModuleMainWindowModule.Client.ExternalWebSearchService?.WebserviceProvider.IsEnabled ?? false)
                return _defaultPhoneNumber?.HavePhoneNumber ?? false;
            else
                return false;
        }

        /// <summary>
        /// Evaluated again on each query, so unlike the SearchEnabled field it follows later
        /// provider changes.
        /// </summary>
        protected override bool CanSearch(object param)
        {
            return ShouldEnableSearch();
        }

        /// <summary>
        /// Always searches the default number and ignores param. The base class's service selection
        /// does not run here.
        /// </summary>
        protected override void OnSearch(object param)
        {
            var phoneNumber = _defaultPhoneNumber.PhoneNumber;

            if (!string.IsNullOrWhiteSpace(phoneNumber))
                ModuleMainWindowModule.Client.ExternalWebSearchService.SearchAsync(phoneNumber).Forget();
        }
    }
}
