using System.Windows.Controls;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Hotkeys
{
    /// <summary>
    /// Interaction logic for HotkeyConfigurationView.xaml
    /// </summary>
    public partial class HotkeyConfigurationView : UserControl, IHotkeyConfigurationView
    {
        public HotkeyConfigurationView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The view model is the DataContext. A DataContext that is not an IViewModel reads as
        /// null.
        /// </summary>
        public IViewModel ViewModel
        {
            get => DataContext as IViewModel;
            set => DataContext = value;
        }
    }
}
