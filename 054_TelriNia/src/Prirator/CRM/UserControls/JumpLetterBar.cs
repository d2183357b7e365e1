/*
 * A templated control that turns a fixed list of jump labels ("All", "#", then A to Z) into a row
 * of hyperlink buttons, one per grid column, and passes the clicked label to OnJumpSelected
 * subscribers. The constructor sets up the label array and the style key. OnApplyTemplate runs
 * once the template is applied; it looks up the template part named PART_mainGrid and fills it,
 * styling each button with LettersStyle.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;


namespace TelriNia.Prirator.CRM.UserControls
{
    public class JumpLetterBar : Control
    {
        #region member variables
        private Grid _mainGrid;

        /// <summary>
        /// Labels in display order. Index i is both the button text and its grid column, so the 28
        /// entries give 28 columns.
        /// </summary>
        private string[] _links;

        private Style _hpbStyle;
        #endregion

        public delegate void OnJumpSelectedDelegate(string jumpedTo);
        public event OnJumpSelectedDelegate OnJumpSelected;
        #region constructor
        public JumpLetterBar()
        {
            this.DefaultStyleKey = typeof(JumpLetterBar);
            _links = new string[28] { "All", "#", "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };

            this.Loaded += new RoutedEventHandler(JumpLetterBar_Loaded);
        }
        #endregion

        #region event handlers

        void JumpLetterBar_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// One handler serves every button. The string raised is the button's Content; for example,
        /// the button in column 4 raises "C".
        /// </summary>
        void hb_Click(object sender, RoutedEventArgs e)
        {
            HyperlinkButton hbb = (HyperlinkButton)sender;

            if (OnJumpSelected != null)
                OnJumpSelected(hbb.Content.ToString());
        }
        #endregion

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (this.GetTemplateChild("PART_mainGrid") != null)
            {
                _mainGrid = this.GetTemplateChild("PART_mainGrid") as Grid;
                // A column definition is added on each pass, so the button placed in column i
                // always has a matching column. LettersStyle is read only at this point, so
                // changing it later does not restyle existing buttons.
                for (int i = 0; i < _links.Length; i++)
                {
                    _mainGrid.ColumnDefinitions.Add(new ColumnDefinition());
                    HyperlinkButton hb = new HyperlinkButton();
                    hb.Content = _links[i];
                    hb.Style = this.LettersStyle;

                    Grid.SetColumn(hb, i);
                    hb.Click += new RoutedEventHandler(hb_Click);
                    _mainGrid.Children.Add(hb);
                }
            }
        }
        public Style LettersStyle { get { return (Style)GetValue(LettersStyleProperty); } set { SetValue(LettersStyleProperty, value); } }
        public static readonly DependencyProperty LettersStyleProperty = DependencyProperty.Register("LettersStyle", typeof(Style), typeof(JumpLetterBar), new PropertyMetadata(null));
    }

}
