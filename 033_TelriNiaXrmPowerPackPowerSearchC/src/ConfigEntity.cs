/*
 * Holds one entity's settings for the search configuration: a state-code flag, a numeric type
 * code, three names and an icon image. The DisplayName, Name, SchemaName and Image setters store
 * the new value and then call RaisePropertyChanged with the property's name, so bound views
 * refresh. The WithStateCode and TypeCode setters only store the value and notify no one. No
 * setter compares the old and new values, so assigning the same value again still raises the
 * event.
 */
namespace TelriNia.Xrm.PowerPack.PowerSearchConfiguration 
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Media.Animation;
    using System.ComponentModel;
    using System.Windows.Browser;
    using System.Windows.Controls.Primitives;
    using System.Linq.Expressions;
    using ImageTools;
    using ImageTools.IO;
    using ImageTools.IO.Png;

    public class ConfigEntity : INotifyPropertyChanged
    {
        bool _withStateCode;

        int _typeCode;

        string _name;

        string _displayName;

        string _schemaName;

        ExtendedImage _image;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Есть ли у сущности атрибут statecode.
        /// </summary>
        public bool WithStateCode
        {
            get
            {
                return _withStateCode;
            }
            // This setter raises no PropertyChanged, so a view already bound to WithStateCode does
            // not see later changes.
            set
            {
                _withStateCode = value;
            }
        }

        /// <summary>
        /// Тип сущности
        /// </summary>
        public int TypeCode
        {
            get
            {
                return _typeCode;
            }
            set
            {
                _typeCode = value;
            }
        }

        /// <summary>
        /// Отображаемое имя сущности
        /// </summary>
        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                // The field is assigned before the event, so handlers that read DisplayName during
                // the event see the new value.
                _displayName = value;
                RaisePropertyChanged("DisplayName");
            }
        }        

        /// <summary>
        /// Имя сущности
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        /// Dynamics schema name
        /// </summary>
        public string SchemaName
        {
            get
            {
                return _schemaName;
            }
            set
            {
                _schemaName = value;
                RaisePropertyChanged("SchemaName");
            }
        }

        /// <summary>
        /// Иконка сущности
        /// </summary>
        public ExtendedImage Image
        {
            get
            {
                return _image;
            }
            set
            {
                _image = value;
                RaisePropertyChanged("Image");
            }
        }

        /// <summary>
        /// This method is public, so outside code can request a refresh for any property name. The
        /// null check skips raising when no handler is attached, so the setters also work on an
        /// object that nothing is bound to yet.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
