using System;
using System.Drawing;
using System.Windows;

namespace LanbeNo.Ui
{
    /// <summary>
    /// The 16 pixel icons of the tray menu, read from the program's resources
    /// (/Resources/Icons/&lt;name&gt;.ico).
    /// </summary>
    internal static class IconResources
    {
        /// <summary>
        /// Every access loads a new Icon from the resource. The caller owns it and must dispose it.
        /// </summary>
        internal static Icon context_menu_quit_16 => Load(nameof(context_menu_quit_16));

        internal static Icon context_menu_logout_16 => Load(nameof(context_menu_logout_16));

        internal static Icon context_menu_settings_16 => Load(nameof(context_menu_settings_16));

        internal static Icon context_menu_feedback_16 => Load(nameof(context_menu_feedback_16));

        internal static Icon context_menu_clearpresence_16 => Load(nameof(context_menu_clearpresence_16));

        internal static Icon context_menu_hotkey_16 => Load(nameof(context_menu_hotkey_16));

        private static Icon Load(string name)
        {
            // The name must match an .ico file under Resources/Icons in the program's resources.
            var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Resources/Icons/" + name + ".ico", UriKind.Absolute));
            // The resource stream is closed once the icon is built.
            using (var stream = resource.Stream)
            {
                return new Icon(stream);
            }
        }
    }
}
