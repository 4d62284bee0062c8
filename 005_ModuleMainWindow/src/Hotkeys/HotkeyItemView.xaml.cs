using System.Windows.Controls;
using System.Windows.Input;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.Hotkeys
{
    /// <summary>
    /// Interaction logic for HotkeyItemView.xaml
    /// </summary>
    public partial class HotkeyItemView : UserControl, IHotkeyItemView
    {
        public HotkeyItemView()
        {
            InitializeComponent();
        }

        public HotkeyItemView(IHotkeyItemViewModel viewModel) : this()
        {
            ViewModel = viewModel;
        }

        public IViewModel ViewModel
        {
            get => DataContext as IViewModel;
            set => DataContext = value;
        }

        /// <summary>
        /// The key pressed in the box becomes the hotkey's key; Back and Delete clear it.
        /// </summary>
        private void OnKeyTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (!(DataContext is HotkeyItemViewModel vm))
                return;

            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Back || key == Key.Delete)
            {
                // A virtual key of 0 makes the row empty, so it conflicts with nothing.
                vm.VirtualKey = 0;
                vm.Key = '\0';
            }
            else
            {
                vm.VirtualKey = (uint)KeyInterop.VirtualKeyFromKey(key);
                // Key holds the virtual-key code as a char. For example, A gives 0x41, 'A'. Keys
                // that print other characters get codes that differ from their printed character.
                vm.Key = (char)vm.VirtualKey;
            }
            // Marked handled so that the pressed key is not typed into the box.
            e.Handled = true;
        }
    }
}
