using System.Windows.Controls;

namespace ModuleMainWindow.Groups
{
	/// <summary>
	/// История звонков
	/// </summary>
	public partial class GroupCallHistoryView : UserControl
	{
		#region Конструктор

		/// <summary>
		/// История звонков
		/// </summary>
		public GroupCallHistoryView()
		{
			// InitializeComponent loads the XAML and creates the ListView named list; reading list
			// before this call gives null.
			InitializeComponent();
		}

		#endregion
	}
}
