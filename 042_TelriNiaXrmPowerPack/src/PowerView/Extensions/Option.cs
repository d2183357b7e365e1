using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerView.Extensions
{
    /// <summary>
    /// Data contract for one label and integer value pair, used in EntityMetadata.StateCodes.
    /// </summary>
    [DataContract]
    public class Option
    {
        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public int Value { get; set; }
    }
}
