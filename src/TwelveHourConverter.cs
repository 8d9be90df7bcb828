/*
 * WPF value converter that turns a 24-hour value into a 12-hour clock value for display.
 */
using System;
using System.Windows.Data;

namespace pelmeDex
{
    class TwelveHourConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int intVal = (int)value;
            // Only values above 12 are shifted, so 13 gives 1, 23 gives 11, while 0 stays 0 and 12
            // stays 12.
            return (intVal > 12 ? intVal - 12 : intVal);
        }
        
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return -1;
        }
    }
}
