using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.CallWindow2
{
    /// <summary>
    /// Base of the parts of the call window: each part knows the window view model it belongs to,
    /// and is told once it has one.
    /// </summary>
    public abstract class CallWindowContentBaseViewModel : BaseViewModel
    {
        private CallWindowViewModel _windowViewModel;

        public void SetWindowViewModel(CallWindowViewModel windowViewModel)
        {
            _windowViewModel = windowViewModel;
            if (windowViewModel != null)
                OnCreated();
        }

        public CallWindowViewModel GetWindowViewModelOrNull() => _windowViewModel;

        /// <summary>
        /// Called when the part has been given its window view model.
        /// </summary>
        protected virtual void OnCreated()
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _windowViewModel = null;
            base.Dispose(disposing);
        }
    }
}
