/*
 * Builds the six action buttons for a recording: call back, mark as new, archive, save to disk,
 * delete and create contact. Each button gets a glyph, a localized name and a tooltip, and all six
 * are kept in a list in that order. The buttons are created once in the constructor, and load and
 * unload do nothing.
 */
using LanbeNo.Ui.Infrastructure;
using System;
using System.Collections.Generic;
using LanbeNo.Ui.Infrastructure.Properties;
using Welnolin;
using ModuleMainWindow.CommonViews;

namespace ModuleMainWindow.Voicemail
{
    public sealed class ActionButtonsViewModel : RecordingContentBaseViewModel
    {
        private readonly LogWriter _log;
        public ActionButtonsViewModel()
        {
            // Writes to the details channel of the UI log writer; verbose messages are only
            // written when that level is enabled.
            _log = Platform.Current.GetLogWriter("UI")["details"];

            if (_log.IsVerboseEnabled)
                _log.Verbose("Initializing actionbuttons..");

            var name = Resources.Call;
            var toolTip = Resources.ToolTipClickToCall;
            CallbackViewModel = new ActionButtonViewModel("x", name, toolTip);

            // Mark as new is created with an empty tooltip.
            MarkAsNewViewModel = new ActionButtonViewModel("U", Resources.MarkAsNew, "");

            name = Resources.MenuItemArchive;
            toolTip = Resources.ToolTipClickToToggleArchiveStatus;
            ArchiveViewModel = new ActionButtonViewModel("c", name, toolTip);

            name = Resources.MenuItemSaveToDisk;
            toolTip = Resources.ToolTipClickToSaveMessageToDisk;
            SaveToDiskViewModel = new ActionButtonViewModel("D", name, toolTip);

            name = Resources.Delete;
            toolTip = Resources.ToolTipClickToRemoveMessage;
            DeleteViewModel = new ActionButtonViewModel("8", name, toolTip);

            name = Resources.AddContact;
            toolTip = Resources.ToolTipClickToCreateContact;
            CreateContactViewModel = new ActionButtonViewModel("z", name, toolTip);

            _actionButtons = new List<ActionButtonViewModel>
            {
                CallbackViewModel, MarkAsNewViewModel, ArchiveViewModel, SaveToDiskViewModel, DeleteViewModel, CreateContactViewModel
            };

            if (_log.IsVerboseEnabled)
                _log.Verbose("Initialized actionbuttons..");
        }

        public ActionButtonViewModel CallbackViewModel { get; }

        public ActionButtonViewModel MarkAsNewViewModel { get; }
        public ActionButtonViewModel ArchiveViewModel { get; }
        public ActionButtonViewModel SaveToDiskViewModel { get; }
        public ActionButtonViewModel DeleteViewModel { get; }
        public ActionButtonViewModel CreateContactViewModel { get; }

        protected override void OnLoad()
        {
        }

        protected override void OnUnload()
        {
        }

        private bool CanClickAction(object arg)
        {
            return true;
        }

        /// <summary>
        /// Expects obj to be an IContentItemAction and runs its Execute delegate, passing the
        /// action itself. A null Execute is skipped. A wrong argument type, or an exception thrown
        /// by the action, is caught and logged instead of being passed on.
        /// </summary>
        private void OnActionClicked(object obj)
        {
            try
            {
                var contentAction = (IContentItemAction)obj;
                contentAction.Execute?.Invoke(contentAction);
            }
            catch (Exception e)
            {
                var log = Platform.Current.GetLogWriter("ui");
                log?.Error("Failed to invoke action for context menu", e);
            }
        }

        private readonly List<ActionButtonViewModel> _actionButtons;
    }
}
