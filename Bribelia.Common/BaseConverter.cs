/*
 * Base for WPF value converters that can also be written directly in XAML as a markup extension.
 * ProvideValue returns the instance itself, so the markup creates the converter inline with no
 * resource entry.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace Bribelia.Common
{
	public abstract class BaseConverter : MarkupExtension, IValueConverter
	{
		public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);
		public abstract object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);

		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			return this;
		}
	}
}
