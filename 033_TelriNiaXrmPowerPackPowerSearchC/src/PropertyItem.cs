/*
 * Holds one server attribute for editing: its id, name, current and previous value, description,
 * and whether its text box is enabled. Value starts as an empty string, and its setter notifies
 * listeners through RaisePropertyChanged; IsTextBoxEnabled does the same. Id, Name, OldValue and
 * Description change without notifying. OptionSetValue gives list controls a second view of Value:
 * it reads Value directly and writes through Value's setter.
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

    /// <summary>
    /// Серверные атрибуты.
    /// </summary>
    public class PropertyItem : INotifyPropertyChanged
    {
        #region Закрытые члены

        public event PropertyChangedEventHandler PropertyChanged;

        Guid _id;

        string _name;

        string _value;

        string _oldValue;

        string _description;

        /// <summary>
        /// This starts as true, so a new item's text box is enabled until it is set otherwise.
        /// </summary>
        bool _isTextBoxEnabled = true;

        #endregion

        public PropertyItem()
        {
            // Value starts as an empty string rather than null, so OptionSetValue and bindings
            // read "" for a new item.
            _value = string.Empty;
        }

        /// <summary>
        /// Идентификатор атрибута.
        /// </summary>
        public Guid Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Имя атрибута.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Значение атрибута.
        /// </summary>
        public string Value
        {
            get { return _value; }
            set 
            {
                _value = value;
                RaisePropertyChanged("Value"); 
            }
        }

        /// <summary>
        /// Старое значение атрибута.
        /// </summary>
        public string OldValue
        {
            get { return _oldValue; }
            set { _oldValue = value; }
        }

        /// <summary>
        /// Описание атрибута.
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        /// <summary>
        /// Доступность отображения элемента управления или ListBox.
        /// </summary>
        public bool IsTextBoxEnabled
        {
            get { return _isTextBoxEnabled; }
            set 
            { 
                _isTextBoxEnabled = value;
                RaisePropertyChanged("IsTextBoxEnabled"); 
            }
        }

        /// <summary>
        /// Значение опции для списка контролов ListBox.
        /// </summary>
        public string OptionSetValue
        {
            get
            {
                return Value;
            }
            set
            {
                // Null or empty input is ignored and the previous Value is kept. For example,
                // setting "" when Value is "5" leaves "5" and raises no event. Non-empty input
                // goes through Value's setter, which raises PropertyChanged for "Value" only, not
                // for "OptionSetValue".
                if (!string.IsNullOrEmpty(value))
                    Value = value;
            }
        }


        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));

        }
    }
}
