/*
 * WPF value converter between a response char and its label: 'S' shows as "Slow" and any other
 * char as "Fast", and converting back gives 'S' only for "Slow" and 'F' for anything else.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace pelmeDex
{
    class ResponseCharToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // value must be a boxed char, since a null or any other type makes this cast throw.
            if ((char)value == 'S')
            {
                return "Slow";
            }
            else
            {
                return "Fast";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            //this appears to be getting the ListBoxItem instead of a string.
            var l = value as ListBoxItem;

            if (l != null)
            {
                return (string)l.Content == "Slow" ? 'S' : 'F';
            }
            else
            {
                return (string)value == "Slow" ? 'S' : 'F';
            }
        }
    }
}
