/*
 * Loads the markup-defined control and exposes its DataContext as a typed view-model property.
 */
using System.Windows.Controls;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.CallWindow2
{
	/// <summary>
	/// Interaction logic for CallDialpadView.xaml
	/// </summary>
	public partial class CallDialpadView : UserControl
	{
		public CallDialpadView()
		{
			InitializeComponent();
		}

		public IViewModel ViewModel
		{
			// The cast throws if DataContext holds a non-IViewModel object; null passes through.
			get { return (IViewModel)DataContext; }
			set { DataContext = value; }
		}
	}
}
