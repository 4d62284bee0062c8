/*
 * Holds the display state of one group navigation button, namely its title, subtitle and image,
 * and a click command typed to take the button view model as its parameter, so the caller's
 * handler can reach the button's Content page. Setters raise notifications only on real changes.
 */
using System;
using System.Windows.Media.Imaging;
using LanbeNo.Ui.Infrastructure;
using Prism.Commands;

namespace ModuleMainWindow.Groups
{
    public class GroupNavigationButtonViewModel : BaseViewModel
    {
        private string _title;
        private string _subtitle;
        private BitmapImage _image;

        public GroupNavigationButtonViewModel(string title, GroupBaseViewModel content, BitmapImage defaultImage, Action<GroupNavigationButtonViewModel> onClicked, bool isSelected = false)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
            _title = title;
            IsSelected = isSelected;
            _image = defaultImage;

            // Built without a can-execute delegate, so Prism treats the command as always
            // executable; the handler receives whatever parameter the view binds.
            ClickCommand = new DelegateCommand<GroupNavigationButtonViewModel>(onClicked);
        }

        public DelegateCommand<GroupNavigationButtonViewModel> ClickCommand { get; }

        public BitmapImage Image
        {
            get => _image;
            set
            {
                // Compared by reference, so a different BitmapImage of the same picture counts as
                // a change.
                if (!ReferenceEquals(_image, value))
                {
                    _image = value;
                    OnPropertyChanged(nameof(Image));
                }
            }
        }

        public string Title
        {
            get => _title;
            set
            {
                // Case-insensitive, like Subtitle: a change only in letter case is ignored.
                if (!string.Equals(_title, value, StringComparison.InvariantCultureIgnoreCase))
                {
                    _title = value;
                    OnPropertyChanged(nameof(Title));
                }
            }
        }
        
        public string Subtitle
        {
            get => _subtitle;
            set
            {
                if (!string.Equals(_subtitle, value, StringComparison.InvariantCultureIgnoreCase))
                {
                    _subtitle = value;
                    OnPropertyChanged(nameof(Subtitle));
                    OnPropertyChanged(nameof(HaveSubtitle));
                }
            }
        }

        public bool HaveSubtitle => !string.IsNullOrWhiteSpace(_subtitle);

        public GroupBaseViewModel Content { get; }
    }
}
