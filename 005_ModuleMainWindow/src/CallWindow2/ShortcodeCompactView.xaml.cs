/*
 * Code-behind for the compact shortcode button; it only loads its XAML.
 */
using System.Windows.Controls;

namespace ModuleMainWindow.CallWindow2
{
	public partial class ShortcodeCompactView : Button
	{
		public ShortcodeCompactView()
		{
			InitializeComponent();
		}
	}
}
