/*
 * Turns a bound value into a Visibility for one-way WPF bindings: true shows the element, and
 * false, null or any non-bool value hides it while keeping its layout space.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace pelmeDex.Dialogs
{
    class BooleanToHiddenVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            return (value as bool? == true) ? Visibility.Visible : Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
