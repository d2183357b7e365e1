/*
 * A button with its own default style that may keep a reference to the toolbar that created it;
 * the parameterless constructor leaves it null.
 */
using System.Windows.Controls;
using System.Windows;
namespace TelriNia.Prirator.CRM.UserControls
{
    public class ToolBarButton : Button
    {
        ToolBar _tb;

        public ToolBarButton()
        {
            this.DefaultStyleKey = typeof(ToolBarButton);
        }

        public ToolBarButton(ToolBar tb)
        {
            this.DefaultStyleKey = typeof(ToolBarButton);
            _tb = tb;
        }
    }
}
