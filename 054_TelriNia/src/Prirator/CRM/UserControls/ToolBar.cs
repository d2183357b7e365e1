namespace TelriNia.Prirator.CRM.UserControls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;


    public class ToolBar : ItemsControl
    {
        public ToolBar()
        {
            // The default style is keyed to this type, so the theme must hold a ToolBar style or
            // the control renders without a template.
            this.DefaultStyleKey = typeof(ToolBar);
        }
        protected override DependencyObject GetContainerForItemOverride()
        {
            // Each item gets wrapped in a ToolBarButton that keeps a reference back to this
            // toolbar.
            return new ToolBarButton(this);
        }

    }
}
