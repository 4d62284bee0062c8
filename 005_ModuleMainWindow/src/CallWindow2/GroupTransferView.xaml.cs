/*
 * Code-behind for the group transfer view; the optional constructor sets a TransferViewModel as
 * its DataContext.
 */
using System.Windows.Controls;

namespace ModuleMainWindow.CallWindow2
{
	public partial class GroupTransferView
	{
		public GroupTransferView()
		{
			InitializeComponent();
		}

		public GroupTransferView(TransferViewModel viewModel) : this()
		{
			ViewModel = viewModel;
		}

		public TransferViewModel ViewModel
		{
			// Casts DataContext, so another type in DataContext throws InvalidCastException.
			get => (TransferViewModel) DataContext;
			set => DataContext = value;
		}
	}
}
