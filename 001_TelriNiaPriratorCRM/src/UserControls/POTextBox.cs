using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace TelriNia.Prirator.CRM.UserControls
{
    /// <summary>
    /// TextBox subclass that selects its whole contents on every focus, so typing replaces the
    /// existing value instead of inserting into it.
    /// </summary>
    public class POTextBox : System.Windows.Controls.TextBox
    {
        public POTextBox()
            : base()
        {
            // Subscribing in the constructor applies the behaviour to every instance, whether
            // created in code or XAML.
            this.GotFocus += new System.Windows.RoutedEventHandler(TextBox_GotFocus);
        }

        /// <summary>
        /// Makes the containing text in the textbox selected when it gets focus.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            this.SelectAll();
        }
    }
}
