/*
 * Data contract for an intersect entity: its logical name and two entity names, each paired with
 * an attribute name.
 */
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
	[DataContract]
	public class IntersectEntity
	{
		[DataMember]
		public string LogicalName { get; set; }

		[DataMember]
		public string Entity1 { get; set; }

		[DataMember]
		public string Attribute1 { get; set; }

		[DataMember]
		public string Entity2 { get; set; }

		[DataMember]
		public string Attribute2 { get; set; }
	}
}
