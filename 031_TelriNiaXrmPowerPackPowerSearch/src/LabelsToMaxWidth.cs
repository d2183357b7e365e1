/*
 * Binding converter that turns a list of LabelItem into a GridLength as wide as the widest label
 * name, letting a grid column fit every label. A null value gives width 0. ConvertBack returns its
 * input unchanged.
 */
using TelriNia.Xrm.PowerPack.ReadingPane;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using TelriNia.Xrm.OrganizationService;

namespace TelriNia.Xrm.PowerPack.PowerSearch
{
    public class LabelsToMaxWidth : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            double width = 0;

            if (value != null)
            {
                // The direct cast throws if the bound value is not a List<LabelItem>.
                List<LabelItem> labels = (List<LabelItem>)value;
                // One unattached TextBlock is reused, and its ActualWidth after each Text change
                // is taken as that name's width.
                TextBlock txt = new TextBlock();
                for (int i = 0; i < labels.Count; i++)
                {
                    txt.Text = labels[i].Name;
                    if (width < txt.ActualWidth)
                    {
                        width = txt.ActualWidth;
                    }
                }

            }

            return new GridLength(width);

        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }

        #endregion
    }
}
