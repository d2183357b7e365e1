/*
 * Backs the editing of one display configuration: the user picks a relationship or an entity, and
 * the view model fills in the name and detail attributes already configured for that entity.
 * Choosing SelectedOneToMany resolves its entity from Entities and assigns SelectedEntity, whose
 * setter then looks that entity up in EntitiesConfig. Entities and EntitiesConfig must therefore
 * be populated before either selection is made with a non-null value. The remaining properties
 * mostly hold the dialog's options.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.ViewModels
{ 
	public class EditViewModel : INotifyPropertyChanged
	{
        private EntityMeta _selectedEntity;

        public EntityMeta SelectedEntity
        {
            get { return _selectedEntity; }
            set
            {
                // The change is announced before the early return, so clearing the selection still
                // notifies bindings while the attribute selections keep their previous values.
                _selectedEntity = value;
                RaisePropertyChanged("SelectedEntity");

                if (_selectedEntity == null)
                    return;

                // Matches by LogicalName, not by reference, and takes the first hit if several
                // configs share an entity. Every config in the list needs a non-null Entity, or
                // this lookup throws.
                var existingConfig = EntitiesConfig.Where(e => e.Entity.LogicalName == _selectedEntity.LogicalName).FirstOrDefault();

                if (existingConfig != null)
                {
                    SelectedNameAttribute = existingConfig.NameAttribute;
                    SelectedDetailAttribute = existingConfig.DetailAttribute;
                    // These two setters raise nothing themselves, so the notifications are sent
                    // explicitly here.
                    RaisePropertyChanged("SelectedNameAttribute");
                    RaisePropertyChanged("SelectedDetailAttribute");
                }
                else
                {
                    // An entity with no saved configuration starts with no attributes selected
                    // instead of keeping the previous entity's choices.
                    SelectedNameAttribute = null;
                    SelectedDetailAttribute = null;
                    RaisePropertyChanged("SelectedNameAttribute");
                    RaisePropertyChanged("SelectedDetailAttribute");
                }
            }
        }

        private OneToManyRelationshipMeta _selectedOneToMany;

        public OneToManyRelationshipMeta SelectedOneToMany
        {
            get { return _selectedOneToMany; }
            set
            {
                _selectedOneToMany = value;

                if (_selectedOneToMany == null)
                    SelectedEntity = null;
                else
                    SelectedEntity = Entities.Where(e => e.LogicalName == _selectedOneToMany.EntityLogicalName).FirstOrDefault();
            }
        }

        private bool _rollupActivities;

        public bool RollupActivities
        {
            get { return _rollupActivities; }
            set
            {
                _rollupActivities = value;
                RaisePropertyChanged("RollupActivities");
            }
        }
        private AttributeMeta _selectedNameAttribute;
        
        public AttributeMeta SelectedNameAttribute
		{
			get { return _selectedNameAttribute; }
			set { _selectedNameAttribute = value; }
		}

        private AttributeMeta _selectedDetailAttribute;

        public AttributeMeta SelectedDetailAttribute
		{
			get { return _selectedDetailAttribute; }
			set { _selectedDetailAttribute = value; }
		}

        private List<EntityMeta> _entities;

        public List<EntityMeta> Entities
		{
            get { return _entities; }
            set { _entities = value; }
		}

        private List<OneToManyRelationshipMeta> _oneToManyList;

		public List<OneToManyRelationshipMeta> OneToManyList
		{
            get { return _oneToManyList; }
            set { _oneToManyList = value; }
		}

        private bool _isNew;

        public bool IsNew
        {
            get { return _isNew; }
            set { _isNew = value; }
        }

        private bool _isParent;

        public bool IsParent
        {
            get { return _isParent; }
            set { _isParent = value; }
        }

        private bool _includeNotes;

        public bool IncludeNotes
        {
            get { return _includeNotes; }
            set { _includeNotes = value; }
        }

        private List<ActivityConfig> _activitiesConfig;

        public List<ActivityConfig> ActivitiesConfig
        {
            get { return _activitiesConfig; }
            set { _activitiesConfig = value; }
        }

        private List<EntityConfig> _entitiesConfig;

        public List<EntityConfig> EntitiesConfig
        {
            get { return _entitiesConfig; }
            set { _entitiesConfig = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Public so that code setting the properties that do not notify, such as IsNew or
        /// IncludeNotes, can alert bindings itself. With no subscribers nothing happens.
        /// </summary>
        public void RaisePropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
	}
}
