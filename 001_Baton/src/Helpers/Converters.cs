using System;
using System.Globalization;
using Microsoft.Maui.Controls;

namespace Baton.Helpers
{
    /// <summary>
    /// Returns true when the value is non-null. ConvertBack throws, so use it only in one-way
    /// bindings.
    /// </summary>
    public class NullToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Returns true when the value is null, the opposite of NullToBoolConverter.
    /// </summary>
    public class NullToInverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
