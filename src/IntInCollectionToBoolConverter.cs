/*
 * WPF value converter that turns a bound integer into a bool for display, with a fixed integer
 * returned for writes back to the source.
 */
using System;
using System.Windows.Data;

namespace pelmeDex
{
    class IntInCollectionToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The unboxing cast needs a boxed int; null or any other type throws.
            int val = (int)value;
            return true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return 0;
        }
    }
}
