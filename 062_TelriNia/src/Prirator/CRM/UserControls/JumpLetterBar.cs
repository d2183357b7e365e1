/*
 * Builds a row of link buttons inside the template part named "ContentLayer", one for each of the
 * 28 entries in Letters, and raises OnJumpSelected with a button's text when that button is
 * clicked. The buttons are only created in OnApplyTemplate, so the control shows nothing until a
 * template containing a Grid with that name has been applied. PODataGrid looks for one of these in
 * its own template and passes its event on.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace TelriNia.Prirator.CRM.UserControls
{
    public class JumpLetterBar : Control
    {
        public delegate void OnJumpSelectedDelegate(String jumpedTo);
        /// <summary>
        /// Raised with the clicked button's Content as a string, which is the Letters entry the
        /// button was built from.
        /// </summary>
        public event OnJumpSelectedDelegate OnJumpSelected;

        /// <summary>
        /// The change callback is empty, so setting LettersStyle after the template has been
        /// applied does not restyle buttons that already exist. Only the value present during
        /// OnApplyTemplate is used.
        /// </summary>
        public static readonly DependencyProperty LettersStyleProperty =
        DependencyProperty.Register(
                "LettersStyle",
                typeof(Style),
                typeof(JumpLetterBar),
                new PropertyMetadata((object o, DependencyPropertyChangedEventArgs p) =>
                {
                })
            );
        Grid _leftGrid;
        /// <summary>
        /// Entry i becomes grid column i, so this order is the left-to-right order on screen.
        /// </summary>
        string[] Letters = new string[28]
        {
            "A","B","C","D","E","F","G","H","I","J","K","L","M","N","O","P","Q","R","S","T","U","V","W","X",
            "Y","Z",".(","#"
        };

		public JumpLetterBar() 
		{
			// Required to initialize variables
			this.DefaultStyleKey = typeof(JumpLetterBar);
            this.Loaded += new RoutedEventHandler(this.JumpLetterBar_Loaded);
        }

        void JumpLetterBar_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void hb_Click(object sender, RoutedEventArgs e)
        {
            HyperlinkButton rb = (HyperlinkButton)sender;
            // The null check skips raising the event when nobody has subscribed.
            if(OnJumpSelected!=null)OnJumpSelected(rb.Content.ToString());
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (this.GetTemplateChild("ContentLayer") != null)
            {
                _leftGrid = (Grid)this.GetTemplateChild("ContentLayer");

                // One ColumnDefinition is added per entry, giving each button its own column; with
                // 28 entries the grid ends up with 28 columns.
                for (int i = 0; i < Letters.Length; i++)
                {
                    _leftGrid.ColumnDefinitions.Add(new ColumnDefinition());

                    HyperlinkButton hb = new HyperlinkButton();
                    hb.Content = Letters[i];
                    hb.Style = this.LettersStyle;
                    Grid.SetColumn(hb, i);
                    hb.Click += new RoutedEventHandler(hb_Click);
                    _leftGrid.Children.Add(hb);
                }
            }
        }

        public Style LettersStyle
        {
            get { return (Style)GetValue(LettersStyleProperty); }
            set { SetValue(LettersStyleProperty, value); }
        }
    }
}
