/*
 * Code-behind that ties the recording details window's lifetime to its view model, which it stores
 * as the DataContext. The constructor wires the window's Activated and Deactivated events to the
 * view model. On Closed, the handler detaches those events and itself, clears the DataContext and
 * disposes the view model.
 */
namespace ModuleMainWindow.Voicemail
{
    using System;
    using System.Windows;
    using System.Windows.Input;

    public partial class RecordingDetailsWindow : BaseWindow
	{
        public RecordingDetailsWindow(RecordingDetailsWindowViewModel viewModel)
        {
            InitializeComponent();

            // A null view model throws before any event is wired.
            this.ViewModel = viewModel ?? throw new ArgumentNullException("viewModel");
            this.Activated += viewModel.OnWindowActivated;
            this.Deactivated += viewModel.OnWindow_Deactivated;
            this.Closed += OnWindow_Closed;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            this.SetWindowButtonsVisibility(true, true, false);

        }

        private void OnWindow_Closed(object sender, EventArgs e)
        {
            var viewModel = this.ViewModel;
            // Clearing the DataContext first detaches the bindings from the view model before it
            // is disposed.
            this.ViewModel = null;

            if (viewModel != null)
            {
                this.Closed -= this.OnWindow_Closed;

                this.Deactivated -= viewModel.OnWindow_Deactivated;
                this.Activated -= viewModel.OnWindowActivated;

                viewModel.Dispose();
            }
        }

        private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.LeftAlt)
            {
                
            }
            else if (e.Key == Key.System && e.SystemKey == Key.RightAlt)
            {
                
            }
        }
        public RecordingDetailsWindowViewModel ViewModel
		{
			get => (RecordingDetailsWindowViewModel)this.DataContext;
			set => this.DataContext = value;
		}
	}
}
