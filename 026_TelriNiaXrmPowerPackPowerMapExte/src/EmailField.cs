/*
 * Holds one email-format text attribute of a record type for serialization: its column number, its
 * display label, and whether it is that type's primary email attribute.
 * EntityInfo.GetMappableEntities creates one per qualifying attribute. The constructor sends all
 * three values through the public setters, and they stay writable afterward.
 */
namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    using System.Diagnostics;
    using System.Runtime.Serialization;

    [DataContract]
    public class EmailField
    {
        #region Fields
        #region Private Fields
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int _columnNumber;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string _displayName;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isPrimary;
	#endregion
	#endregion

	#region Constructor

	#region Public Constructors
        public EmailField (int nColumnNumber, string strDisplayName, bool bIsPrimary)
        {
            ColumnNumber = nColumnNumber;
            DisplayName = strDisplayName;
            IsPrimary = bIsPrimary;
        }
		#endregion
		#endregion

		#region Properties
		#region Public Properties
		[DataMember]
		public int ColumnNumber
		{
			get { return _columnNumber; }
			set { _columnNumber = value; }
		}
		[DataMember]
		public string DisplayName
		{
			get { return _displayName; }
			set { _displayName = value; }
		}
		[DataMember]
		public bool IsPrimary
		{
			get { return _isPrimary; }
			set { _isPrimary = value; }
		}
		#endregion
		#endregion
	}
}
