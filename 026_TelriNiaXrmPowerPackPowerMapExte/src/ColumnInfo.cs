/*
 * Describes one view column: its values are set once through the constructor and read back through
 * get-only properties, and ViewInfo.GetColumnInfo builds one per layout cell.
 */
namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    public class ColumnInfo
    {
        /// <summary>
        /// Stores each argument as given with no checks, so any string may be null; for a linked
        /// column such as "a.b", the lookup and format values arrive null.
        /// </summary>
        public ColumnInfo(string strLogicalName, string strDisplayName, string strLookupEntityName, bool bIsPrimaryAttribute, string strStringFormatType)
        {
            m_strLogicalName = strLogicalName;
            m_strDisplayName = strDisplayName;
            m_strLookupEntityName = strLookupEntityName;
            m_bIsPrimaryAttribute = bIsPrimaryAttribute;
            m_strStringFormatType = strStringFormatType;
        }

        public string LogicalName { 
            get {
                return m_strLogicalName;
            }
        }
        public string DisplayName {
            get
            {
                return m_strDisplayName;
            }
        }
        public string LookupEntityName {
            get
            {
                return m_strLookupEntityName;
            }
        }
        /// <summary>
        /// True only when the column name exactly and case-sensitively equals the entity's primary
        /// attribute name.
        /// </summary>
        public bool IsPrimaryAttribute
        {
            get
            {
                return m_bIsPrimaryAttribute;
            }
        }
        public string StringFormatType
        {
            get
            {
                return m_strStringFormatType;
            }
        }

        /// <summary>
        /// These fields are protected, so a subclass can still reassign them even though the
        /// properties have no setters.
        /// </summary>
        protected string m_strLogicalName = null;
        protected string m_strDisplayName = null;
        protected string m_strLookupEntityName = null;
        protected bool m_bIsPrimaryAttribute = false;
        protected string m_strStringFormatType = null;
    }
}
