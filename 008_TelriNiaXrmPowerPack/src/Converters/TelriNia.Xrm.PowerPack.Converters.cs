/*
 * Value converter for data binding that negates a boolean in Convert and returns the value as
 * given in ConvertBack.
 */
namespace TelriNia.Xrm.PowerPack.Converters
{
    using System;
    using System.Windows.Data;
    using System.Windows;
    using System.Globalization;

    public class IsBusyToDisable : IValueConverter
    {        
        public IsBusyToDisable()
        {
        }
                
        #region IValueConverter Members
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The unboxing cast throws when value is null or not a bool, so the bound source must
            // supply a bool.
            return ! (bool)value;
        }

        public object ConvertBack(object value, Type targetType, object parameter,  CultureInfo culture)
        {
            return value;
        }

        #endregion
    }
}
