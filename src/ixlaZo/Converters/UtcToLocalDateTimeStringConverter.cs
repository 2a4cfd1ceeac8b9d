/*
 * Converts a bound Unix timestamp in seconds into display text for the device's local time zone.
 * It formats the value with the default DateTimeOffset format and then removes the trailing
 * offset.
 */
using System;
using System.Globalization;

using Xamarin.Forms;

namespace ixlaZo.Converters
{
    public class UtcToLocalDateTimeStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value must convert to Int64, and it is read as whole seconds since 1970-01-01
            // UTC.
            var date = System.Convert.ToInt64(value);

            DateTimeOffset utc = DateTimeOffset.FromUnixTimeSeconds(date);

            DateTimeOffset dateTimeOffset = utc.ToLocalTime();
            string dtString = dateTimeOffset.ToString();
            
            // Removes the last seven characters, which in the default DateTimeOffset format are
            // the space and the "+hh:mm" offset.
            return dtString.Substring(0, dtString.Length-7);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
