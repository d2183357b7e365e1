// Stand-in for Silverlight's System.Windows.Controls.HyperlinkButton (not in WPF): a button that shows its content and
// raises Click; WPF's Button does both.
namespace System.Windows.Controls
{
    public class HyperlinkButton : Button
    {
    }
}
