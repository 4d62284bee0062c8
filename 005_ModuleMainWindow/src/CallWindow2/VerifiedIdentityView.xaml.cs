/*
 * Code-behind for the verified identity view, exposing its DataContext as an IViewModel.
 */
using System.Windows.Controls;

using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow.CallWindow2
{
	public partial class VerifiedIdentityView
	{
		public VerifiedIdentityView()
		{
			InitializeComponent();
		}

		public IViewModel ViewModel
		{
			// The cast throws if DataContext holds something that does not implement IViewModel.
			get { return (IViewModel)DataContext; }

			set { DataContext = value; }
		}
	}
}
