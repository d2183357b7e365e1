/*
 * Lets a user show and upload one image, picked with the Add button's file dialog or dropped onto
 * the template's border, while the Delete button clears it and LoadImage shows one given as base64
 * text. For a picked or dropped file, GetImage builds an Image sized to the border, then
 * uploadFile opens an asynchronous write to UploadServiceURL with the escaped file name as the
 * query. StartUpload then copies the file in 4096-byte chunks while updating the percentage
 * properties. Visual states go to OnStartUpload and OnFinishedUpload around an upload, and switch
 * between Normal and MouseOver on mouse or drag enter and leave. Parts are found only in
 * OnApplyTemplate, so the handlers and LoadImage rely on the template being applied first.
 */
using System;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelriNia.Prirator.CRM.UserControls
{
    [TemplateVisualState(Name = "MouseOver", GroupName = "DefaultStates")]
    [TemplateVisualState(Name = "DragOut", GroupName = "DefaultStates")]
    [TemplateVisualState(Name = "OnStartUpload", GroupName = "DefaultStates")]
    [TemplateVisualState(Name = "Normal", GroupName = "DefaultStates")]
    [TemplateVisualState(Name = "Finished", GroupName = "DefaultStates")]
    [TemplatePart(Name = "PART_imgBorder", Type = typeof(Border))]
    [TemplateVisualState(Name = "OnError", GroupName = "DefaultStates")]
    [TemplateVisualState(Name = "OnFinishedUpload", GroupName = "DefaultStates")]
    [TemplateVisualState(Name = "DragOver", GroupName = "DefaultStates")]
    [TemplatePart(Name = "PART_AddButton", Type = typeof(Button))]
    [TemplatePart(Name = "PART_DeleteButton", Type = typeof(Button))]
    public class PhotoControl : Control
    {
        public static readonly DependencyProperty DragAndDropTextVisibilityProperty = DependencyProperty.Register("DragAndDropTextVisibility", typeof(Visibility), typeof(PhotoControl), new PropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty DragOverBackgroundProperty = DependencyProperty.Register("DragOverBackground", typeof(Brush), typeof(PhotoControl), new PropertyMetadata(new SolidColorBrush(Colors.Transparent)));
        /// <summary>
        /// This string feeds only the Add dialog's filter; dropped files are checked against the
        /// fixed list in IsAcceptableExtension instead.
        /// </summary>
        public static readonly DependencyProperty AcceptedFileExtensionsProperty = DependencyProperty.Register("AcceptedFileExtensions", typeof(string), typeof(PhotoControl), new PropertyMetadata("*.png;*.jpg;*.gif;*.jpeg"));
        /// <summary>
        /// During a copy it holds whole numbers from the integer division in StartUpload, ending at
        /// 100 for a non-empty file.
        /// </summary>
        public static readonly DependencyProperty UploadPercentageCompleteProperty = DependencyProperty.Register("UploadPercentageComplete", typeof(double), typeof(PhotoControl), new PropertyMetadata(0.0));
        public static readonly DependencyProperty UploadPercentageTextProperty = DependencyProperty.Register("UploadPercentageText", typeof(string), typeof(PhotoControl), new PropertyMetadata(string.Empty));
        /// <summary>
        /// uploadFile replaces any query on this address with the filename parameter.
        /// </summary>
        public static readonly DependencyProperty UploadServiceURLProperty = DependencyProperty.Register("UploadServiceURL", typeof(string), typeof(PhotoControl), new PropertyMetadata("/TelriNia.Prirator.CRM.Web;component/NativeUpload.ashx"));
        /// <summary>
        /// Set only in OnApplyTemplate; every shown image is placed as this border's single child.
        /// </summary>
        private Border _imgBorder;
        /// <summary>
        /// The image currently shown; SizeChanged resizes it, and Delete leaves this field set even
        /// after the border is cleared.
        /// </summary>
        private Image _img;
        private Button _btnAdd;
        private Button _btnDelete;
        private void uploadFile(FileInfo file)
        {

            // This stream stays open until the write callback closes it after the copy.
            Stream readFileStream = file.OpenRead();
            string filename = file.Name;

            // The upload address comes from UploadServiceURL.
            UriBuilder builder = new UriBuilder(UploadServiceURL);
            // The file name is escaped, so "&" or "#" in it stays part of the name.
            builder.Query = string.Format("filename={0}", Uri.EscapeDataString(filename));

            // The state is entered before the request is opened, so it shows while the connection
            // is pending.
            ChangeVisualState(this, "OnStartUpload", true);
            WebClient wclient = new WebClient();
            // The copy runs only once the request stream is ready, and both streams are closed
            // after StartUpload returns.
            wclient.OpenWriteCompleted += new OpenWriteCompletedEventHandler(delegate(object o, OpenWriteCompletedEventArgs eOpenWrite)
            {
                this.StartUpload(readFileStream, eOpenWrite.Result);
                eOpenWrite.Result.Close();
                readFileStream.Close();
            });
            wclient.OpenWriteAsync(builder.Uri);
        }
        private void StartUpload(Stream fileToUpload, Stream requestStream)
        {

            // Each pass writes only bytesRead bytes, so a short last chunk is sent without
            // padding.
            Byte[] buffer = new Byte[4096];
            int bytesRead;
            long totalBytesRead = 0;
            // Read returns 0 at end of file; an empty file never enters the loop, so there is no
            // division by its zero Length and the percentage keeps its earlier value.
            while ((bytesRead = fileToUpload.Read(buffer, 0, buffer.Length)) != 0)
            {
                totalBytesRead += bytesRead;
                // Percentage of the bytes read so far; e.g. a 5000-byte file shows 81 after the
                // first chunk and 100 after the second.
                UploadPercentageComplete = ((totalBytesRead * 100) / fileToUpload.Length);
                // The text shows a whole-number percentage, since the integer division above
                // leaves no fraction.
                UploadPercentageText = @"Traitement " + (UploadPercentageComplete).ToString() + "%";
                requestStream.Write(buffer, 0, bytesRead);
            }

            // We're done!
            ChangeVisualState(this, "OnFinishedUpload", true);
        }
        /// <summary>
        /// Mouse and size handlers are wired on the control itself here; template parts are hooked
        /// later in OnApplyTemplate.
        /// </summary>
        public PhotoControl()
            : base()
        {
            this.DefaultStyleKey = typeof(PhotoControl);
            this.SizeChanged += new SizeChangedEventHandler(PhotoControl_SizeChanged);
            this.MouseEnter += new MouseEventHandler(PhotoControl_MouseEnter);
            this.MouseLeave += new MouseEventHandler(PhotoControl_MouseLeave);
            this.AllowDrop = true;
        }

        void PhotoControl_MouseLeave(object sender, MouseEventArgs e)
        {
            ChangeVisualState(this, "Normal", true);
        }

        void PhotoControl_MouseEnter(object sender, MouseEventArgs e)
        {
            ChangeVisualState(this, "MouseOver", true);
        }

        void PhotoControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Before any image is shown _img is null and nothing happens; afterwards the image is
            // kept one pixel narrower than the border, while GetImage and LoadImage start it two
            // pixels narrower.
            if (_img != null)
                _img.Width = _imgBorder.ActualWidth - 1;

        }
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Hook DropTarget (the Border in the ControlTemplate)
            if (GetTemplateChild("PART_imgBorder") != null)
            {
                _imgBorder = GetTemplateChild("PART_imgBorder") as Border;
                _imgBorder.AllowDrop = true;
                // Drop does the work; DragEnter and DragLeave only switch between MouseOver and
                // Normal, the same states the mouse handlers use.
                _imgBorder.Drop += new DragEventHandler(_imgBorder_Drop);
                _imgBorder.DragEnter += new DragEventHandler(_imgBorder_DragEnter);
                _imgBorder.DragLeave += new DragEventHandler(_imgBorder_DragLeave);
            }

            // Hook Add Button (the Button in the ControlTemplate)
            if (GetTemplateChild("PART_AddButton") != null)
            {
                _btnAdd = GetTemplateChild("PART_AddButton") as Button;
                _btnAdd.Click += new RoutedEventHandler(_btnAdd_Click);
            }

            // Hook Delete Button (the Button in the ControlTemplate)
            if (GetTemplateChild("PART_DeleteButton") != null)
            {
                _btnDelete = GetTemplateChild("PART_DeleteButton") as Button;
                _btnDelete.Click += new RoutedEventHandler(_btnDelete_Click);
            }
        }

        private void _btnDelete_Click(object sender, RoutedEventArgs e)
        {
            // Only the view is cleared: no request is sent, and the hint text comes back.
            _imgBorder.Child = null;
            DragAndDropTextVisibility = System.Windows.Visibility.Visible;
        }
        private void _btnAdd_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            // The part after the bar is the pattern list, so with the default the dialog shows
            // *.png;*.jpg;*.gif;*.jpeg files.
            fileDialog.Filter = "Fichiers;" + AcceptedFileExtensions.Replace(";", ";*.") + "|" + AcceptedFileExtensions;
            fileDialog.FilterIndex = 1;
            fileDialog.Multiselect = false;

            // ShowDialog gives a nullable bool, so only an explicit true goes on; with Multiselect
            // off, File is the single chosen file.
            bool? userClickedOK = fileDialog.ShowDialog();

            // Process open file dialog box results
            if (userClickedOK == true)
            {
                // Open document
                _img = GetImage(fileDialog.File);
                // The preview is placed and the hint text hidden before the upload starts, as in
                // the Drop path.
                _imgBorder.Child = _img;
                DragAndDropTextVisibility = System.Windows.Visibility.Collapsed;
                uploadFile(fileDialog.File);
            }
        }

        #region DragOver / DragEnter / DragLeave

        void _imgBorder_DragLeave(object sender, DragEventArgs e)
        {
            ChangeVisualState(this, "Normal", true);
        }
        void _imgBorder_DragEnter(object sender, DragEventArgs e)
        {
            ChangeVisualState(this, "MouseOver", true);
        }
        #endregion
        #region Drop

        /// <summary>
        /// Only a single file with one of the four listed extensions is shown and uploaded; several
        /// files or any other extension only bring up a message box.
        /// </summary>
        void _imgBorder_Drop(object sender, DragEventArgs e)
        {
            // The as-cast gives null if the drop is not a file list; such a drop is ignored.
            FileInfo[] droppedData = e.Data.GetData(DataFormats.FileDrop) as FileInfo[];
            if (droppedData == null)
                return;
            if (droppedData.Length == 1)
            {
                FileInfo fi = droppedData[0];
                if (IsAcceptableExtension(fi.Extension))
                {
                    _img = GetImage(fi);
                    _imgBorder.Child = _img;
                    DragAndDropTextVisibility = System.Windows.Visibility.Collapsed;
                    uploadFile(fi);
                }
                else
                {
                    MessageBoxResult result = MessageBox.Show(@"Seulement les images sont suppoortées", @"Picture Drag and drop", MessageBoxButton.OK);
                }
            }
            else
            {
                MessageBoxResult result = MessageBox.Show(@"Seulement une image à la fois", @"Picture Drag and drop", MessageBoxButton.OK);
            }
        }
        #endregion

        private bool IsAcceptableExtension(string ext)
        {
            // Trim and ToLower make the match ignore surrounding spaces and case, so ".JPG"
            // passes; anything outside the four cases returns false.
            switch(  ext.Trim().ToLower())
            {
                case ".jpeg":
                case ".jpg":
                case ".gif":
                case ".png":
                    return true;  
            }
            return false;
        }

        private Image GetImage(FileInfo file)
        {
            // GetImage opens its own read stream, separate from the one uploadFile opens for the
            // same file.
            using (FileStream fs = file.OpenRead())
            {
                BitmapImage img = new BitmapImage();
                img.SetSource(fs);
                Image returnedImage = new Image();
                returnedImage.Source = img;
                // Two pixels under the border width plus a one-pixel margin on each side fills it
                // exactly; a 200-wide border gives a 198-wide image.
                returnedImage.Width = _imgBorder.ActualWidth-2;
                returnedImage.Margin = new Thickness(1);
                return returnedImage;
            }

        }

        public Visibility DragAndDropTextVisibility
        {
            get { return (Visibility)GetValue(DragAndDropTextVisibilityProperty); }
            set { SetValue(DragAndDropTextVisibilityProperty, value); }
        }

        public Brush DragOverBackground
        {
            get { return (Brush)GetValue(DragOverBackgroundProperty); }
            set { SetValue(DragOverBackgroundProperty, value); }
        }

        public string AcceptedFileExtensions
        {
            get { return (string)GetValue(AcceptedFileExtensionsProperty); }
            set { SetValue(AcceptedFileExtensionsProperty, value); }
        }

        public double UploadPercentageComplete
        {
            get { return (double)GetValue(UploadPercentageCompleteProperty); }
            set { SetValue(UploadPercentageCompleteProperty, value); }
        }
        public string UploadPercentageText
        {
            get { return (string)GetValue(UploadPercentageTextProperty); }
            set { SetValue(UploadPercentageTextProperty, value); }
        }

        public string UploadServiceURL
        {
            get { return (string)GetValue(UploadServiceURLProperty); }
            set { SetValue(UploadServiceURLProperty, value); }
        }

        private void ChangeVisualState(Control control, string state, bool useTransitions)
        {
            // GoToState returns false and changes nothing when the template has no state with that
            // name.
            VisualStateManager.GoToState(control, state, useTransitions);
        }

        /// <summary>
        /// Shows an image given as base64 text without uploading it; invalid base64 makes
        /// FromBase64String throw before the view changes.
        /// </summary>
        public void LoadImage(string imgBinary)
        {
           
            byte[] imgByte = System.Convert.FromBase64String(imgBinary);
            MemoryStream imageStream = new MemoryStream(imgByte);
            BitmapImage imageSource = new BitmapImage();
            imageSource.SetSource(imageStream);
            _img = new Image();
            _img.Source = imageSource;
            _img.Width = _imgBorder.ActualWidth - 2;
            _img.Margin = new Thickness(1);
            _imgBorder.Child =_img;
            // Hiding the hint text matches the Add and Drop paths, so the border shows the image
            // alone.
            DragAndDropTextVisibility = System.Windows.Visibility.Collapsed;
            imageStream.Close();
        }
        
    }
}
