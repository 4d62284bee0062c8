using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.CallWindow2
{
    /// <summary>
    /// The transfer panel of the call window: the typed text picks buddies, contacts, directory
    /// users and groups to transfer the active party to, and a typed number is offered as a target
    /// of its own.
    /// </summary>
    public sealed class CallTransferViewModel : CallWindowContentBaseViewModel
    {
        private const int MaxGroups = 10;
        private const int MaxRows = 10;
        private string _searchText = "";
        private ILanbeNoSearch _search;

        public CallTransferViewModel()
        {
            TransferToNumberCommand = new DelegateCommand<object>(OnTransferToNumber, CanTransferToNumber);
        }

        public ObservableCollection<TransferViewModel> Targets { get; } = new ObservableCollection<TransferViewModel>();

        public DelegateCommand<object> TransferToNumberCommand { get; }

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (Set(ref _searchText, value ?? ""))
                {
                    TransferToNumberCommand.RaiseCanExecuteChanged();
                    LoadTargets();
                }
            }
        }

        private ICallPartyMember ActiveParty => ModuleMainWindowModule.Client.CurrentUser?.CallService.GetActiveParty();

        /// <summary>
        /// A number is needed; an empty or blank one is refused.
        /// </summary>
        private bool CanTransferToNumber(object arg)
        {
            return !string.IsNullOrWhiteSpace(arg as string ?? SearchText);
        }

        private void OnTransferToNumber(object arg)
        {
            if (!CanTransferToNumber(arg))
                return;

            ActiveParty?.BlindTransferTo((arg as string ?? SearchText).Trim());
        }

        /// <summary>
        /// Rebuilds the targets for the typed text: matching buddies, contacts, groups, then the text
        /// itself as a number, in the targets' order; the directory's users that are no buddies join
        /// when its search completes.
        /// </summary>
        public void LoadTargets()
        {
            ClearTargets();

            var text = SearchText.Trim();
            var targets = new List<TransferViewModel>();
            var client = ModuleMainWindowModule.Client;

            var buddies = client.BuddyService?.Buddies ?? Enumerable.Empty<IBuddy>();
            foreach (var buddy in buddies.Where(b => b?.User != null && Matches(b.User, text)))
                targets.Add(new BuddyTransferViewModel(buddy));

            if (text.Length > 0)
            {
                var groups = client.CurrentUser?.GroupService?.FindGroups(text, MaxGroups, true) ?? Enumerable.Empty<IGroup>();
                targets.AddRange(groups.Select(g => new GroupTransferBaseViewModel(g)));
                targets.Add(new DestinationTransferViewModel(new TypedNumber(text)));
                var contacts = client.ContactService?.FindContacts(text, MaxRows, true) ?? Enumerable.Empty<ILanbeNoContact>();
                targets.AddRange(contacts.Select(c => new ContactTransferViewModel(c)));
                var search = _search = client.GetLanbeNoSearch(client.MonitorService, MaxRows);
                search.SearchCompleted += (s, e) => RunOnUiThread(() =>
                {
                    if (ReferenceEquals(search, _search))
                        AddTargets(e.SearchResult.OfType<IUser>().Where(u => !buddies.Any(b => b?.User?.ObjectId == u.ObjectId)).Select(u => new UserTransferViewModel(u)));
                });
                search.SearchText = text;
            }

            AddTargets(targets);
        }

        private void AddTargets(IEnumerable<TransferViewModel> targets)
        {
            var window = GetWindowViewModelOrNull();
            foreach (var target in targets.OrderBy(t => t.OrderPriority))
            {
                target.SetWindowViewModel(window);
                Targets.Insert(Targets.TakeWhile(t => t.OrderPriority <= target.OrderPriority).Count(), target);
            }
        }

        private static bool Matches(IUser user, string text)
        {
            return text.Length == 0
                   || (user.Title?.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) ?? -1) >= 0
                   || (user.Extension?.IndexOf(text, StringComparison.InvariantCultureIgnoreCase) ?? -1) >= 0;
        }

        private void ClearTargets()
        {
            _search?.Dispose();
            _search = null;
            var old = Targets.ToArray();
            Targets.Clear();
            foreach (var target in old)
                target.Dispose();
        }

        /// <summary>
        /// The buddies are offered as soon as the panel belongs to a call window.
        /// </summary>
        protected override void OnCreated()
        {
            LoadTargets();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                ClearTargets();
            base.Dispose(disposing);
        }

        /// <summary>
        /// A number typed in the transfer panel.
        /// </summary>
        private sealed class TypedNumber : IPhonenumber
        {
            public TypedNumber(string destination)
            {
                Destination = destination;
            }

            public string Destination { get; }

            public bool HaveDestination => !string.IsNullOrWhiteSpace(Destination);

            public override string ToString() => Destination;
        }
    }
}
