/*
 * WPF value converters for report views. One collapses the octave-band area unless the log holds
 * octave or third-octave records. The other two choose between the Leq label and value and the
 * Lavg label and value according to the dosimeter's Leq setting. All three are one-way.
 */
using System.Windows.Data;
using System.Windows;
using System;
using System.Globalization;
using System.Text;
using StringBuilder = System.Text.StringBuilder;
namespace pelmeDex
{
    public class OctaveBandVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            DosimeterLog log = value as DosimeterLog;
            if (log != null)
            {
                if (log.OctaveRecords.Count > 0 || log.ThirdOctaveRecords.Count > 0)
                {
                    return Visibility.Visible;
                }
            }
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class LeqLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var dosimeter = value as HistoryVirtualDosimeter;
            if (dosimeter != null)
            {
                // A non-zero Leq setting selects Leq; zero selects Lavg.
                return dosimeter.Settings.Leq != 0 ? "Leq" : "Lavg";
            }
            // UnsetValue lets the binding fall back to its default when the value is not a
            // dosimeter.
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class LeqValueConveter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var dosimeter = value as HistoryVirtualDosimeter;
            if (dosimeter != null)
            {
                return dosimeter.Settings.Leq != 0 ? dosimeter.Leq : dosimeter.Lavg;
            }
            return DependencyProperty.UnsetValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
