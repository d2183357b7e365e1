/*
 * Plain container for the metadata the configuration works from: the entity list, the activity
 * entity list and the single note entity. The constructor creates nothing, so Entities, Activities
 * and Note stay null until they are assigned.
 */
using System.Collections.Generic;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models
{ 
	public class Metadata
	{
        public Metadata()
        {
        }

        private List<EntityMeta> _entities;

        public List<EntityMeta> Entities
		{
            get { return _entities; }
            set { _entities = value; }
		}

        private List<EntityMeta> _activities;

        public List<EntityMeta> Activities
        {
            get { return _activities; }
            set { _activities = value; }
        }

		private EntityMeta _note;

        public EntityMeta Note
		{
            get { return _note; }
            set { _note = value; }
		}
	}
}
