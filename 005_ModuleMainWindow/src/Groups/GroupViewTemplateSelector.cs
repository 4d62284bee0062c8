/*
 * Picks the WPF data template for an item in the group views. The item's runtime type selects one
 * of five view model kinds, and that item's UseCompactLayout flag chooses between the compact and
 * the full template property for that kind. A null item or a container that is not a
 * FrameworkElement yields null. Any exception, including the one raised for an unsupported item
 * type, is logged to the "UI" log writer and turned into a null result, so nothing propagates to
 * the caller.
 */
using Welnolin;
using ModuleMainWindow.Voicemail;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ModuleMainWindow.Groups
{
    public sealed class GroupViewTemplateSelector : DataTemplateSelector
    {
        public DataTemplate CompactGroupCallTemplate {get;set;}
        public DataTemplate GroupCallTemplate { get; set; }
        public DataTemplate CompactGroupMemberTemplate { get; set; }
        public DataTemplate GroupMemberTemplate { get; set; }
        public DataTemplate CompactGroupModeTemplate { get; set; }
        public DataTemplate GroupModeTemplate { get; set; }
        public DataTemplate CompactGroupHistoryTemplate { get; set; }
        public DataTemplate GroupHistoryTemplate { get; set; }
        public DataTemplate CompactGroupVoicemailTemplate { get; set; }
        public DataTemplate GroupVoicemailTemplate { get; set; }

        public override DataTemplate SelectTemplate(Object item, DependencyObject container)
        {
            try
            {
                if (item == null || !(container is FrameworkElement)) return null;

                // Cases are tested top to bottom and the first matching pattern wins, so an item
                // matching more than one type gets the earlier template pair.
                switch (item)
                {
                    case VoicemailViewModel voicemailItem:
                        return voicemailItem.UseCompactLayout ? this.CompactGroupVoicemailTemplate : this.GroupVoicemailTemplate;

                    case GroupCallViewModel groupItem:
                        return groupItem.UseCompactLayout ? this.CompactGroupCallTemplate : this.GroupCallTemplate;                        

                    case GroupMemberViewModel entItem:
                        return entItem.UseCompactLayout ? this.CompactGroupMemberTemplate : this.GroupMemberTemplate; 

                    case GroupCallHistoryItemViewModel histItem:
                        return histItem.UseCompactLayout ? this.CompactGroupHistoryTemplate : this.GroupHistoryTemplate; 

                    case GroupModeViewModel modeItem:
                        return modeItem.UseCompactLayout ? this.CompactGroupModeTemplate : this.GroupModeTemplate;
                    default:
                        // This throw is caught by the handler below, so an unsupported type ends
                        // as a logged error and a null template.
                        throw new InvalidOperationException(string.Format("Item type: {0} is not a supported content type", item.GetType()));
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed after logging and null is returned instead of
                // rethrowing.
                Platform.Current.GetLogWriter("UI").Error("Exception occured in ContentViewTemplateSelector", ex);
                return null;
            }
        }
    }
}
