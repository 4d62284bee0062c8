using System.Windows.Controls;

namespace ModuleMainWindow.CallWindow2
{
	/// <summary>
	/// Interaction logic for ActiveCallPartView.xaml
	/// </summary>
	public partial class ActiveCallPartView : UserControl
	{
		public ActiveCallPartView()
		{
			// Loads the XAML layout; until it runs, named elements from the markup are null.
			InitializeComponent();
		}
	}
}
