/*
 * Base classes for the pages of the recording details window, plus an information page and a
 * pairing of a menu item with a service. Both base classes turn context assignment into calls to
 * the abstract OnLoad and OnUnload. Clearing the context calls OnUnload while the old context is
 * still stored, and setting a non-null one calls OnLoad after it is stored. A change from one
 * non-null context straight to another calls only OnLoad.
 */
namespace ModuleMainWindow.Voicemail
{
    using System.Collections.ObjectModel;
    using LanbeNo.Ui.Infrastructure;
    using LanbeNo.Ui.Infrastructure.Events;
    using LanbeNo.Ui.Services;
    using Welnolin;
    using Prism.Commands;
    using Welnolin.CommonControls;
    using ModuleMainWindow.CommonViews;
    using Unity;

    #region Base Recording View Models

    #region VoicemailBaseViewModel Class
    public abstract class VoicemailBaseViewModel : BaseViewModel
    {
        private IRecordingContentContext _context;

        internal CategoryViewModel Category { get; set; }

        protected abstract void OnLoad();
        protected abstract void OnUnload();

        internal IRecordingContentContext GroupContext
        {
            get { return this._context; }
            set
            {
                if (this._context != value)
                {
                    if (value == null)
                        this.OnUnload();

                    this._context = value;

                    if (value != null)
                        this.OnLoad();
                }

                // Unlike Context below, this raises PropertyChanged even when the value did not
                // change.
                OnPropertyChanged("GroupContext");
            }
        }
    }
	#endregion VoicemailBaseViewModel Class
	
	#region RecordingContentBaseViewModel Class
	public abstract class RecordingContentBaseViewModel : BaseViewModel
	{
		private IRecordingContentContext _context;

		internal CategoryViewModel Category { get; set; }

		protected abstract void OnLoad();
		protected abstract void OnUnload();

		internal IRecordingContentContext Context
		{
			get { return this._context; }
			set
			{
				if (this._context != value)
				{
					if (value == null)
					{
						// IsLoaded is cleared before OnUnload runs and is set again only after
						// OnLoad returns.
						IsLoaded = false;
						OnUnload();
					}

					this._context = value;

					if (value != null)
					{
						OnLoad();
						IsLoaded = true;
					}

					OnPropertyChanged("Context");
				}
			}
		}

		protected bool IsLoaded { get; set; }
	}

    #endregion RecordingContentBaseViewModel Class

    #endregion Base Recording View Models

    #region InformationViewModel
    public class InformationViewModel : RecordingContentBaseViewModel
    {
        readonly LogWriter _log;

        #region Constructor
        internal InformationViewModel()
		{
            _log = Platform.Current.GetLogWriter("ContentService")["Voicemail"];
        }
        #endregion Constructor

        protected override void OnLoad()
        {
        }

        protected override void OnUnload()
        {
            // Unloading empties Items, and OnLoad adds nothing back.
            Items.Clear();
        }

        public ObservableCollection<IViewModel> Items { get; } = new ObservableCollection<IViewModel>();
    }

    #endregion InformationViewModel


    internal class SearchMenuItem
    {
        public ContextMenuItemViewModel<object> MenuItem { get; set; }
        public IExternalWebService Service { get; set; }
    }
}
