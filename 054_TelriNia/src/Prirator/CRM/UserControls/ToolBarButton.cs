namespace TelriNia.Prirator.CRM.UserControls
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;


    public class ToolBarButton : Button
    {
        ToolBar _toolBar;

        public ToolBarButton()
        {
            this.DefaultStyleKey = typeof(ToolBarButton);
        }
        public ToolBarButton(ToolBar tb)
        {
            this.DefaultStyleKey = typeof(ToolBarButton);
            _toolBar = tb;
        }

    }
}
