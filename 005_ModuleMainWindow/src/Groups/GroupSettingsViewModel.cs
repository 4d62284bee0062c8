/*
 * Gives the group settings view no behaviour of its own: both load and unload hooks are empty.
 */
using Prism.Commands;
using ModuleMainWindow.CommonViews;

namespace ModuleMainWindow.Groups
{

    public class GroupSettingsViewModel : GroupBaseViewModel
    { 
        protected override void OnLoad()
        {
        }

        protected override void OnUnload()
        {
        }
    }

}
