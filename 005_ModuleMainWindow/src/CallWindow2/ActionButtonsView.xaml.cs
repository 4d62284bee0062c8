/*
 * Code-behind for the action buttons view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ModuleMainWindow.CallWindow2
{
	public partial class ActionButtonsView
	{
		public ActionButtonsView()
		{
			InitializeComponent();
		}
	}
}
