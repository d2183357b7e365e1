/*
 * Holds the metadata for one entity (type code, names, image, read privilege id, attributes and
 * one-to-many relationships) and can tell bound views that a property changed.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models
{
    public class EntityMeta : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties

        public int ObjectTypeCode { get; set; }
        public bool HasActivities { get; set; }
        public bool HasNotes { get; set; }
        public bool WithStateCode { get; set; }

        public string LogicalName { get; set; }
        public string DisplayName { get; set; }
        public string ImageUrl { get; set; }
        public Guid PrivilegeReadId { get; set; }

        public List<AttributeMeta> Attributes { get; set; }
        public List<OneToManyRelationshipMeta> OneToManyRelationships { get; set; }
        #endregion

        /// <summary>
        /// The auto-properties raise no notification themselves, so code that changes one must call
        /// this with its name for bindings to refresh; nothing happens when no handler is attached.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

    }
}
