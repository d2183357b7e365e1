/*
 * Maps a bool to a WPF Visibility for data binding; passing the converter parameter "Hide" inverts
 * the mapping so true collapses the element.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Converters
{
    public class BoolToVisibility : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null parameter or any string other than exactly "Hide" keeps the plain mapping,
            // while a non-string parameter makes this cast throw.
            var hide = parameter != null && (string)parameter == "Hide";

            // The value must be a bool, since a null or other type fails this cast.
            if ((bool)value == true)
            {
                return hide ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                return hide ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        #endregion
    }
}
