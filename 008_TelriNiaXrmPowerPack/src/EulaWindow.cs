using System.Windows;
using System.Windows.Controls;

namespace TelriNia.Xrm.PowerPack
{
    /// <summary>
    /// Shows the licence agreement (txtEula) before a purchase; Accept closes it with DialogResult true, Decline with
    /// false.
    /// </summary>
    public class EulaWindow : ChildWindow
    {
        public TextBox txtEula = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        public EulaWindow()
        {
            Title = "License Agreement";
            Width = 500;
            SizeToContent = SizeToContent.Height;
            Button accept = new Button { Content = "Accept", Margin = new Thickness(4) };
            accept.Click += (sender, e) => DialogResult = true;
            Button decline = new Button { Content = "Decline", Margin = new Thickness(4) };
            decline.Click += (sender, e) => DialogResult = false;
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(accept);
            buttons.Children.Add(decline);
            StackPanel content = new StackPanel { Margin = new Thickness(8) };
            content.Children.Add(txtEula);
            content.Children.Add(buttons);
            Content = content;
        }
    }
}
