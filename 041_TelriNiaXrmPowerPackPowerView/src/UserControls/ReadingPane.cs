/*
 * A left-expanding panel that shows a subject line, a "regarding" link and a templated list of
 * attributes, with an HtmlHost area inside. Callers set the content through dependency properties,
 * which the control template binds to. When the template is applied, the control finds its named
 * parts. Expanding or collapsing the panel shows or hides the HtmlHost. Clicking the regarding
 * link raises OnHyperlinkClick with the current Regarding value.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Divelements.SilverlightTools;
namespace TelriNia.Xrm.PowerPack.PowerView.UserControls
{
	public class ReadingPane : Expander
	{
		public ReadingPane()
		{
			// Makes the control look up its default template by its own type instead of the base
			// Expander's.
			DefaultStyleKey = typeof(ReadingPane);
            this.Loaded += new RoutedEventHandler(ReadingPane_Loaded);
            // The pane opens toward the left.
            this.ExpandDirection = ExpandDirection.Left;
            this.Expanded += new RoutedEventHandler(ReadingPane_Expanded);
            this.Collapsed += new RoutedEventHandler(ReadingPane_Collapsed);
		}
                
		#region Properties
        

        /// <summary>
        /// The defaults "Subject", "Regarding" and a 10-pixel label width apply until a caller or
        /// binding sets a value.
        /// </summary>
        public static readonly DependencyProperty SubjectProperty = 
            DependencyProperty.Register("Subject", typeof(string), typeof(ReadingPane),
            new PropertyMetadata("Subject"));
        
        /// <summary>
        /// Stored as a plain object and handed unchanged to OnHyperlinkClick subscribers.
        /// </summary>
        public static readonly DependencyProperty RegardingProperty =
            DependencyProperty.Register("Regarding", typeof(object), typeof(ReadingPane),
            new PropertyMetadata(null));

        public static readonly DependencyProperty RegardingTitleProperty =
            DependencyProperty.Register("RegardingTitle", typeof(string), typeof(ReadingPane),
            new PropertyMetadata("Regarding"));

        public static readonly DependencyProperty AttributesItemsSourceProperty =
            DependencyProperty.Register("AttributesItemsSource", typeof(IEnumerable), typeof(ReadingPane),
            new PropertyMetadata(null));

        /// <summary>
        /// DataTemplate used by the template for each item in AttributesItemsSource.
        /// </summary>
        public static readonly DependencyProperty AttributeTemplateProperty =
            DependencyProperty.Register("AttributeTemplate", typeof(DataTemplate), typeof(ReadingPane),
            new PropertyMetadata(null));

        public static readonly DependencyProperty MaxLabelWidthProperty =
            DependencyProperty.Register("MaxLabelWidth", typeof(GridLength), typeof(ReadingPane),
            new PropertyMetadata(new GridLength(10)));

        
        #endregion

        #region Getters/Setters XamlProperties
        


        /// <summary>
        /// Represents the Subject Label in the top of the reading Pane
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
            get { return (IEnumerable)(GetValue(AttributesItemsSourceProperty)); }
            set { SetValue(AttributesItemsSourceProperty, value); }
        }

        public DataTemplate AttributeTemplate
        {
            get { return (DataTemplate)(GetValue(AttributeTemplateProperty)); }
            set { SetValue(AttributeTemplateProperty, value); }
        }

        public GridLength MaxLabelWidth
        {
            get { return (GridLength)(GetValue(MaxLabelWidthProperty)); }
            set { SetValue(MaxLabelWidthProperty, value); }
        }
        #endregion


        private ItemsControl m_itemsControl;
        
        private HyperlinkButton m_hpButton;
        private HtmlHost m_htmlHost;

        public event OnHyperlinkClickDelegate OnHyperlinkClick;
        public delegate void OnHyperlinkClickDelegate(object Regarding);

        /// <summary>
        /// m_htmlHost is assigned in OnApplyTemplate, so this relies on the template containing a
        /// part named "HtmlHost".
        /// </summary>
        private void ReadingPane_Collapsed(object sender, RoutedEventArgs e)
        {
            m_htmlHost.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Keeps the HtmlHost's visibility in step with the expanded state.
        /// </summary>
        private void ReadingPane_Expanded(object sender, RoutedEventArgs e)
        {
            m_htmlHost.Visibility = Visibility.Visible;
        }

        void ReadingPane_Loaded(object sender, RoutedEventArgs e)
        {
        }

        
        /// <summary>
        /// Template parts are looked up by name. The items control and the hyperlink are only
        /// assigned when a part with that name exists.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            if (GetTemplateChild("AttributesItemsControl") != null)
            {
                m_itemsControl = GetTemplateChild("AttributesItemsControl") as ItemsControl;
            }

            m_htmlHost = GetTemplateChild("HtmlHost") as HtmlHost;

            if (GetTemplateChild("RegardingHyperLinkButton") != null)
            {
                m_hpButton = GetTemplateChild("RegardingHyperLinkButton") as HyperlinkButton;
                // The click handler is attached to the HyperlinkButton found in the current
                // template.
                m_hpButton.Click += new RoutedEventHandler(_hpButton_Click);
            }

        }

        void _hpButton_Click(object sender, RoutedEventArgs e)
        {

            // With no subscribers a click does nothing. Regarding is read at click time, so the
            // value passed is the one current at the moment of the click.
            if(OnHyperlinkClick != null)
                OnHyperlinkClick(Regarding);
        }
	}
}
