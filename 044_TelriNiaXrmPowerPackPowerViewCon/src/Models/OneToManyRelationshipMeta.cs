/*
 * Describes a one-to-many relationship through the related entity and one of its attributes,
 * giving both logical and display names.
 */
namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models
{
    public class OneToManyRelationshipMeta
    {
        public string EntityLogicalName { get; set; }
        public string EntityDisplayCollectionName { get; set; }
        public string AttributeLogicalName { get; set; }
        public string AttributeDisplayName { get; set; }

        public string DisplayName
        {
            // For "Contacts" and attribute "Parent" this yields "Contacts (Parent)"; a blank
            // attribute name yields just "Contacts".
            get { return EntityDisplayCollectionName + (string.IsNullOrWhiteSpace(AttributeDisplayName) ? "" : " (" + AttributeDisplayName + ")"); }
        }
    }
}
