/*
 * Declares an empty class with only a parameterless constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace TelriNia.Prirator.CRM{
    public class CrmPlaceholder{
        public CrmPlaceholder(){}
    }
}
