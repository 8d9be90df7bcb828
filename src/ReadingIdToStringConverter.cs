using System;
using System.Globalization;
using System.Windows.Data;

namespace pelmeDex
{
    /// <summary>
    /// Labels a firmware reading id (a DisplayOption of the device setup) by its Readings.ReadingId
    /// name.
    /// </summary>
    class ReadingIdToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((Readings.ReadingId)(int)value).ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
