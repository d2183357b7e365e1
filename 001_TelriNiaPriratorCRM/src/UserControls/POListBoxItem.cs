using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace TelriNia.Prirator.CRM.UserControls
{
    /// <summary>
    /// Define the behavior
    /// when single or double click
    /// on ddlist item
    /// </summary>
    public class POListBox : ListBox
    {
        public static readonly DependencyProperty CheckBoxItemsVisibilityProperty = DependencyProperty.Register("CheckBoxItemsVisibility", typeof(Visibility), typeof(POListBox), new PropertyMetadata(Visibility.Collapsed));

        public POListBox()
            : base()
        {
            this.DefaultStyleKey = typeof(POListBox);

        }

        #region Override Methods
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
        }


        protected override DependencyObject GetContainerForItemOverride()
        {

            POListBoxItem defaultItem = new POListBoxItem(this);

            // Without an ItemContainerStyle the item still takes its checkbox visibility from the
            // constructor, which reads it from the list box.
            if (this.ItemContainerStyle != null)
            {
                defaultItem.Style = this.ItemContainerStyle;
                defaultItem.CheckBoxVisibility = CheckBoxItemsVisibility;
            }
            return defaultItem;
        }
        #endregion Override Methods


        #region CheckBoxItemsVisibilityProperty
        /// <summary>
        /// Sets the visibility of Checkbox column
        /// </summary>
        public Visibility CheckBoxItemsVisibility
        {
            get { return (Visibility)GetValue(CheckBoxItemsVisibilityProperty); }
            set { SetValue(CheckBoxItemsVisibilityProperty, value); }
        }
        #endregion
    }

    public class POListBoxItem : ListBoxItem
    {
        private POListBox _CustomListBox;

        bool _AlreadyClicked = false;
        public POListBoxItem()
            : base()
        {
            this.DefaultStyleKey = typeof(POListBoxItem);
        }
        public POListBoxItem(POListBox customListBox)
            : base()
        {
            this._AlreadyClicked = false;
            this.DefaultStyleKey = typeof(POListBoxItem);
            _CustomListBox = customListBox;
            // Copied once on creation, so later changes to CheckBoxItemsVisibility do not reach
            // containers that already exist.
            CheckBoxVisibility = _CustomListBox.CheckBoxItemsVisibility;
        }

        #region DependencyProperties
        /// <summary>
        /// Dependency Property
        /// </summary>
        public static readonly DependencyProperty CheckBoxVisibilityProperty = DependencyProperty.Register("CheckBoxVisibility", typeof(Visibility), typeof(POListBoxItem), new PropertyMetadata(Visibility.Collapsed));

        /// <summary>
        /// Gets or sets the CheckBoxVisibility property. This dependency property 
        /// indicates the visibility of the items' CheckBox.
        /// </summary>
        public Visibility CheckBoxVisibility
        {
            get { return (Visibility)GetValue(CheckBoxVisibilityProperty); }
            set { SetValue(CheckBoxVisibilityProperty, value); }
        }
        #endregion

        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);
            _AlreadyClicked = false;
        }

        /// <summary>
        /// Every second click and release on the item deselects it
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Clicks alternate: odd clicks leave the selection to the base class, even clicks
            // deselect. The count is per item and is reset whenever the item is deselected.
            if (!_AlreadyClicked)
            {
                _AlreadyClicked = !_AlreadyClicked;
            }
            else
            {
                _AlreadyClicked = !_AlreadyClicked;
                // Runs after the base handler, so the deselect wins over any selection that
                // handler made.
                if (IsSelected)
                    IsSelected = !IsSelected;
            }

        }
    }
}
