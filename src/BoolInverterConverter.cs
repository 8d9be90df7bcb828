/*
 * WPF value converter that negates booleans in both directions, so a bound bool property can drive
 * an opposite UI state and be written back.
 */
using System;
using System.Windows.Data;

namespace pelmeDex
{
    public class BoolInverterConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null and non-bool values, including nullable bools that are null, pass through
            // unchanged rather than throwing.
            if (value is bool)
            {
                return !(bool)value;
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Negating again makes ConvertBack the exact inverse of Convert.
            if (value is bool)
			{
                return !(bool)value;
            }

            return value;
        }
    }
}
