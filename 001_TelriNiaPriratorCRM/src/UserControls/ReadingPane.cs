/*
 * A left-expanding Expander whose look comes from the style keyed by its own type. It exposes
 * dependency properties for the template to bind to: a subject line, a regarding object with a
 * title, an attribute list with an item template, and a label width. When the template is applied,
 * the part named "RegardingButton" is wired so that a click raises OnHyperlinkClick with the
 * current Regarding value. That wiring happens only in OnApplyTemplate, so the event can fire only
 * once a template holding that part is applied.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Collections;

namespace TelriNia.Prirator.CRM.UserControls
{
    public class ReadingPane : Expander
    {
        #region Private Variables
        private ItemsControl _attributesItemsControl;
        private ContentControl _contentControl;
        private HyperlinkButton _hpButton;
        #endregion

        #region Contructor(s)
        public ReadingPane()
        {
            // Makes the framework look up the default style keyed by ReadingPane rather than the
            // one for Expander, so that style supplies the template and the named parts.
            this.DefaultStyleKey = typeof(ReadingPane);

            this.Loaded += new RoutedEventHandler(ReadingPane_Loaded);

            // Set as a local value in the constructor, so the pane opens sideways to the left
            // unless a caller sets the property later.
            this.ExpandDirection = ExpandDirection.Left;
            this.Expanded += new RoutedEventHandler(ReadingPane_Expanded);
            this.Collapsed += new RoutedEventHandler(ReadingPane_Collapsed);

        }
        #endregion

        #region DependencyProperties(s)

        /// <summary>
        /// Until a value is set, the template shows the literal text "Subject".
        /// </summary>
        public static readonly DependencyProperty SubjectProperty =
            DependencyProperty.Register(
                "Subject", 
                typeof(string), 
                typeof(ReadingPane), 
                new PropertyMetadata("Subject"));
  
        /// <summary>
        /// The object handed to OnHyperlinkClick subscribers; it stays null until a caller sets it.
        /// </summary>
        public static readonly DependencyProperty RegardingProperty =
            DependencyProperty.Register(
                "Regarding", 
                typeof(object), 
                typeof(ReadingPane), 
                new PropertyMetadata(null));

        public static readonly DependencyProperty RegardingTitleProperty =
            DependencyProperty.Register(
                "RegardingTitle", 
                typeof(string), 
                typeof(ReadingPane), 
                new PropertyMetadata("Details"));

        /// <summary>
        /// No change callback is registered, so the list shows only where the template binds it to
        /// its items control.
        /// </summary>
        public static readonly DependencyProperty AttributesItemsSourceProperty =
            DependencyProperty.Register(
                "AttributesItemsSource", 
                typeof(IEnumerable), 
                typeof(ReadingPane), 
                new PropertyMetadata(null));

        public static readonly DependencyProperty AttributeTemplateProperty =
            DependencyProperty.Register(
                "AttributeTemplate", 
                typeof(DataTemplate), 
                typeof(ReadingPane), 
                new PropertyMetadata(null));

        /// <summary>
        /// Uses GridLength, the type of a grid column width; the default is an absolute width of 10
        /// pixels.
        /// </summary>
        public static readonly DependencyProperty MaxLabelWidthProperty =
            DependencyProperty.Register(
                "MaxLabelWidth", 
                typeof(GridLength), 
                typeof(ReadingPane), 
                new PropertyMetadata(new GridLength(10)));
        #endregion

        #region Event(s)
        /// <summary>
        /// Subscribers receive the Regarding value read at the moment of the click.
        /// </summary>
        public delegate void OnHyperlinkClickDelegate(object Regarding);

        public event OnHyperlinkClickDelegate OnHyperlinkClick;
        #endregion

        #region Event Handler(s)
        void ReadingPane_Collapsed(object sender, RoutedEventArgs e)
        {

        }

        void ReadingPane_Expanded(object sender, RoutedEventArgs e)
        {
          
        }

        void ReadingPane_Loaded(object sender, RoutedEventArgs e)
        {
         
        }
        #endregion


        #region Overrides
        /// <summary>
        /// The base template is applied first, then named parts are looked up; a missing part
        /// leaves its field as it was.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (GetTemplateChild("AttributesItemsControl") != null)
            {
                _attributesItemsControl =
                    GetTemplateChild("AttributesItemsControl") as ItemsControl;

            }

            if (GetTemplateChild("RegardingButton") != null)
            {
                _hpButton = GetTemplateChild("RegardingButton") as HyperlinkButton;
                // Each template application hooks the button found at that point, so a re-applied
                // template wires its own new button.
                _hpButton.Click += new RoutedEventHandler(_hpButton_Click);
            }
        }
        #endregion

        void _hpButton_Click(object sender, RoutedEventArgs e)
        {
            // With no subscribers the click does nothing; otherwise the handler passes Regarding
            // as it stands now.
            if (OnHyperlinkClick != null)
                OnHyperlinkClick(Regarding);

        }

        #region InterfaceImplementation



        /// <summary>
        /// These wrappers only forward to GetValue and SetValue; bindings and styles reach the
        /// dependency properties directly.
        /// </summary>
        public string Subject
        {
            get { return (string)GetValue(SubjectProperty); }
            set { SetValue(SubjectProperty, value); }
        }


        public object Regarding
        {
            get { return GetValue(RegardingProperty); }
            set { SetValue(RegardingProperty, value); }
        }

        public string RegardingTitle
        {
            get { return (string)GetValue(RegardingTitleProperty); }
            set { SetValue(RegardingTitleProperty, value); }
        }

        public IEnumerable AttributesItemsSource
        {
            get { return (IEnumerable)GetValue(AttributesItemsSourceProperty); }
            set { SetValue(AttributesItemsSourceProperty, value); }
        }
        public DataTemplate AttributeTemplate
        {
            get { return (DataTemplate)GetValue(AttributeTemplateProperty); }
            set { SetValue(AttributeTemplateProperty, value); }
        }

        public GridLength MaxLabelWidth
        {
            get { return (GridLength)GetValue(MaxLabelWidthProperty); }
            set { SetValue(MaxLabelWidthProperty, value); }
        }
        #endregion

    }

}
