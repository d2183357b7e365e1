/*
 * Items control whose generated item containers are ToolBarButton instances, each given a
 * reference to this toolbar.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace TelriNia.Prirator.CRM.UserControls
{
    public class ToolBar : ItemsControl
    {

        public ToolBar()
        {
            // The default template is looked up by this type rather than by ItemsControl.
            DefaultStyleKey = typeof(ToolBar);
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            // Create the button to host the data.
            return new ToolBarButton(this);
        }

    }
}
