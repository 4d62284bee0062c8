using System.Windows.Controls;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// Interaction logic for FeedbackView.xaml
    /// </summary>
    public partial class FeedbackView : UserControl, IUploadLogView

    {
        /// <summary>
        /// Initializes a new instance of the <see cref="FeedbackView"/> class.
        /// </summary>
        public FeedbackView()
        {
            // This constructor leaves DataContext unset, so the view inherits the parent's
            // DataContext until one is assigned.
            this.InitializeComponent();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FeedbackView"/> class.
        /// </summary>
        /// <param name="viewModel">The view model.</param>
        public FeedbackView(IUploadLogViewModel viewModel)
        {
            this.InitializeComponent();
            // Setting DataContext after InitializeComponent lets the XAML bindings resolve against
            // the injected view model.
            ViewModel = viewModel;
        }

        /// <summary>
        /// Gets or sets the view model.
        /// </summary>
        /// <value>The view model.</value>
        public IViewModel ViewModel
        {
            // The cast is unchecked, so a DataContext that does not implement IViewModel throws
            // InvalidCastException here. A null DataContext returns null.
            get { return (IViewModel)this.DataContext; }
            set { this.DataContext = value; }
        }
    }
}
