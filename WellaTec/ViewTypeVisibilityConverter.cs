using System;
using System.Globalization;
using System.Windows;
using Bribelia.Common;

namespace WellaTec
{
    // Shows a view area of the dashboard while its view type is the current one.
    public class ViewTypeVisibilityConverter : BaseConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null && value.ToString() == (string)parameter ? Visibility.Visible : Visibility.Hidden;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
