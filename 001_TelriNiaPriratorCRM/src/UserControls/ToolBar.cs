/*
 * An items control that wraps each generated item in a ToolBarButton holding a reference to this
 * toolbar.
 */
using System.Windows.Controls;
using System.Windows;

namespace TelriNia.Prirator.CRM.UserControls
{
    public class ToolBar : ItemsControl
    {
        public ToolBar()
        {
            this.DefaultStyleKey = typeof(ToolBar);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ToolBarButton(this);
        }
    }
}
