/*
 * Picks the WPF DataTemplate for a pane from the runtime type of the view model it shows,
 * returning whichever template property was assigned for that type.
 */
using System.Windows;
using System.Windows.Controls;

namespace TALTEVAN
{
    class PanesTemplateSelector : DataTemplateSelector
    {
        public PanesTemplateSelector()
        {
        }

        public DataTemplate DeviceSecurityAppletTemplate { get; set; }
        public DataTemplate DeviceSignalsAppletTemplate { get; set; }
        public DataTemplate DeviceConfigAppletTemplate { get; set; }
        public DataTemplate ASCIILogsViewTemplate { get; set; }
        public DataTemplate DevicesViewTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The checks run in order and the first matching type wins, so an item that matches
            // two of the listed types gets the earlier template.
            if (item is DeviceSignalsAppletViewModel)
                return DeviceSignalsAppletTemplate;
            if (item is DeviceConfigAppletViewModel)
                return DeviceConfigAppletTemplate;
            if (item is ASCIILogsViewModel)
                return ASCIILogsViewTemplate;
            if (item is DevicesViewModel)
                return DevicesViewTemplate;
            if (item is DeviceSecurityAppletViewModel)
                return DeviceSecurityAppletTemplate;

            // Any other item, including null, falls back to the base selector, which returns null.
            return base.SelectTemplate(item, container);
        }
    }
}
