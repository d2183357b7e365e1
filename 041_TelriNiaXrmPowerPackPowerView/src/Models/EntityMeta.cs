/*
 * Holds metadata for one entity type (type code, flags, names, image, mapping text and a
 * read-privilege id) and offers a change event that callers raise by hand.
 */
using System.ComponentModel;
using System;

namespace TelriNia.Xrm.PowerPack.PowerView.Models
{
    public class EntityMeta : INotifyPropertyChanged
    {
        public EntityMeta()
        {
        }

        public int ObjectTypeCode { get; set; }
        public bool IsActivity { get; set; }
        public bool WithStateCode { get; set; }
        public string LogicalName { get; set; }
        public string DisplayName { get; set; }
        public string ImageUrl { get; set; }
        public string MappingName { get; set; }
        public string MappingDetail { get; set; }
        public Guid PrivilegeReadId { get; set; }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The setters are auto-implemented and raise nothing, so listeners hear of a change only
        /// when a caller passes the property name here.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            // With no subscribers the event field is null, and invoking it would throw.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
