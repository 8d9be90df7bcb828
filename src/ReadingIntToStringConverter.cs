/*
 * WPF value converter that maps a reading-type integer code to its display label for binding, from
 * 0 (TWA) to 17 (CUL).
 */
using System;
using System.Windows.Data;

namespace pelmeDex
{
    class ReadingIntToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The unboxing cast needs a boxed int; null or another numeric type such as a byte or
            // long throws InvalidCastException.
            int val = (int)value;
            switch (val)
            {
                // C# switch order does not matter, so default listed first still only catches
                // values outside 0–17, for example -1 or 18 gives "!UNKNOWN!".
                default:
                    return "!UNKNOWN!";
                case 0:
                    return "TWA";
                case 1:
                    return "Dose";
                case 2:
                    return "Lavg";
                case 3:
                    return "SPL";
                case 4:
                    return "Exposure";
                case 5:
                    return "Lmax";
                case 6:
                    return "Lmin";
                case 7:
                    return "Peak";
                case 8:
                    return "Upper Limit";
                case 9:
                    return "SEL";
                case 10:
                    return "pTWA";
                case 11:
                    return "pDose";
                case 12:
                    return "C-A";
                case 13:
                    return "LEP,d";
                case 14:
                    return "LEX,8h";
                case 15:
                    return "Exposure Pts";
                case 16:
                    return "Exposure Pts/Hr";
                case 17:
                    return "CUL";
            }
        }
        
        /// <summary>
        /// Labels are not parsed back, so any value written from the target yields 255.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return 255;
        }
    }
}
