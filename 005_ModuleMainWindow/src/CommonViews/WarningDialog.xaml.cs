/*
 * Shows a warning window whose DataContext is the WarningDialogViewModel it was built with; the
 * view model also gets a reference back to the window. Once content is rendered, the window
 * centers itself on the mouse. On close it clears the DataContext and disposes the view model a
 * single time.
 */
using System;
using System.Windows;
using ModuleMainWindow.CommonViews;

namespace ModuleMainWindow.CommonViews
{
	/// <summary>
	/// Interaction logic for WarningDialog.xaml
	/// </summary>
	public partial class WarningDialog : Window
	{
		public         WarningDialog( WarningDialogViewModel viewModel )
		{
			InitializeComponent();
			ViewModel   = viewModel ?? throw new ArgumentNullException( nameof(viewModel) );
			viewModel.View= this;
			Closed     += OnWindow_Closed;
		}

		protected  override void OnContentRendered( EventArgs e )
		{
			base.OnContentRendered( e );

			this.ShowCenteredToMouse();
		}

		private void OnWindow_Closed( object sender, EventArgs e )
		{
			var vm = ViewModel;
			// ViewModel is cleared before disposal and the handler is detached, so a repeated
			// Closed event finds null and does nothing.
			ViewModel = null;
			if( vm != null )
			{
				Closed -= OnWindow_Closed;
				vm.Dispose();
			}
		}

		// exposed to abstract nature of wpf datacontext property
		public WarningDialogViewModel ViewModel
		{
			get { return (WarningDialogViewModel)DataContext; }
			set { DataContext = value; }
		}
	}
}
