using System.Windows.Controls;

namespace ModuleMainWindow.Schedule
{
    /// <summary>
    /// Interaction logic for EventItemView.xaml
    /// </summary>
    public partial class EventItemView : UserControl
    {
        /// <summary>
        /// Only loads the XAML markup; the code-behind holds no logic.
        /// </summary>
        public EventItemView()
        {
            InitializeComponent();
        }
    }
}
