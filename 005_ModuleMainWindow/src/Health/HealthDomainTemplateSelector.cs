/*
 * Picks the WPF data template for an overview content item by its runtime type:
 * HealthDomainViewModel gets HealthDomainTemplate and OverviewTextItemViewModel gets
 * OverviewTextItemsViewTemplate.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Welnolin;
using ModuleMainWindow.Overview;

namespace ModuleMainWindow.Health
{
    public sealed class HealthDomainTemplateSelector : DataTemplateSelector
    {
        public DataTemplate OverviewTextItemsViewTemplate { get; set; }
        public DataTemplate HealthDomainTemplate { get; set; }
        public DataTemplate VerticalHealthDomainTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            try
            {
                // A null item, or a container that is not a FrameworkElement, returns null without
                // logging anything.
                if(item == null || !(container is FrameworkElement))
                    return null;

                if (item is HealthDomainViewModel)
                    return HealthDomainTemplate;

                if (item is OverviewTextItemViewModel)
                    return OverviewTextItemsViewTemplate;

                // Any other item type throws here; the catch logs it to the UI channel and the
                // method returns null, so that item gets no template from this selector.
                throw new InvalidOperationException($"Item type: {item.GetType()} is not a supported content type");
            }
            catch (Exception ex)
            {
                Platform.Current.GetLogWriter("UI").Error("Exception occured in ContentViewTemplateSelector", ex);
            }


            return null;
        }
    }
}
