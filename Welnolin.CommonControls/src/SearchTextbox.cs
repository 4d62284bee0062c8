using System.Windows.Controls;

namespace Welnolin.CommonControls
{
    /// <summary>
    /// The header's search box (HeaderView.xaml). A plain TextBox: it keeps the TextBox style and
    /// its Text binding.
    /// </summary>
    public class SearchTextbox : TextBox
    {
    }
}
