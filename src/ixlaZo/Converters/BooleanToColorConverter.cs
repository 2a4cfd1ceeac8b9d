using System;
using System.Globalization;

using Xamarin.Forms;

namespace ixlaZo.Converters
{
    /// <summary>
    /// Border colour of the sign-in form's fields: the accent colour while the entry has focus,
    /// the card's grey otherwise. The ConverterParameter the form passes is not needed.
    /// </summary>
    public class BooleanToColorConverter : IValueConverter
    {
        static readonly Color FocusedColor = Color.FromHex("#F4892D");
        static readonly Color UnfocusedColor = Color.FromHex("#E5E6EA");

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool focused && focused ? FocusedColor : UnfocusedColor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
