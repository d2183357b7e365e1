/*
 * Extends the base grid with a bottom panel that is shown or collapsed according to
 * ShowMoreRecords, plus a more-records button whose clicks are re-raised as
 * MoreRecordsButtonClick. OnApplyTemplate looks up the named template parts and stores them in
 * fields, which the change callbacks then use. Because ShowMoreRecords can change before the
 * template exists, OnApplyTemplate re-applies its current value. Changes to the grid's IsEnabled
 * are copied to the button and the jump-letter bar.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using TelriNia.Prirator.CRM.UserControls;

namespace TelriNia.Xrm.PowerPack.PowerView.UserControls
{
    public class PODataGrid : TelriNia.Prirator.CRM.UserControls.PODataGrid
    {
        public PODataGrid()
        {

        }

        public static readonly DependencyProperty MoreRecordsTextProperty = DependencyProperty.Register("MoreRecordsText", typeof(string), typeof(PODataGrid), new PropertyMetadata(""));
        public static readonly DependencyProperty RecordCountTextProperty = DependencyProperty.Register("RecordCountText", typeof(string), typeof(PODataGrid), new PropertyMetadata(""));
        /// <summary>
        /// Defaults to false, so once the template is applied the bottom panel stays collapsed
        /// until the property is set to true.
        /// </summary>
        public static readonly DependencyProperty ShowMoreRecordsProperty = DependencyProperty.Register("ShowMoreRecords", typeof(bool), typeof(PODataGrid), new PropertyMetadata(false, OnShowMoreRecordsChanged));

        public string MoreRecordsText
        {
            get { return (string)GetValue(MoreRecordsTextProperty); }
            set { SetValue(MoreRecordsTextProperty, value); }
        }

        public string RecordCountText
        {
            get { return (string)GetValue(RecordCountTextProperty); }
            set { SetValue(RecordCountTextProperty, value); }
        }

        public bool ShowMoreRecords
        {
            get { return (bool)GetValue(ShowMoreRecordsProperty); }
            set { SetValue(ShowMoreRecordsProperty, value); }
        }

        private Button _moreRecordButton;
        private JumpLetterBar _jumpBar;
        
        private StackPanel _bottomPanel;

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (GetTemplateChild("BottomPanel") != null)
            {
                _bottomPanel = GetTemplateChild("BottomPanel") as StackPanel;
            }

            if (GetTemplateChild("MoreRecordsButton") != null)
            {
                _moreRecordButton = GetTemplateChild("MoreRecordsButton") as Button;
                _moreRecordButton.Click += moreRecordsButton_Click;
            }

            if (GetTemplateChild("jBar") != null)
            {
                _jumpBar = GetTemplateChild("jBar") as JumpLetterBar;
            }

            IsEnabledChanged += PODataGrid_IsEnabledChanged;

            // A ShowMoreRecords value set before this point found no panel and had no effect, so
            // the current value is applied here.
            UpdateMoreRecordsVisibility(ShowMoreRecords);
        }

        public event EventHandler MoreRecordsButtonClick;
        /// <summary>
        /// Forwards the button as sender, not the grid, so subscribers receive the button instance.
        /// </summary>
        private void moreRecordsButton_Click(object sender, RoutedEventArgs e)
        {
            if (MoreRecordsButtonClick != null)
            {
                MoreRecordsButtonClick(sender, e);
            }
        }

        /// <summary>
        /// Expects both the button and the jump bar to have been found in the template, since it
        /// sets IsEnabled on each.
        /// </summary>
        void PODataGrid_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            bool isEnabled = (bool)e.NewValue;
            _moreRecordButton.IsEnabled = isEnabled;
            _jumpBar.IsEnabled = isEnabled;
        }

        private static void OnShowMoreRecordsChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            PODataGrid dataGrid = (PODataGrid)o;
            dataGrid.UpdateMoreRecordsVisibility((bool)e.NewValue);
        }

        /// <summary>
        /// Does nothing while the panel has not been found, for example before OnApplyTemplate runs
        /// or when the template has no "BottomPanel" StackPanel.
        /// </summary>
        private void UpdateMoreRecordsVisibility(bool _visible)
        {
            if (_bottomPanel != null)
            {
                if (_visible)
                    _bottomPanel.Visibility = Visibility.Visible;
                else
                    _bottomPanel.Visibility = Visibility.Collapsed;
            }           

        }

       
    }
}
