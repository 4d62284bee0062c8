using System;
using System.Collections.ObjectModel;
using System.Linq;
using Prism.Commands;
using Prism.Events;
using Welnolin;
using ModuleMainWindow.Activities;
using LanbeNo.Ui.Infrastructure;
using LanbeNo.Ui.Infrastructure.Events;

namespace ModuleMainWindow
{
    /// <summary>
    /// The diversions page: the user's activity buttons with their editor, the activity editor
    /// opened by the create and edit events, and the work week schedule.
    /// </summary>
    public sealed class DiversionContentViewModel : BaseViewModel, IDiversionContentViewModel, IContentPageViewModel
    {
        private IActivityButtonService _buttonService;

        public DiversionContentViewModel()
        {
            ScheduleViewModel = new DiversionContentScheduleViewModel();
            ActivityEditViewModel = new ActivityEditViewModel(true);
            ActivityButtonEditViewModel = new ActivityButtonEditViewModel(true);
            SelectFirstItemCommand = new DelegateCommand<object>(o => SelectFirstItem());
            EditActivityButtonCommand = new DelegateCommand<IActivityButton>(b => ActivityButtonEditViewModel.EditActivityButton(b), b => b != null);
            // The delete runs without being awaited. With no user instance the service is null and
            // the command does nothing.
            DeleteActivityButtonCommand = new DelegateCommand<IActivityButton>(b => _buttonService?.DeleteAsync(b).Forget(), b => b != null);
            CreateActivityButtonCommand = new DelegateCommand<IActivityTemplate>(t => ActivityButtonEditViewModel.CreateFromActivityTemplate(t), t => t != null);

            var client = ModuleMainWindowModule.Client;
            // Handlers run on the UI thread. The strong subscription reference keeps this view
            // model alive as long as the aggregator holds it.
            client.EventAggregator.GetEvent<ActivityEditorCreateEvent>().Subscribe(OnCreateActivity, ThreadOption.UIThread, true);
            client.EventAggregator.GetEvent<ActivityEditorEditEvent>().Subscribe(OnEditActivity, ThreadOption.UIThread, true);
            client.CurrentUserInstanceChanged += OnCurrentUserInstanceChanged;
        }

        public DiversionContentScheduleViewModel ScheduleViewModel { get; }

        public ActivityEditViewModel ActivityEditViewModel { get; }

        public ActivityButtonEditViewModel ActivityButtonEditViewModel { get; }

        public ObservableCollection<IActivityButton> ActivityButtons { get; } = new ObservableCollection<IActivityButton>();

        public DelegateCommand<IActivityButton> EditActivityButtonCommand { get; }

        public DelegateCommand<IActivityButton> DeleteActivityButtonCommand { get; }

        public DelegateCommand<IActivityTemplate> CreateActivityButtonCommand { get; }

        public DelegateCommand<object> SelectFirstItemCommand { get; }

        public void SelectFirstItem()
        {
        }

        protected override void OnActivated() => ScheduleViewModel.Activated();

        /// <summary>
        /// Leaving the page drops open edits.
        /// </summary>
        protected override void OnDeactivated()
        {
            ActivityEditViewModel.Close();
            ActivityButtonEditViewModel.Close();
            ScheduleViewModel.Deactivated();
        }

        private void OnCreateActivity(ActivityEditorCreateEventArgs e)
        {
            // The create event may carry no target user, so the current user is used instead. With
            // neither, no editor opens.
            var user = e?.OpenedToUser ?? ModuleMainWindowModule.Client.CurrentUser;
            if (user == null)
                return;
            ActivityEditViewModel.CreateActivity(user);
            // The template loads after CreateActivity so that it fills the new activity. The load
            // is started but not awaited.
            if (e?.OpenedFromTemplate != null)
                ActivityEditViewModel.LoadActivityTemplateAsync(e.OpenedFromTemplate);
        }

        private void OnEditActivity(IActivity activity)
        {
            var user = ModuleMainWindowModule.Client.CurrentUser;
            if (user != null && activity != null)
                ActivityEditViewModel.LoadActivityForEdit(user, activity);
        }

        /// <summary>
        /// The old service is unhooked before the swap so that its ButtonsLoaded no longer reloads
        /// this list. A null new instance leaves no service, and the list empties.
        /// </summary>
        private void OnCurrentUserInstanceChanged(object sender, UserInstanceChangedEventArgs e)
        {
            if (_buttonService != null)
                _buttonService.ButtonsLoaded -= OnButtonsLoaded;
            _buttonService = e.NewInstance?.ActivityButtonService;
            if (_buttonService != null)
                _buttonService.ButtonsLoaded += OnButtonsLoaded;
            RunOnUiThread(LoadButtons);
        }

        private void OnButtonsLoaded(object sender, EventArgs e) => RunOnUiThread(LoadButtons);

        /// <summary>
        /// The list is rebuilt in full each time, on the UI thread because it is bound to the view.
        /// No service gives an empty list.
        /// </summary>
        private void LoadButtons()
        {
            ActivityButtons.Clear();
            ActivityButtons.AddRange(_buttonService?.Buttons ?? Enumerable.Empty<IActivityButton>());
        }
    }
}
