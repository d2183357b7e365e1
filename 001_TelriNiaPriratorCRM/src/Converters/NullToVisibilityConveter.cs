/*
 * Maps a binding value to Visibility: null makes the element Visible and any other value makes it
 * Collapsed, so content can stand in until data arrives. ConvertBack returns null.
 */
using System;
using System.Windows.Data;
using System.Windows;

namespace TelriNia.Prirator.CRM.Converters
{
    public class NullToVisibilityConveter : IValueConverter
    {
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value == null)
				return Visibility.Visible;
			return Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}

		#endregion
	}
}
