/*
 * Builds a row of clickable letter buttons inside the templated control and reports which one the
 * user picks. OnApplyTemplate reads the template's LayoutRoot grid and adds one column and one
 * HyperlinkButton for each entry of _letters, styled with LettersStyle. A click bolds that button
 * in the dark brush, returns the previous one to normal weight and the light brush, and raises
 * OnJumpSelected with the button's text. Reset moves the highlight back to the first button and
 * raises no event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TelriNia.Prirator.CRM.UserControls
{
    public class JumpLetterBar : Control
    {
        private Grid _jmLayoutRoot;
        /// <summary>
        /// There is one button per entry, so the column index equals the array index: the
        /// string-table entry, then "#", then A–Z, 28 in all.
        /// </summary>
        private string[] _letters = new string[] { EmbeddedResources.StringTable.GetString(3664), "#", "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L", "M", "N", "O", "P", "Q", "R", "S", "T", "U", "V", "W", "X", "Y", "Z" };
        private SolidColorBrush _selectionBrush;
        private SolidColorBrush _whiteBackgroundBrush;
        private HyperlinkButton _selectedLetter;

        public JumpLetterBar()
        {
            DefaultStyleKey = typeof(JumpLetterBar);
            Loaded += JumpLetterBar_Loaded;
            _selectionBrush = GetSolidColorBrushFromHex("#666666");
            _whiteBackgroundBrush = GetSolidColorBrushFromHex("#fcfcfc");
        }

        public static readonly DependencyProperty LettersStyleProperty =
            DependencyProperty.Register("LettersStyle", typeof(Style), typeof(JumpLetterBar), new PropertyMetadata(null));

        public event OnJumpSelectedDelegate OnJumpSelected;
        private void JumpLetterBar_Loaded(object sender, RoutedEventArgs e)
        {
        }
        void hb_Click(object sender, RoutedEventArgs e)
        {   
            var hb = (HyperlinkButton)sender;
            HighlightLetter(hb);
            // The event is raised only when there are subscribers, and it passes the button's
            // text, for example "B".
            if (OnJumpSelected != null)
                OnJumpSelected((hb.Content).ToString());
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // If the template has no LayoutRoot, no buttons are built and _selectedLetter stays
            // null.
            if (GetTemplateChild("LayoutRoot") != null)
            {
                _jmLayoutRoot = GetTemplateChild("LayoutRoot") as Grid;
                for (int i = 0; i < _letters.Length; i++)
                {
                    _jmLayoutRoot.ColumnDefinitions.Add(new ColumnDefinition());
                    var hb = new HyperlinkButton()
                    {
                        Content = _letters[i],
                        Style = this.LettersStyle
                    };
                    Grid.SetColumn(hb, i);
                    hb.Click += new RoutedEventHandler(hb_Click);
                    _jmLayoutRoot.Children.Add(hb);
                }
                // This records the first button as selected without restyling it, so it only turns
                // bold once HighlightLetter runs.
                _selectedLetter = (_jmLayoutRoot.Children[0] as HyperlinkButton);
            }
        }

        public Style LettersStyle
        {
            get { return (Style)GetValue(LettersStyleProperty); }
            set { SetValue(LettersStyleProperty, value); }
        }

        public delegate void OnJumpSelectedDelegate(string jumpedTo);

        /// <summary>
        /// This needs the template to have been applied, because it reads the first child of
        /// _jmLayoutRoot.
        /// </summary>
        public void Reset()
        {
            this.HighlightLetter(_jmLayoutRoot.Children[0] as HyperlinkButton);
        }

        private void HighlightLetter(HyperlinkButton jumpLetter)
        {
            // The old button is unstyled before the new one is styled, so clicking the current
            // letter again leaves it bold.
            _selectedLetter.FontWeight = FontWeights.Normal;
            _selectedLetter.Foreground = _whiteBackgroundBrush;
            jumpLetter.FontWeight = FontWeights.Bold;
            jumpLetter.Foreground = _selectionBrush;
            _selectedLetter = jumpLetter;
        }

        private SolidColorBrush GetSolidColorBrushFromHex(string hex)
        {
            // Expects "#RRGGBB" text with a fully opaque alpha. For "#666666", Substring(1,2)
            // gives "66", which is 102 in each channel.
            byte A = 255;
            byte R = Convert.ToByte(hex.Substring(1, 2), 16);
            byte G = Convert.ToByte(hex.Substring(3, 2), 16);
            byte B = Convert.ToByte(hex.Substring(5, 2), 16);

            return new SolidColorBrush(Color.FromArgb(A, R, G, B));
        }
    }
}
