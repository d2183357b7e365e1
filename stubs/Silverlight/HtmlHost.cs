// Stand-in for Divelements SilverlightTools' HtmlHost (a Silverlight control that shows HTML, not served): WPF's
// WebBrowser shows the control's Html.
using System.Windows;
using System.Windows.Controls;

namespace Divelements.SilverlightTools
{
    public class HtmlHost : ContentControl
    {
        public static readonly DependencyProperty HtmlProperty = DependencyProperty.Register("Html", typeof(string), typeof(HtmlHost), new PropertyMetadata(null, OnHtmlChanged));

        public string Html
        {
            get { return (string)GetValue(HtmlProperty); }
            set { SetValue(HtmlProperty, value); }
        }

        private static void OnHtmlChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            var host = (HtmlHost)o;
            var browser = host.Content as WebBrowser;
            if (browser == null)
            {
                host.Content = browser = new WebBrowser();
            }
            browser.NavigateToString(string.IsNullOrEmpty((string)e.NewValue) ? "<html></html>" : (string)e.NewValue);
        }
    }
}
