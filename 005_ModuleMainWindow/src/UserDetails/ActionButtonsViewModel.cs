using LanbeNo.Ui.Infrastructure.Properties;

namespace ModuleMainWindow.UserDetails
{
    /// <summary>
    /// The action buttons of the colleague details window; the window view model gives them their
    /// commands and menus once a user is loaded.
    /// </summary>
    public sealed class ActionButtonsViewModel : DetailsContentBaseViewModel
    {
        /// <summary>
        /// Each button gets a glyph, a title and a tooltip. The open phone button starts hidden.
        /// The open phone and friendship buttons have empty tooltips.
        /// </summary>
        public ActionButtonsViewModel()
        {
            Calls = new ActionButtonViewModel("x", Resources.Call, Resources.ToolTipClickToCall);
            Email = new ActionButtonViewModel("e", Resources.ContextMenuItemEmailTitle, Resources.ClickToEMail);
            IM = new ActionButtonViewModel("i", Resources.ContextMenuItemChatTitle, Resources.SendChat);
            OpenPhoneViewModel = new ActionButtonViewModel("p", Resources.divertWithOpenPhone, "") { IsVisible = false };
            ToggleFriendshipViewModel = new ActionButtonViewModel("f", Resources.AddFavoritButtonTitle, "");
        }

        public ActionButtonViewModel Calls { get; }

        public ActionButtonViewModel Email { get; }

        public ActionButtonViewModel IM { get; }

        public ActionButtonViewModel OpenPhoneViewModel { get; }

        public ActionButtonViewModel ToggleFriendshipViewModel { get; }

        /// <summary>
        /// Nothing to load or unload; the buttons live as long as this view model.
        /// </summary>
        protected override void OnLoad()
        {
        }

        protected override void OnUnload()
        {
        }

        /// <summary>
        /// Disposes the five buttons this view model created, then the base.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Calls.Dispose();
                Email.Dispose();
                IM.Dispose();
                OpenPhoneViewModel.Dispose();
                ToggleFriendshipViewModel.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
