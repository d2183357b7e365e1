using System;
using TelriNia.Xrm.OrganizationService;

namespace TelriNia.Xrm.PowerPack.PowerView.Models
{
    /// <summary>
    /// One row of the activity list. ModifiedOn and CreatedOn hold text, while the matching Date
    /// properties hold values. Nothing here keeps each pair in step, so whoever fills a row sets
    /// both.
    /// </summary>
    public class ViewItem
    {
        public ViewItem()
        {

        }

        /// <summary>
        /// Entity GUID.
        /// </summary>
        public Guid ID { get; set; }
        /// <summary>
        /// Entity Name.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Entity Subject/Description/Title.
        /// </summary>
        public string Detail { get; set; }
        /// <summary>
        /// Entity Regarding to.
        /// </summary>
        public string Regarding { get; set; }
        /// <summary>
        /// Entity Status.
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// Entity Modified On.
        /// </summary>
        public string ModifiedOn { get; set; }
        /// <summary>
        /// Entity Modified On.
        /// </summary>
        public DateTime ModifiedOnDate { get; set; }
        /// <summary>
        /// Entity Created On.
        /// </summary>
        public string CreatedOn { get; set; }
        /// <summary>
        /// Entity Created On.
        /// </summary>
        public DateTime CreatedOnDate { get; set; }

        /// <summary>
        /// Meta data of the entity that hold this activity type.
        /// </summary>
        public EntityMeta EntityMeta { get; set; }
    }
}
