/*
 * Hosts a group-details view model as the window's data context, forwarding window activation and
 * deactivation to it and disposing it once the window closes. The close handler unwires the same
 * handlers the constructor attached.
 */
using Welnolin.LanbeNo;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace ModuleMainWindow.Groups {
    /// <summary>
    /// Interaction logic for GroupDetailsWindow.xaml
    /// </summary>
    public partial class GroupDetailsWindow : BaseWindow {
        public GroupDetailsWindow(GroupDetailsWindowViewModel viewModel) {
            InitializeComponent();

            ViewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
            Activated += viewModel.OnWindowActivated;
            Deactivated += viewModel.OnWindow_Deactivated;
            Closed += OnWindow_Closed;
        }

        protected override void OnSourceInitialized(EventArgs e) {
            base.OnSourceInitialized(e);

            SetWindowButtonsVisibility(minButtonVisibility: true, maxButtonVisibility: true, closeButtonVisibility: true);
        }

        private void OnWindow_Closed(object sender, EventArgs e) {
            // The view model is captured before DataContext is cleared, so bindings let go of it
            // before it is disposed.
            GroupDetailsWindowViewModel viewModel = ViewModel;
            ViewModel = null;
            if (viewModel != null) {
                Closed -= OnWindow_Closed;
                Deactivated -= viewModel.OnWindow_Deactivated;
                Activated -= viewModel.OnWindowActivated;
                viewModel.Dispose();
            }
        }

        private void OnKeyDown(object sender, KeyEventArgs e) {
        }

        /// <summary>
        /// Hides the base property and stores nothing itself; reading it casts DataContext, which
        /// yields null when cleared and throws if DataContext holds another type.
        /// </summary>
        public new GroupDetailsWindowViewModel ViewModel {
            get { return (GroupDetailsWindowViewModel)DataContext; }
            set { DataContext = value; }
        }
    }
}
