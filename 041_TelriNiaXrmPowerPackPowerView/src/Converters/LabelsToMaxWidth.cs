/*
 * Value converter that turns a list of labels into a GridLength as wide as the widest label name,
 * for sizing a grid column through a binding. ConvertBack hands the value back unchanged.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using TelriNia.Xrm.PowerPack.ReadingPane;
using System.Windows;
using System.Windows.Controls;
namespace TelriNia.Xrm.PowerPack.PowerView.Converters
{
    public class LabelsToMaxWidth : IValueConverter
    {
        public LabelsToMaxWidth()
        {
        }

        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            double max = 0.0;
            if (value != null)
            {
                // A non-null value must be a List<LabelItem>; any other type makes this cast throw
                // InvalidCastException.
                var labels = (List<LabelItem>)value;
                // One TextBlock is reused: each name is set as its text and its ActualWidth read,
                // keeping the largest. A null or empty list leaves max at 0, giving GridLength(0).
                TextBlock tb = new TextBlock();
                for (int i = 0; i < labels.Count; i++)
                {
                    tb.Text = labels[i].Name;
                    if (max < tb.ActualWidth)
                        max = tb.ActualWidth;
                }
            }

            return new GridLength(max);
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }
    }
}
