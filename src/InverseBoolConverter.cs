/*
 * Negates a bool in both directions, so a two-way binding round-trips consistently. A null or
 * non-bool value makes the cast throw.
 */
using System;
using System.Windows.Data;

namespace TALTEVAN
{
    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) 
        {
            return !(bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) 
        {
            return !(bool)value;
        }
    }
}
