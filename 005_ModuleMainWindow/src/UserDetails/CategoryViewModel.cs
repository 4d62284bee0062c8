/*
 * Models one entry in the user-details category list: a title, an icon glyph, a colour and a
 * payload view model, plus a selection flag and an enabled check supplied by the owner. Selection
 * is not set here directly. SelectCommand hands the entry to the owner's NavigationViewModel,
 * which clears the old entry's flag, sets this one and loads the payload. IsEnabled is recomputed
 * from the supplied delegate each time it is read, so the owner calls Invalidate when the
 * conditions behind it change.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.UserDetails
{
    public sealed class CategoryViewModel : BaseViewModel
    {
        public string Title { get; }
        public string Icon { get; }
        public Color Color { get; }
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // A notification is raised only on a real change, so the navigation can set the
                // same value repeatedly without extra PropertyChanged events.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }
        private bool _isSelected;

        public DelegateCommand SelectCommand { get; }

        internal CategoryViewModel(DetailsWindowViewModel owner, string title, string icon, Color color, object payload, Func<bool> enabledFunc, bool dataContextAvailable, bool forAllUsers, bool needsDynamicReload = false)
        {
            Owner = owner;
            Title = title;
            Icon = icon;
            Color = color;

            _needsDynamicReload = needsDynamicReload;

            _payload = payload;

            _enabledFunc = enabledFunc;

            // The payload is observed only when it raises change notifications and the caller
            // reports a data context as available; any other payload is stored without a
            // subscription.
            if (_payload is INotifyPropertyChanged viewModel && dataContextAvailable)
            {
                viewModel.PropertyChanged += ViewModel_PropertyChanged;
            }

            // Selection goes through the owner's navigation so that the previously selected entry
            // is cleared and the content area loads this payload.
            SelectCommand = new DelegateCommand(() => { Owner.Navigation.SelectedCategory = this; });

            ForAllUsers = forAllUsers;
        }

        public bool ForAllUsers { get; }

        private DetailsWindowViewModel Owner { get; }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var owner = Owner;
            if (!(owner is object))
            {
                return;
            }

            var user = owner.CurrentUser;
            if (user == null)
            {
                return;
            }

            if (!string.Equals(e.PropertyName, nameof(IHasDataContext.Context)))
            {
                return;
            }

        }

        internal void Invalidate()
        {
            // IsEnabled has no backing field, so this notification is what makes bindings call the
            // enabled delegate again.
            OnPropertyChanged(nameof(IsEnabled));
        }

        /// <summary>
        /// The result is false when the delegate is null, because null?.Invoke() yields null and
        /// null is not equal to true. It is also false when the delegate returns false.
        /// </summary>
        public bool IsEnabled => EnabledFunc?.Invoke() == true;

        private Func<bool> EnabledFunc => _enabledFunc;

        public object Payload => _payload;

        private readonly object _payload;

        public DataTemplate PayloadDataTemplate { get; }

        public Tuple<bool, CategoryViewModel> ReloadForUser { get; } = new Tuple<bool, CategoryViewModel>(false, null);

        private readonly Func<bool> _enabledFunc;
        private readonly bool _needsDynamicReload;
    }
}
