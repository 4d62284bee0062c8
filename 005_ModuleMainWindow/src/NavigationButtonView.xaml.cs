/*
 * Builds a navigation button control whose XAML reads four converters from the control's own
 * resources and binds to a Title text and a TitleForeground brush, both exposed as dependency
 * properties.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ModuleMainWindow.Converters;

namespace ModuleMainWindow
{
	public partial class NavigationButtonView
    {
        public NavigationButtonView()
        {
            // The TrueValue and FalseValue pairs are 18 or 22 for the image size, 42 or 55 for the
            // button size, and for the margins a 10 top gap or none, and a 10 bottom gap or none.
            var imageSizeConverter = new BoolToParameterConverter {TrueValue = 18, FalseValue = 22 };
            var buttonSizeConverter = new BoolToParameterConverter {TrueValue = 42, FalseValue = 55 };
            var topMarginConverter = new BoolToThicknessConverter(){TrueValue = new Thickness(0,10,0,0), FalseValue = new Thickness(0,0,0,0)};
            var margingConverter = new BoolToThicknessConverter() {TrueValue = new Thickness(5,0,5,10), FalseValue = new Thickness(5,0,5,0)};
            // Added before InitializeComponent so the XAML's resource lookups find these keys
            // while the markup loads.
            Resources.Add("ImageMarginConverter",topMarginConverter);
            Resources.Add("TitleMarginConverter", margingConverter);
            Resources.Add("ImageSizeConverter", imageSizeConverter);
            Resources.Add("ButtonSizeConverter", buttonSizeConverter);
            InitializeComponent();
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public Brush TitleForeground
        {
            get => (Brush)GetValue(TitleForegroundProperty);
            set => SetValue(TitleForegroundProperty, value);
        }

        /// <summary>
        /// Defaults to an empty string. The PropertyChanged trigger makes a two-way binding push
        /// each edit to its source at once.
        /// </summary>
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(NavigationButtonView),
            new FrameworkPropertyMetadata
            {
                DefaultValue = string.Empty,
                DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });

        /// <summary>
        /// Null by default, so no brush is set until one is assigned or bound.
        /// </summary>
        public static readonly DependencyProperty TitleForegroundProperty = DependencyProperty.Register("TitleForeground", typeof(Brush), typeof(NavigationButtonView),
            new FrameworkPropertyMetadata
            {
                DefaultValue = null,
                DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });

    }
}
