/*
 * Holds the display settings chosen for one entity: which entity it is, which attributes supply
 * its name and detail text, and whether notes and rolled-up activities are included. It implements
 * INotifyPropertyChanged, but only NameAttribute and DetailAttribute raise change events; the
 * other setters store their value without notifying anyone.
 */
using System.ComponentModel;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models
{
    public class EntityConfig : INotifyPropertyChanged
    {
        private AttributeMeta _nameAttribute;
        private AttributeMeta _detailAttribute;
        /// <summary>
        /// Null until a listener subscribes, so RaisePropertyChanged checks it before invoking.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        private bool _includeNotes;
        private bool _rollupActivities;
        private EntityMeta _entity;

        public EntityConfig()
        {
        }

        public bool IncludeNotes
        {
            get { return this._includeNotes; }
            set
            {
                this._includeNotes = value;
            }
        }

        public bool RollupActivities
        {
            get { return this._rollupActivities; }
            set
            {
                this._rollupActivities = value;
            }
        }

        public EntityMeta Entity
        {
            get { return this._entity; }
            set
            {
                this._entity = value;
            }
        }

        public AttributeMeta NameAttribute
        {
            get { return this._nameAttribute; }
            set
            {
                this._nameAttribute = value;
                RaisePropertyChanged("NameAttribute");
            }
        }

        public AttributeMeta DetailAttribute
        {
            get { return this._detailAttribute; }
            set
            {
                this._detailAttribute = value;
                RaisePropertyChanged("DetailAttribute");
            }
        }

        /// <summary>
        /// Public so that callers can announce a change for properties whose setters raise nothing,
        /// such as IncludeNotes or Entity. With no subscribers it does nothing.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
