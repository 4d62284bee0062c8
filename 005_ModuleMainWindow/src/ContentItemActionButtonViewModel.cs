using System;
using System.Windows.Media;
using Prism.Commands;
using LanbeNo.Ui.Infrastructure;

namespace ModuleMainWindow
{
    /// <summary>
    /// A button shaped like a list item: glyph on a coloured square, title and description, and
    /// the command run by a click.
    /// </summary>
    public class ContentItemActionButtonViewModel : BaseViewModel
    {
        public ContentItemActionButtonViewModel(string title, string description, string glyph, Color background, Action<object> onClick, Func<object, bool> canClick)
        {
            Title = title;
            Description = description;
            Glyph = glyph;
            Background = new SolidColorBrush(background);
            ClickCommand = new DelegateCommand<object>(onClick, canClick);
        }

        public string Title { get; }

        public string Description { get; }

        public string Glyph { get; }

        public Brush Background { get; }

        public DelegateCommand<object> ClickCommand { get; }
    }
}
