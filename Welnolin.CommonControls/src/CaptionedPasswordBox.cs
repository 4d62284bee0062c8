using System.Windows;
using System.Windows.Controls;

namespace Welnolin.CommonControls
{
    /// <summary>
    /// A password box with a caption above it (ChangePasswordView.xaml). PasswordBox is sealed and
    /// its Password cannot be bound, so this control wraps one and mirrors its password in the
    /// bindable Password property, both ways.
    /// </summary>
    public class CaptionedPasswordBox : UserControl
    {
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
            nameof(Caption), typeof(string), typeof(CaptionedPasswordBox), new PropertyMetadata(""));

        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
            nameof(Password), typeof(string), typeof(CaptionedPasswordBox),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnPasswordChanged));

        private readonly PasswordBox _passwordBox = new PasswordBox();

        public CaptionedPasswordBox()
        {
            var caption = new TextBlock();
            caption.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(Caption)) { Source = this });
            _passwordBox.PasswordChanged += (s, e) => Password = _passwordBox.Password;

            var panel = new StackPanel();
            panel.Children.Add(caption);
            panel.Children.Add(_passwordBox);
            Content = panel;
        }

        public string Caption
        {
            get => (string)GetValue(CaptionProperty);
            set => SetValue(CaptionProperty, value);
        }

        public string Password
        {
            get => (string)GetValue(PasswordProperty);
            set => SetValue(PasswordProperty, value);
        }

        private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // A view model clearing its password clears the box; a change made in the box is
            // already there.
            var box = ((CaptionedPasswordBox)d)._passwordBox;
            var password = (string)e.NewValue ?? "";
            if (box.Password != password)
                box.Password = password;
        }
    }
}
