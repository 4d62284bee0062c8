/*
 * Chooses the WPF data template for each settings list entry. It tests the view model's runtime
 * type in a fixed order and looks up a named resource from the container. Entries of any other
 * type fall back to the generic SettingsItemDataTemplate. Any lookup failure is logged and yields
 * no template.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Welnolin;

namespace ModuleMainWindow.Settings
{
    public sealed class SettingsViewTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            try
            {
                // Without an item, or without a FrameworkElement container to search resources
                // from, no template is chosen.
                if(item == null || container is FrameworkElement == false) return null;
                // The checks use is, which also matches derived types, so the first matching line
                // wins. A new view model deriving from one listed here must go above it.
                // FindResource searches up the element tree and throws when a key is missing; the
                // catch turns that into null.
                if (item is SettingsGroupHeaderViewModel) return (container as FrameworkElement).FindResource("SettingsHeaderDataTemplate") as DataTemplate;
                if (item is SettingsItemComboBoxViewModel) return (container as FrameworkElement).FindResource("SettingsItemComboBoxDataTemplate") as DataTemplate;
                if (item is SettingsItemCheckBoxViewModel) return (container as FrameworkElement).FindResource("SettingsItemCheckBoxDataTemplate") as DataTemplate;
                if (item is SettingsItemButtonViewModel) return (container as FrameworkElement).FindResource("SettingsItemButtonDataTemplate") as DataTemplate;
                if (item is SettingsItemEditableComboBoxViewModel) return (container as FrameworkElement).FindResource("SettingsItemEditableComboBoxDataTemplate") as DataTemplate;
                if (item is SettingsItemStaticTextViewModel) return (container as FrameworkElement).FindResource("SettingsItemStaticTextDataTemplate") as DataTemplate;
                if (item is SettingsItemWhisperViewModel) return (container as FrameworkElement).FindResource("SettingsItemWhisperDataTemplate") as DataTemplate;
                if (item is SettingsItemLightBoxViewModel) return (container as FrameworkElement).FindResource("SettingsItemLightBoxDataTemplate") as DataTemplate;
                return (container as FrameworkElement).FindResource("SettingsItemDataTemplate") as DataTemplate;
            }
            catch (Exception e)
            {
                Platform.Current.GetLogWriter(@"UI").Error(@"Exception occured in SettingsViewTemplateSelector", e);
                return null;
            }
        }
    }
}
