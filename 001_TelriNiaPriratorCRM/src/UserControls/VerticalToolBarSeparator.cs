/*
 * A vertical divider drawn by its template. Hit testing is off, so mouse input passes through it.
 */
using System.Windows.Controls;
using System.Windows;

namespace TelriNia.Prirator.CRM.UserControls
{
    public class VerticalToolBarSeparator : Control
    {
        public VerticalToolBarSeparator()
        {
            this.DefaultStyleKey =
                        typeof(VerticalToolBarSeparator);
            this.IsHitTestVisible = false;
        }
    }
}
