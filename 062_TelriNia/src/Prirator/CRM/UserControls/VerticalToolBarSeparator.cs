using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;


namespace TelriNia.Prirator.CRM.UserControls
{
    public class VerticalToolBarSeparator : Control
    {
        public VerticalToolBarSeparator()
        {
            // Picks up the separator template from the theme by its own type.
            DefaultStyleKey = typeof(VerticalToolBarSeparator);

            // Prevent the mouse from being generated for this user-control.
            IsHitTestVisible = false;
        }

    }
}
