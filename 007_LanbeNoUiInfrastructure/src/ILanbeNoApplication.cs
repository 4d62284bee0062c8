using Welnolin;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Theming entry point of the application. ApplyTheme returns a bool, so callers can tell when
    /// a theme was not applied.
    /// </summary>
    public interface ILanbeNoApplication
    {
        /// <summary>
        ///     Applies a theme to the application
        /// </summary>
        /// <param name="theme">The themeinfo defining the theme to apply</param>
        /// <param name="logger">An optional logger</param>
        bool ApplyTheme(ThemeInfo theme, LogWriter logger = null);

        /// <summary>
        ///     Indicates whether the application is using the app-wide themes (false), or if the 
        ///     themes have set directly on the application (true)
        /// </summary>
        bool UsingCustomTheme { get; }
    }
}
