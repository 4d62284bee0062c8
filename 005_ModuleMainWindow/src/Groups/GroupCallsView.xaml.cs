using System.Windows.Controls;

namespace ModuleMainWindow.Groups
{
	/// <summary>
	/// Группа звонков
	/// </summary>
	public partial class GroupCallsView : UserControl
	{
		#region Конструктор

		/// <summary>
		/// Группа звонков
		/// </summary>
		public GroupCallsView()
		{
			// InitializeComponent loads the XAML layout and sets contentCallsView; it must run
			// before any code touches named elements.
			InitializeComponent();
		}

		#endregion
	}
}
