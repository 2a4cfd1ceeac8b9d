/*
 * Negates a boolean in both binding directions, so a view can show the opposite of a bound flag; a
 * value that is not a bool makes the cast throw.
 */
using System;
using Xamarin.Forms;

namespace ixlaZo.Infrastructure
{
    public class InverseBooleanConverter : IValueConverter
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
