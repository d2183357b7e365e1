/*
 * Configures a reading pane inside an Expander that opens to the left. It holds four template list
 * boxes (subject, regarding title, attributes, description), each wrapped in a
 * ListBoxDragDropTarget, plus a check box for AppendNote. OnApplyTemplate finds the named parts
 * and wires their drag, drop and check box events; until it runs, PopulatePane and the Items
 * properties see only null parts. AppendNote and the check box are kept in step in both
 * directions. Changes to the Attributes collection or its items' properties, and drops on the
 * attributes list, recompute MaxLabelWidth from the widest "Label:   " text.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls.Primitives;
using Microsoft.Windows;
using System.Collections;
using DynamixCRM.DataObjects.ReadingPane;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace TelriNia.Prirator.CRM.UserControls
{
  public class ReadingPaneConfig : Expander
  {

    // **** Variables
    private ListBox __lstSubject;
    /// <summary>
    /// Template parts filled in by OnApplyTemplate. Each stays null when the template has no part
    /// of that name, and PopulatePane and the Items properties check the list box fields for null
    /// before using them.
    /// </summary>
    private ListBoxDragDropTarget __lstddSubject;
    private ListBox __lstRegardingTitle;
    private ListBoxDragDropTarget __lstddRT;
    private ListBox __lstAttributes;
    private ListBoxDragDropTarget __lstddAttributes;
    private ListBox __lstDescription;
    private ListBoxDragDropTarget __lstddDescription;
    /// <summary>
    /// Mirrors AppendNote: ChangedValueAppendNote writes to it, and its Checked and Unchecked
    /// handlers write back to the property.
    /// </summary>
    private CheckBox __cbxAppendNote;

    public ReadingPaneConfig()
    {
      // Makes the control look up its default style, and so its template with the named parts, by
      // this type.
      this.DefaultStyleKey = typeof(ReadingPaneConfig);

      this.Loaded += new RoutedEventHandler(ReadingPaneConfig_Loaded);
      this.ExpandDirection = ExpandDirection.Left;
      this.AllowDrop = true;

      // Each instance gets its own collections. OnAttributesChangedChanged hooks the Attributes
      // collection assigned here and any collection assigned later.
      this.Subject = new ObservableCollection<RPAttribute>();
      this.RegardingTitle = new ObservableCollection<RPAttribute>();
      this.Description = new ObservableCollection<RPAttribute>();
      // Assigning Attributes runs OnAttributesChangedChanged. With this empty collection that
      // moves MaxLabelWidth from its default of 10 to 0 before construction ends.
      this.Attributes = new ObservableCollection<RPAttribute>();
    }

    /// <summary>
    /// Control Dependency Properties
    /// </summary>
    public static readonly DependencyProperty SubjectDataTemplateProperty = DependencyProperty.Register("SubjectDataTemplate", typeof(DataTemplate), typeof(ReadingPaneConfig), new PropertyMetadata(null));

    public static readonly DependencyProperty RegadingTitleDataTemplateProperty = DependencyProperty.Register("RegadingTitleDataTemplate", typeof(DataTemplate), typeof(ReadingPaneConfig), new PropertyMetadata(null));

    public static readonly DependencyProperty AttributesDataTemplateProperty = DependencyProperty.Register("AttributesDataTemplate", typeof(DataTemplate), typeof(ReadingPaneConfig), new PropertyMetadata(null));

    public static readonly DependencyProperty DescriptionDataTemplateProperty = DependencyProperty.Register("DescriptionDataTemplate", typeof(DataTemplate), typeof(ReadingPaneConfig), new PropertyMetadata(null));

    /// <summary>
    /// A change of value runs ChangedValueAppendNote; setting the value it already has does not.
    /// </summary>
    public static readonly DependencyProperty AppendNoteProperty = DependencyProperty.Register("AppendNote", typeof(bool), typeof(ReadingPaneConfig), new PropertyMetadata(false,new PropertyChangedCallback(ChangedValueAppendNote)));

    /// <summary>
    /// The default collection is created once, when the property is registered; the constructor
    /// gives each ReadingPaneConfig its own. The same holds for the other three collection
    /// properties.
    /// </summary>
    public static readonly DependencyProperty SubjectProperty = DependencyProperty.Register("Subject", typeof(ObservableCollection<RPAttribute>), typeof(ReadingPaneConfig), new PropertyMetadata(new ObservableCollection<RPAttribute>()));

    public static readonly DependencyProperty RegardingTitleProperty = DependencyProperty.Register("RegardingTitle", typeof(ObservableCollection<RPAttribute>), typeof(ReadingPaneConfig), new PropertyMetadata(new ObservableCollection<RPAttribute>()));

    /// <summary>
    /// Only Attributes has a change callback, so only its collection is watched for additions,
    /// removals and label changes.
    /// </summary>
    public static readonly DependencyProperty AttributesProperty = DependencyProperty.Register("Attributes", typeof(ObservableCollection<RPAttribute>), typeof(ReadingPaneConfig), new PropertyMetadata(new ObservableCollection<RPAttribute>() , new PropertyChangedCallback(OnAttributesChangedChanged)) );
    

    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register("Description", typeof(ObservableCollection<RPAttribute>), typeof(ReadingPaneConfig), new PropertyMetadata(new ObservableCollection<RPAttribute>()));

    /// <summary>
    /// Width of the attribute label column. The default of 10 is already replaced by 0 in the
    /// constructor.
    /// </summary>
    public static readonly DependencyProperty MaxLabelWidthProperty = DependencyProperty.Register("MaxLabelWidth", typeof(GridLength), typeof(ReadingPaneConfig), new PropertyMetadata(new GridLength(10)));

    /// <summary>
    /// Recomputes the width on any change to the watched collection, removals included. It
    /// subscribes to each added item so that a later property change on that item also triggers a
    /// recompute. Items already in a collection when it is assigned are not subscribed here.
    /// </summary>
    void Attributes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      MaxLabelWidthFromControls(Attributes);
      if (e.NewItems != null)
      {
        foreach (RPAttribute rpa in e.NewItems)
        {
          rpa.PropertyChanged += new PropertyChangedEventHandler(rpa_PropertyChanged);
        }
      }
    }

    void rpa_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      MaxLabelWidthFromControls(this.Attributes);
    }

    void ReadingPaneConfig_Loaded(object sender, RoutedEventArgs e)
    {
    }

    /// <summary>
    /// Each part is looked up by name and used only if found. All four drop targets share the
    /// Subject DragEnter and DragLeave handlers, which dim the target to 0.35 opacity while a drag
    /// is over it and restore it to 1. Only the Drop handler differs per list.
    /// </summary>
    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      if (this.GetTemplateChild("_lstSubject") != null)
      {
        __lstSubject = this.GetTemplateChild("_lstSubject") as ListBox;
      }
      if (this.GetTemplateChild("_lstddSubject") != null)
      {
        __lstddSubject = this.GetTemplateChild("_lstddSubject") as ListBoxDragDropTarget;
        __lstddSubject.Drop += new Microsoft.Windows.DragEventHandler(_lstddSubject_Drop);
        __lstddSubject.DragEnter += new Microsoft.Windows.DragEventHandler(_lstddSubject_DragEnter);
        __lstddSubject.DragLeave += new Microsoft.Windows.DragEventHandler(_lstddSubject_DragLeave);
      }
      if (this.GetTemplateChild("_lstRegardingTitle") != null)
      {
        __lstRegardingTitle = this.GetTemplateChild("_lstRegardingTitle") as ListBox;
      }
      if (this.GetTemplateChild("_lstddRT") != null)
      {
        __lstddRT = this.GetTemplateChild("_lstddRT") as ListBoxDragDropTarget;
        __lstddRT.Drop += new Microsoft.Windows.DragEventHandler(_lstddRT_Drop);
        __lstddRT.DragEnter += new Microsoft.Windows.DragEventHandler(_lstddSubject_DragEnter);
        __lstddRT.DragLeave += new Microsoft.Windows.DragEventHandler(_lstddSubject_DragLeave);
      }
      if (this.GetTemplateChild("_lstAttributes") != null)
      {
        __lstAttributes = this.GetTemplateChild("_lstAttributes") as ListBox;
      }
      if (this.GetTemplateChild("_lstddAttributes") != null)
      {
        __lstddAttributes = this.GetTemplateChild("_lstddAttributes") as ListBoxDragDropTarget;
        __lstddAttributes.Drop += new Microsoft.Windows.DragEventHandler(_lstddAttributes_Drop);
        __lstddAttributes.DragEnter += new Microsoft.Windows.DragEventHandler(_lstddSubject_DragEnter);
        __lstddAttributes.DragLeave += new Microsoft.Windows.DragEventHandler(_lstddSubject_DragLeave);
      }
      if (this.GetTemplateChild("_lstDescription") != null)
      {
        __lstDescription = this.GetTemplateChild("_lstDescription") as ListBox;
      }
      if (this.GetTemplateChild("_lstddDescription") != null)
      {
        __lstddDescription = this.GetTemplateChild("_lstddDescription") as ListBoxDragDropTarget;
        __lstddDescription.Drop += new Microsoft.Windows.DragEventHandler(_lstddDescription_Drop);
        __lstddDescription.DragEnter += new Microsoft.Windows.DragEventHandler(_lstddSubject_DragEnter);
        __lstddDescription.DragLeave += new Microsoft.Windows.DragEventHandler(_lstddSubject_DragLeave);
      }
      if (this.GetTemplateChild("_cbxAppendNote") != null)
      {
        __cbxAppendNote = this.GetTemplateChild("_cbxAppendNote") as CheckBox;
        // Copies the current AppendNote into the check box before the handlers are attached, so
        // this initial sync does not write back to the property.
        __cbxAppendNote.IsChecked = this.AppendNote;
        __cbxAppendNote.Checked += new RoutedEventHandler(_cbxAppendNote_Checked);
        __cbxAppendNote.Unchecked += new RoutedEventHandler(_cbxAppendNote_Unchecked);
      }
    }

    void _cbxAppendNote_Unchecked(object sender, RoutedEventArgs e)
    {
      this.AppendNote = false;
    }

    /// <summary>
    /// Writes the box state into AppendNote. ChangedValueAppendNote then sets IsChecked to the
    /// value it already has, which raises no new Checked event, so the round trip ends there.
    /// </summary>
    void _cbxAppendNote_Checked(object sender, RoutedEventArgs e)
    {
      this.AppendNote = true;
    }
    #region LstAttribute Drag Drop
    void _lstddSubject_DragLeave(object sender, Microsoft.Windows.DragEventArgs e)
    {
      ListBoxDragDropTarget dropTarget = (ListBoxDragDropTarget)sender;
      dropTarget.Opacity = 1;
    }

    /// <summary>
    /// Shared by all four drop targets; the sender is whichever target the drag entered.
    /// </summary>
    void _lstddSubject_DragEnter(object sender, Microsoft.Windows.DragEventArgs e)
    {
      ListBoxDragDropTarget dropTarget = (ListBoxDragDropTarget)sender;
      dropTarget.Opacity = .35;
    }
    #endregion
    #region PROPERTIES

    #region SubjectDataTemplate

    public DataTemplate SubjectDataTemplate
    {
      get
      {
        return GetValue(SubjectDataTemplateProperty) as DataTemplate;
      }
      set
      {
        SetValue(SubjectDataTemplateProperty, value);
      }
    }

    #endregion

    #region RegadingTitleDataTemplate

    public DataTemplate RegadingTitleDataTemplate
    {
      get
      {
        return GetValue(RegadingTitleDataTemplateProperty) as DataTemplate;
      }
      set
      {
        SetValue(RegadingTitleDataTemplateProperty, value);
      }
    }

    #endregion

    #region AttributesDataTemplate

    public DataTemplate AttributesDataTemplate
    {
      get
      {
        return GetValue(AttributesDataTemplateProperty) as DataTemplate;
      }
      set
      {
        SetValue(AttributesDataTemplateProperty, value);
      }
    }

    #endregion

    #region DescriptionDataTemplate

    public DataTemplate DescriptionDataTemplate
    {
      get
      {
        return GetValue(DescriptionDataTemplateProperty) as DataTemplate;
      }
      set
      {
        SetValue(DescriptionDataTemplateProperty, value);
      }
    }

    #endregion

    #region ItemsSubject

    /// <summary>
    /// Returns the live Items of the subject list, or null before the template is applied or when
    /// the template lacks the part. The other three Items properties follow the same rule for their
    /// lists.
    /// </summary>
    public ItemCollection ItemsSubject
    {
      get
      {
        if (__lstSubject != null)
          return __lstSubject.Items;
        return null;
      }
    }

    #endregion

    #region ItemsAttributes

    public ItemCollection ItemsAttributes
    {
      get
      {
        if (__lstAttributes != null)
          return __lstAttributes.Items;
        return null;
      }
    }

    #endregion

    #region ItemsRegardingItem

    public ItemCollection ItemsRegardingItem
    {
      get
      {
        if (__lstRegardingTitle != null)
          return __lstRegardingTitle.Items;
        return null;
      }
    }

    #endregion

    #region ItemsDescription

    public ItemCollection ItemsDescription
    {
      get
      {
        if (__lstDescription != null)
          return __lstDescription.Items;
        return null;
      }
    }
    #endregion

    #region AppendNote

    public bool AppendNote
    {
      get
      {
        return (bool)GetValue(AppendNoteProperty);
      }
      set
      {
        SetValue(AppendNoteProperty, value);
      }
    }

    #endregion

    /// <summary>
    /// Pushes a new AppendNote value into the check box when it exists. Before OnApplyTemplate the
    /// value lives only on the property, and OnApplyTemplate copies it into the box later.
    /// </summary>
    private static void ChangedValueAppendNote(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
      ReadingPaneConfig c = (ReadingPaneConfig)sender;
      if (c.__cbxAppendNote != null)
        c.__cbxAppendNote.IsChecked = (bool)e.NewValue;
    }

    #region methods

    /// <summary>
    /// Binds each slot to a whole sequence through ItemsSource. The label width is then recomputed
    /// from the attributes argument (and the Attributes property).
    /// </summary>
    public void PopulatePane(IEnumerable subject,IEnumerable attributes,IEnumerable regardinItem,IEnumerable description, bool appendNote)
    {
      // A slot whose list box part is missing is skipped, but AppendNote is set in every case.
      if (this.__lstSubject != null)
        this.__lstSubject.ItemsSource = subject;
      if (this.__lstAttributes != null)
      {
        this.__lstAttributes.ItemsSource = attributes;
        // When attributes is not an ObservableCollection<RPAttribute>, for example a List, the
        // width is computed from the Attributes property instead, so the labels of the bound
        // sequence are not measured.
        MaxLabelWidthFromControls(attributes as ObservableCollection<RPAttribute> ?? this.Attributes);
      }
      if (this.__lstRegardingTitle != null)
        this.__lstRegardingTitle.ItemsSource = regardinItem;
      if (this.__lstDescription != null)
        this.__lstDescription.ItemsSource = description;

      this.AppendNote = appendNote;

    }

     /// <summary>
     /// Shows subject, regardinItem and description each as the only item of its list by clearing
     /// Items and adding the object. Attributes is bound through ItemsSource and measured as in the
     /// other overload.
     /// </summary>
     public void PopulatePane(
      object subject,
      IEnumerable attributes,
      object regardinItem,
      object description, 
      bool appendNote)
    {
      if (this.__lstSubject != null)
      {
        this.__lstSubject.Items.Clear();
        this.__lstSubject.Items.Add(subject);
      }
      if (this.__lstAttributes != null)
      {
        this.__lstAttributes.ItemsSource = attributes;
        MaxLabelWidthFromControls(attributes as ObservableCollection<RPAttribute> ?? this.Attributes);
      }
      if (this.__lstRegardingTitle != null)
      {
        this.__lstRegardingTitle.Items.Clear();
        this.__lstRegardingTitle.Items.Add(regardinItem);
      }
      if (this.__lstDescription != null)
      {
        this.__lstDescription.Items.Clear();
        this.__lstDescription.Items.Add(description);

      }
      
      

      this.AppendNote = appendNote;

    }

     #endregion

     #region Subject Collection

     public ObservableCollection<RPAttribute> Subject
     {
       get
       {
         return (ObservableCollection<RPAttribute>)GetValue(SubjectProperty);
       }
       set
       {
         SetValue(SubjectProperty, value);
       }
     }

     /// <summary>
     /// If Subject is null it is first replaced by an empty collection. If it holds items, the one
     /// at index 0 is removed: [A, B] becomes [B], and [] stays []. The handler adds nothing
     /// itself. Resetting the opacity undoes the dimming from DragEnter.
     /// </summary>
     private void _lstddSubject_Drop(object sender, Microsoft.Windows.DragEventArgs e)
     {
       if (this.Subject == null)
         this.Subject = new System.Collections.ObjectModel.ObservableCollection<RPAttribute> { };

       if (this.Subject.Count > 0)
         this.Subject.RemoveAt(0);

       ListBoxDragDropTarget lstddSubject = (ListBoxDragDropTarget)sender;
       lstddSubject.Opacity = 1;
     }
     #endregion

     #region RegardingTitle collection

     public ObservableCollection<RPAttribute> RegardingTitle
     {
       get
       {
         return (ObservableCollection<RPAttribute>)GetValue(RegardingTitleProperty);
       }
       set
       {
         SetValue(RegardingTitleProperty, value);
       }
     }

     /// <summary>
     /// Same steps as _lstddSubject_Drop, applied to RegardingTitle.
     /// </summary>
     private void _lstddRT_Drop(object sender, Microsoft.Windows.DragEventArgs e)
     {
       if (this.RegardingTitle == null)
         this.RegardingTitle = new System.Collections.ObjectModel.ObservableCollection<RPAttribute> { };

       if (this.RegardingTitle.Count > 0)
         this.RegardingTitle.RemoveAt(0);

       ListBoxDragDropTarget lstddRT = (ListBoxDragDropTarget)sender;
       lstddRT.Opacity = 1;
     }
     #endregion

     #region Attributes Collection

     /// <summary>
     /// Assigning a new collection through this setter runs OnAttributesChangedChanged, which hooks
     /// the collection and recomputes the width.
     /// </summary>
     public ObservableCollection<RPAttribute> Attributes
     {
       get
       {
         return (ObservableCollection<RPAttribute>)GetValue(AttributesProperty);
       }
       set
       {
         SetValue(AttributesProperty, value);
       }
     }

     /// <summary>
     /// Hooks CollectionChanged on the newly assigned collection and then recomputes the width. A
     /// null assignment hooks nothing and sets the width to 0.
     /// </summary>
     private static void OnAttributesChangedChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
     {
       ReadingPaneConfig c = (ReadingPaneConfig)o;
       if (e.NewValue != null)
       {
         (e.NewValue as ObservableCollection<RPAttribute>).CollectionChanged += new NotifyCollectionChangedEventHandler(c.Attributes_CollectionChanged);
       }
       c.MaxLabelWidthFromControls(e.NewValue as ObservableCollection<RPAttribute>);
     }

     /// <summary>
     /// First recomputes from the Attributes collection. It then measures the dragged RPAttribute's
     /// label and only ever widens MaxLabelWidth: with a current width of 80 and a label measuring
     /// 120, the width becomes 120; with a label measuring 50, it stays 80.
     /// </summary>
     private void _lstddAttributes_Drop(object sender, Microsoft.Windows.DragEventArgs e)
     {
       if (this.Attributes == null)
         this.Attributes = new System.Collections.ObjectModel.ObservableCollection<RPAttribute> { };

       MaxLabelWidthFromControls(Attributes);
       // Any exception while reading the drag data or its Label is caught, so the opacity reset
       // below still runs.
       try
       {
         var label = ((RPAttribute)e.Data.GetData(typeof(RPAttribute))).Label;
         var text = new TextBlock();
         text.Text = label + ":   ";
         if (MaxLabelWidth.Value < text.ActualWidth)
           MaxLabelWidth = new GridLength(text.ActualWidth);
       }
       catch (Exception)
       { }
       ListBoxDragDropTarget lstddAttributes = (ListBoxDragDropTarget)sender;
       lstddAttributes.Opacity = 1;
     }

     /// <summary>
     /// Measures "Label:   " for each item of the argument and then of the Attributes property,
     /// reusing one TextBlock and keeping the largest ActualWidth. With label widths 40 and 65 the
     /// result is 65. When the argument is Attributes itself, every label is measured twice, which
     /// gives the same maximum. A null or empty argument leaves max at 0.
     /// </summary>
     private void MaxLabelWidthFromControls(ObservableCollection<RPAttribute> attributes)
     {
       double max = 0;
       if (attributes != null)
       {
         TextBlock tb = new TextBlock();
         for (int i = 0; i < attributes.Count; i++)
         {
           
           // The colon and three spaces are part of the measured text, so the column leaves a gap
           // after the longest label.
           tb.Text = attributes[i].Label + ":   ";
           if (max < tb.ActualWidth)
             max = tb.ActualWidth;
         }

         for (int i = 0; i < this.Attributes.Count; i++)
         {
           tb.Text = Attributes[i].Label + ":   ";
           if (max < tb.ActualWidth)
             max = tb.ActualWidth;
         }

       }
       // Written even when max is 0, so an empty or null collection collapses the column.
       this.MaxLabelWidth = new GridLength(max);
     }

     #endregion

     #region Description collection

     public ObservableCollection<RPAttribute> Description
     {
       get
       {
         return (ObservableCollection<RPAttribute>)GetValue(DescriptionProperty);
       }
       set
       {
         SetValue(DescriptionProperty, value);
       }
     }

     /// <summary>
     /// Same steps as _lstddSubject_Drop, applied to Description.
     /// </summary>
     private void _lstddDescription_Drop(object sender, Microsoft.Windows.DragEventArgs e)
     {
       if (this.Description == null)
         this.Description = new System.Collections.ObjectModel.ObservableCollection<RPAttribute> { };

       if (this.Description.Count > 0)
         this.Description.RemoveAt(0);

       ListBoxDragDropTarget lstddDescription = (ListBoxDragDropTarget)sender;
       lstddDescription.Opacity = 1;
     }
     #endregion



    #region MaxLabelWidth


     /// <summary>
     /// An absolute GridLength in pixels. In this class it is set only by MaxLabelWidthFromControls
     /// and the attributes drop handler.
     /// </summary>
     public GridLength MaxLabelWidth
     {
       get
       {
         return (GridLength)GetValue(MaxLabelWidthProperty);
       }
       set
       {
         SetValue(MaxLabelWidthProperty, value);
       }
     }


    #endregion

    #endregion
  }
}
