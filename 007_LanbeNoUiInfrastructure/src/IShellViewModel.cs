using System.ComponentModel;
using System.Windows;
using System.Collections.Generic;
using System.Threading.Tasks;

using Prism.Commands;

namespace LanbeNo.Ui.Infrastructure
{
    /// <summary>
    /// Interface definition for a shell view strategy
    /// </summary>
    public interface IShellViewModel : IViewModel, INotifyPropertyChanged, IEntity
    {
        /// <summary>
        /// Takes a parameter so a specific settings page can be requested.
        /// </summary>
        DelegateCommand<object> SettingsCommand { get; }

        /// <summary>
        /// Window size and position are bound properties, so the saved layout can be restored and
        /// persisted through the view model.
        /// </summary>
        SizeToContent SizeToContent { get; set; }

        double MinWindowHeight { get; set; }

        double MaxWindowHeight { get; set; }

        double WindowHeight { get; set; }

        double WindowWidth { get; set; }

        double WindowPosTop { get; set; }

        double WindowPosLeft { get; set; }

        string SignOutText { get; }

        string WindowTitle { get; }

        /// <summary>
        /// Kept beside WindowVisibility: one is a flag, the other the WPF visibility value.
        /// </summary>
        bool CurrentWindowVisible { get; set; }

        Visibility WindowVisibility { get; set; }

        WindowState CurrentWindowState { get; set; }

        /// <summary>
        /// Raises an event indicating that the shell was activated.
        /// </summary>
        DelegateCommand ActivateShellCommand { get; }

        /// <summary>
        /// IsLoggingOn covers the attempt in progress and IsLoggedOn its successful result, so both
        /// may need checking.
        /// </summary>
        bool IsLoggedOn { get; set; }

        bool IsLoggingOn { get; set; }

        ITaskbarModel TaskBarModel { get; }

        ISystrayMenuModel SystrayMenuModel { get; }

        /// <summary>
        /// Gets whether the Systray context menu items list is filled &amp; filtered.
        /// </summary>
        bool HasSystrayContextMenuItems { get; }

        /// <summary>
        /// Gets the items that should be displayed in the systray context menu.
        /// </summary>
        IList<IContextMenuItem> SystrayContextMenuItems { get; }

        /// <summary>
        /// Enables / disables button hotkey processing
        /// </summary>
        /// <param name="enable"></param>
        /// <returns></returns>
        bool PreviewHotkeys(bool enable);

        /// <summary>
        /// Presses the button that responds to the specified key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        bool SelectUiButton(System.Windows.Input.Key key);

        /// <summary>
        /// Handlers for the window's activation, closing and deactivation events. Setting Cancel on
        /// the closing arguments keeps the window open.
        /// </summary>
        void OnWindowActivated(object sender, System.EventArgs e);

        void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e);

        void OnWindowDeactivated(object sender, System.EventArgs e);

        /// <summary>
        /// Native window handle, set once the window exists.
        /// </summary>
        nint WindowHandle { get; set; }

        /// <summary>
        /// Show the settings window.
        /// </summary>
        /// <remarks>PLEASE CALL ON THE UI DISPATCHER THREAD</remarks>
        void ShowSettings();

        /// <summary>
        /// Loads the user by object id before showing the details window.
        /// </summary>
        Task ShowUserDetailsWindowAsync(string userObjectId);

        /// <summary>
        /// Use this overload when the user object is already loaded.
        /// </summary>
        void ShowUserDetailsWindow(IUser userToLoad);

        void ShowGroupDetailsWindow(string groupId);

        void ShowMessageDetailsWindow(IViewModel message);
    }
}
