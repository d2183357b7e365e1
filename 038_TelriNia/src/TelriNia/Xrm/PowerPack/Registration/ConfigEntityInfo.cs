/*
 * Describes where a setting is stored as a record: the entity to query, the field whose value is
 * read, and the name field plus the value that selects the record. LicenseKeyStatus builds its
 * license-key query from these four strings.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    public class ConfigEntityInfo
    {
        #region Public properties

        public string EntityName
        {
            get
            {
                return m_strEntityName;
            }
            set
            {
                m_strEntityName = value;
            }
        }

        public string ValueField
        {
            get
            {
                return m_strValueField;
            }
            set
            {
                m_strValueField = value;
            }
        }

        public string NameField
        {
            get
            {
                return m_strNameField;
            }
            set
            {
                m_strNameField = value;
            }
        }

        /// <summary>
        /// May be null. The plugin-context setup path of LicenseKeyStatus then fills in a default
        /// before querying.
        /// </summary>
        public string NameFieldValue
        {
            get
            {
                return m_strNameFieldValue;
            }
            set
            {
                m_strNameFieldValue = value;
            }
        }

        #endregion
        #region Private data

        string m_strEntityName;
        string m_strValueField;
        string m_strNameField;
        string m_strNameFieldValue;

        #endregion
    }
}
