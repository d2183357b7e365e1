namespace TelriNia.Prirator.CRM.UserControls
{
    using System.Windows;
    using System.Windows.Controls;

    public class VerticalToolBarSeparator : Control
    {
        public VerticalToolBarSeparator()
        {
            this.DefaultStyleKey = typeof(VerticalToolBarSeparator);
            // The separator never takes mouse input, so clicks fall through to whatever lies
            // beneath it.
            this.IsHitTestVisible = false;
        }

    }
}
