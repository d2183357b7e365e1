using System;

namespace TelriNia.Xrm.PowerPack.PowerViewConfiguration.Models
{
    /// <summary>
    /// Plain holder for an attribute's logical and display names; it raises no change
    /// notifications, so bindings won't see later edits.
    /// </summary>
    public class AttributeMeta
    {
        private String m_LogicalName = null;

        private String m_DisplayName = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="AttributeMeta" /> class.
        /// </summary>
        public AttributeMeta()
        {
        }

        /// <summary>
        /// Gets or sets the logical name.
        /// </summary>
        public String LogicalName
        {
            get
            {
                return m_LogicalName;
            }

            set
            {
                // Accepted as given, including null; nothing here checks the value.
                m_LogicalName = value;
            }
        }

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        public String DisplayName
        {
            get
            {
                return m_DisplayName;
            }

            set
            {
                m_DisplayName = value;
            }
        }
    }
}
