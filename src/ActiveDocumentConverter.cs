/*
 * Passes a value through in both directions only when it is a DeviceAppletViewModel. Anything else
 * returns Binding.DoNothing, which leaves the other side of the binding unchanged.
 */
using System;
using System.Windows.Data;

namespace TALTEVAN
{
    class ActiveDocumentConverter : IValueConverter 
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is DeviceAppletViewModel)
                return value;
            else
                return Binding.DoNothing;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is DeviceAppletViewModel)
                return value;
            else 
                return Binding.DoNothing;
      }
    }
}
