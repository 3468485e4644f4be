/*
 * Binding converter that yields true for null, empty or whitespace-only strings and for any
 * non-string value, since the as cast turns it into null; ConvertBack always returns null.
 */
using System;
using Bribelia.Common;
using System.Globalization;
using System.Windows.Data;

namespace Talnotro.Common
{
    [ValueConversion(typeof(string), typeof(bool))]
    public class StringEmptyConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var str = value as string;
            return string.IsNullOrWhiteSpace(str);
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
