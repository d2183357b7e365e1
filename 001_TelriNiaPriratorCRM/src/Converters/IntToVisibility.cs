/*
 * Turns a numeric binding value into Visibility, so an element such as an empty-list message shows
 * only when the value is zero. ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;

namespace TelriNia.Prirator.CRM.Converters
{
	public class IntToVisibility : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Convert.ToInt32 accepts any convertible value, and a null value becomes 0, so a null
			// binding also shows the element.
			int rows = System.Convert.ToInt32(value);
			if (rows == 0)
			{
				return Visibility.Visible;
			}
			return Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return null;
		}

		#endregion
	}
}
