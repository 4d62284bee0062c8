/*
 * WPF control that keeps its view model in DataContext, so XAML bindings resolve against whichever
 * model is assigned.
 */
using System.Windows.Controls;
using System.Windows.Markup;
using Welnolin.CommonControls;

namespace ModuleMainWindow.Voicemail
{
	/// <summary>
	/// Interaction logic for ActionButtonsView.xaml
	/// </summary>
	public partial class ActionButtonsView : UserControl
	{
		public ActionButtonsView()
		{
			InitializeComponent();
		}

		public ActionButtonsView(ActionButtonsViewModel viewModel)
		{
			InitializeComponent();
			ViewModel = viewModel;
		}

		public ActionButtonsViewModel ViewModel
		{
			// Casting throws if DataContext holds another type, and yields null when it is unset.
			get { return (ActionButtonsViewModel)DataContext; }
			set { DataContext = value; }
		}
	}
}
