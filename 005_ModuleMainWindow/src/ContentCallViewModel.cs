/*
 * Shows one phone-call entry in the content list and places calls to it. The entry starts titled
 * with the raw phone number, then subscribes to name resolution for that number. Resolved names
 * and images arrive through OnUserDataChangedEventHandler, which copies them into ContactName and
 * Image on a pool thread, and ContactName promotes a real name into Title. CallMe dials through
 * the current user's call service, passing Title as the display name. Dispose cancels the latest
 * subscription, and the disposed flag makes later callbacks return early.
 */
using System;
using System.Threading.Tasks;
using Welnolin;
using Welnolin.LanbeNo.Softphone;
using ModuleMainWindow;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Helpers;


namespace ModuleMainWindow
{
    public class ContentCallViewModel : ContentItemBaseViewModel, IContentSearch
    {
        private bool _disposed;

        private string _phoneNumber;
        private string _contactName;
        private string _composedName;

        private INameResolutionSubscription _nameSubscription;
        private bool _blindTransferEnabled;

        public ContentCallViewModel(
            string phoneNumber, bool requireExactPhoneNumberMatch = false, bool enableBlindTransfer = false)
        {
            CallCommand = new DelegateCommand(OnClickCallCommand);
            _blindTransferEnabled = enableBlindTransfer;
            _phoneNumber = phoneNumber;
            // Reads _phoneNumber through the property, so it must come after the assignment above.
            // Otherwise the composed name would be null.
            _composedName = PhoneNumber;

            // Until a name resolves, the title is the raw number, for example "5551234".
            Title = ComposedName;

            Subtitle = LanbeNo.Ui.Infrastructure.Properties.Resources.Call + " " + _phoneNumber;
            ToolTip = LanbeNo.Ui.Infrastructure.Properties.Resources.DoubleClickToCall + " " + Title;

            // The subscription object is kept only once the handler receives it. Until the first
            // callback arrives, Dispose has nothing to cancel.
            ModuleMainWindowModule.Client.NameResolutionService.Subscribe(phoneNumber, OnUserDataChangedEventHandler, true);
        }

        /// <summary>
        /// The async void bridge matches the event delegate signature and forwards to the
        /// Task-returning version.
        /// </summary>
        private async void OnUserDataChangedEventHandler(
            INameResolutionSubscription subscription, IResolveNameResultEventArgs e)
        {
            await OnUserDataChangedEventHandlerAsync(subscription, e).ConfigureAwait(false);
        }

        private async Task OnUserDataChangedEventHandlerAsync(
            INameResolutionSubscription subscription, IResolveNameResultEventArgs e)
        {
            if (_disposed || e == null) return;

            await Task.Run(() =>
            {
                // A callback that carries a different subscription cancels the one held before and
                // replaces it. At most one is kept, and Dispose cancels the newest.
                if (!ReferenceEquals(_nameSubscription, subscription))
                {
                    _nameSubscription?.Cancel();
                    _nameSubscription = subscription;
                }
                var name = e?.Result?.Name;

                // An empty or missing name keeps the current contact name, and a null image keeps
                // the current image. A partial result never blanks what is shown.
                if (!string.IsNullOrEmpty(name))
                {
                    ContactName = name;
                }

                var image = e?.Result?.Image;

                if (image != null)
                {
                    Image = image;
                }
            }).SuppressContextFlow();
        }

        public string ComposedName
        {
            get => _composedName;
            set
            {
                if (_composedName == value) return;
                _composedName = value;
                OnPropertyChanged();
            }
        }

        public string ContactName
        {
            get => _contactName;
            set
            {
                if (_contactName == value) return;
                _contactName = value;
                OnPropertyChanged();

                // A whitespace-only name is still stored, but the title then keeps its previous
                // value.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    Title = value;
                }
            }
        }

        public DelegateCommand CallCommand { get; }

        public ContentItemType ContentType => ContentItemType.Call;

        public string PhoneNumber
        {
            get => _phoneNumber;
            set
            {
                if (_phoneNumber == value) return;
                _phoneNumber = value;
                OnPhoneNumberChanged();
                OnPropertyChanged();
            }
        }

        private void OnPhoneNumberChanged()
        {
        }

        private void OnClickCallCommand()
        {
            CallMe();
        }

        /// <summary>
        /// Returns false when there is no client, the number fails PhoneNumberHelper.IsDialable, or
        /// there is no current user. Otherwise it returns MakeCall's result.
        /// </summary>
        public bool CallMe()
        {
            var client = ModuleMainWindowModule.Client;
            var phoneNumber = _phoneNumber;

            if (client == null ||
                !PhoneNumberHelper.IsDialable(phoneNumber))
            {
                return false;
            }

            return client.CurrentUser?.CallService.MakeCall(phoneNumber, Title) ?? false;
        }

        public void ShowSearchPage()
        {
        }

        private bool OnCanCall(IContentItemAction target)
        {
            return PhoneNumberHelper.IsDialable(_phoneNumber);
        }

        private void OnCall(IContentItemAction target)
        {
            ModuleMainWindowModule.Client.CurrentUser?.CallService.MakeCall(target.Target, Title);
        }


        private void OnTranferBlind(IContentItemAction target)
        {
            ModuleMainWindowModule.Client.CurrentUser?.CallService.BlindCallTransferAsync("", target.Target, Title, "");
        }

        private bool OnCanTransferBlind(IContentItemAction target)
        {
            return PhoneNumberHelper.IsDialable(_phoneNumber);
        }

        /// <summary>
        /// Cancelling here, together with the _disposed check in the handler, stops later
        /// resolution results from changing this object.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _nameSubscription?.Cancel();
                _nameSubscription = null;
            }

            _disposed = disposing;
            base.Dispose(disposing);
        }
    }
}
