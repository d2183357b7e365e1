/*
 * A templated search field that raises OnSearch with a trimmed keyword, or with an empty string
 * when a search is reset. OnApplyTemplate finds the named parts and hooks their events; Enter, the
 * button and clearing the text all end in DoSearch. Two pieces of state steer behaviour:
 * _prevSearch holds the last committed keyword, and the opacity of the search and cancel images
 * records the mode. When the search image shows, the button commits; when the cancel image shows,
 * it resets. The handlers use the part fields, so the template has to be applied before input
 * arrives.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace TelriNia.Prirator.CRM.UserControls
{
    public class SearchBox : Control
    {
        #region Private Variables

        private Button _btnSearch;
        private TextBox _txtSearch;
        private TextBlock _txtHelp;

        private Image _searchImg;
        private Image _cancelImg;

        /// <summary>
        /// An empty string means no active search; TextChanged compares the box text against this.
        /// </summary>
        private string _prevSearch = "";

        #endregion

        #region Contructor(s)
        public SearchBox()
        {
            this.DefaultStyleKey = typeof(SearchBox);
            // Focus goes to the inner text box rather than to the control itself.
            this.IsTabStop = false;
        }
        #endregion

        #region Event Handler(s)
        public delegate void OnSearchDelegate(string searchKeyword);

        public event OnSearchDelegate OnSearch;

        #endregion

        #region Overrides
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (GetTemplateChild("Input") != null)
            {
                _txtSearch = GetTemplateChild("Input") as TextBox;

                _txtSearch.GotFocus += new RoutedEventHandler(_txtSearch_GotFocus);
                _txtSearch.LostFocus += new RoutedEventHandler(_txtSearch_LostFocus);
                _txtSearch.KeyDown += new KeyEventHandler(_txtSearch_KeyDown);
                _txtSearch.TextChanged += new TextChangedEventHandler(_txtSearch_TextChanged);
            }

            if (GetTemplateChild("SearchButton") != null)
            {
                _btnSearch = GetTemplateChild("SearchButton") as Button;
                _btnSearch.Click += new RoutedEventHandler(_btnSearch_Click);
            }

            if (GetTemplateChild("Help") != null)
            {
                _txtHelp = GetTemplateChild("Help") as TextBlock;
            }

            if (GetTemplateChild("SearchImage") != null)
            {
                _searchImg = GetTemplateChild("SearchImage") as Image;
            }

            if (GetTemplateChild("CancelImage") != null)
            {
                _cancelImg = GetTemplateChild("CancelImage") as Image;
            }
        }

        void _txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Clearing the box after a commit resets it. For example, with "acme" committed,
            // deleting every character leads to Reset and OnSearch("").
            if (_txtSearch.Text.Length == 0)
            {
                if (_prevSearch != "")
                    DoSearch(SearchAction.Reset);
            }
            else
            {
                // While cancel mode shows, an edit that moves the text away from the committed
                // keyword switches back to search mode, so the next button click commits instead
                // of resetting.
                if (_cancelImg.Opacity == 1)
                {
                    if (_prevSearch == _txtSearch.Text)
                    {
                        _cancelImg.Opacity = 1;
                        _searchImg.Opacity = 0;
                    }
                    else
                    {
                        _cancelImg.Opacity = 0;
                        _searchImg.Opacity = 1;
                    }
                }
            }
        }

        void _btnSearch_Click(object sender, RoutedEventArgs e)
        {
            // The visible image decides the action. A committed search turns the button into a
            // cancel.
            if (_searchImg.Opacity == 1)
            {
                DoSearch(SearchAction.Commit);
            }
            else
            {
                DoSearch(SearchAction.Reset);
            }
        }

        void _txtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits whatever image is shown.
            if (e.Key == Key.Enter)
            {
                DoSearch(SearchAction.Commit);
            }
        }

        private enum SearchAction
        {
            Reset,
            Commit
        }
        /// <summary>
        /// Reset clears the state and always notifies subscribers. Commit notifies only for
        /// non-empty trimmed text: "  acme " becomes "acme", the caret moves to position 4, cancel
        /// mode shows and OnSearch("acme") is raised. Text made only of whitespace ends as "" with
        /// no event and the images unchanged.
        /// </summary>
        void DoSearch(SearchAction cmd)
        {
            bool needExecute = false;

            switch (cmd)
            {
                case SearchAction.Reset:
                    _searchImg.Opacity = 1;
                    _cancelImg.Opacity = 0;
                    // The previous keyword is cleared before the text, so the TextChanged raised
                    // by emptying the box sees "" and does not reset again.
                    _prevSearch = "";
                    _txtSearch.Text = "";
                    needExecute = true;
                    break;

                case SearchAction.Commit:
                    // Writing the trimmed text back raises TextChanged before the images change.
                    _txtSearch.Text = _txtSearch.Text.Trim();
                    _txtSearch.SelectionStart = _txtSearch.Text.Length;
                    if (_txtSearch.Text != "")
                    {
                        _searchImg.Opacity = 0;
                        _cancelImg.Opacity = 1;
                        _prevSearch = _txtSearch.Text;
                        needExecute = true;
                    }
                    break;
            }

            if (needExecute && OnSearch != null)
            {
                // Subscribers get the box text after the switch: the committed keyword, or ""
                // after a reset.
                OnSearch(_txtSearch.Text);
            }
        }
        void _txtSearch_LostFocus(object sender, RoutedEventArgs e)
        {
            // The help text reappears only if the field is empty or holds only whitespace when
            // focus leaves.
            if (_txtSearch.Text.Trim().Length == 0)
            {
                _txtHelp.Visibility = Visibility.Visible;
            }
            else
            {
                _txtHelp.Visibility = Visibility.Collapsed;
            }
        }

        void _txtSearch_GotFocus(object sender, RoutedEventArgs e)
        {
            _txtHelp.Visibility = Visibility.Collapsed;
        }
        #endregion


    }
}
