/*
 * Maps a bool binding value to Visible when true and Collapsed when false; converting back always
 * yields null.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace TelriNia.Prirator.CRM.Converters
{
    public class BoolToVisibility : IValueConverter
    {
        public object Convert(object value, Type targetType,
                   object parameter, System.Globalization.CultureInfo culture)
        {
            // A null or non-bool value makes this cast throw.
            bool status = (bool)value;
            if (status) return Visibility.Visible; else return Visibility.Collapsed;
        }
        public object ConvertBack(object value, Type targetType,
                   object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
