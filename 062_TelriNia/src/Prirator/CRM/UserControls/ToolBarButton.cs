/*
 * Button used as the item container for ToolBar, with its template looked up by its own type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;


namespace TelriNia.Prirator.CRM.UserControls
{
    public class ToolBarButton : Button
    {
        /// <summary>
        /// Owning toolbar passed in by ToolBar; it stays null when the parameterless constructor is
        /// used.
        /// </summary>
        ToolBar _toolBar = null;

        public ToolBarButton()
        {
            DefaultStyleKey = typeof(ToolBarButton);
        }

        public ToolBarButton(ToolBar tb) : base()
        {
            DefaultStyleKey = typeof(ToolBarButton);
            _toolBar = tb;
        }
    }
}
