using System.Windows.Controls;

namespace ModuleMainWindow
{
    /// <summary>
    /// Interaction logic for ContentCallView.xaml
    /// </summary>
    public partial class ContentCallView : Button
    {
        /// <summary>
        /// Loads the Button defined in ContentCallView.xaml.
        /// </summary>
        public ContentCallView()
        {
            InitializeComponent();
        }
    }
}
