using System.ComponentModel;

namespace DynamixCRM.DataObjects.ReadingPane
{
    /// <summary>
    /// One attribute of a reading pane: its logical and schema name, its display name and the label shown before its
    /// value. Each change is reported, so a pane that lists it re-measures its labels.
    /// </summary>
    public class RPAttribute : INotifyPropertyChanged
    {
        private string _name;
        private string _schemaName;
        private string _displayName;
        private string _label;
        private string _image;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("Name"); }
        }

        public string SchemaName
        {
            get { return _schemaName; }
            set { _schemaName = value; OnPropertyChanged("SchemaName"); }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; OnPropertyChanged("DisplayName"); }
        }

        public string Label
        {
            get { return _label; }
            set { _label = value; OnPropertyChanged("Label"); }
        }

        /// <summary>
        /// The address of the icon shown beside the attribute in a list of attributes.
        /// </summary>
        public string Image
        {
            get { return _image; }
            set { _image = value; OnPropertyChanged("Image"); }
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
