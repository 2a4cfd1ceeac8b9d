/*
 * Binding converter that passes values through unchanged toward the view and, on the way back,
 * turns text into a double, returning null for anything else.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Samples.Infrastructure
{
    public class DoubleConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
            => value;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
        {
            if (value == null)
                return null;

            // A value that is not a string becomes null here and is rejected by the next check.
            var result = value as string;

            if (string.IsNullOrWhiteSpace(result))
                return null;

            // This TryParse overload reads the text with the current thread culture, not the
            // culture argument.
            if (Double.TryParse(result, out var v))
                return v;

            return null;
        }
    }
}
