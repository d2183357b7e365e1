using System;
using ImageTools;

namespace TelriNia.Xrm.PowerPack.PowerSearch
{
    /// <summary>
    /// The class that represents a search result item
    /// </summary>
    public class ResultItem
    {
        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        public Guid ID
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        public string Type
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the name of the type.
        /// </summary>
        /// <value>
        /// The name of the type.
        /// </value>
        public string TypeName
        {
            get;
            set;
        }

        /// <summary>
        /// Numeric entity type code, kept beside the TypeName string for calls that take an int.
        /// </summary>
        public int TypeCode
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the detail.
        /// </summary>
        /// <value>
        /// The detail.
        /// </value>
        public string Detail
        {
            get;
            set;
        }

        /// <summary>
        /// Display string for the modification time; ModifiedOnDate holds the value as a DateTime,
        /// and nothing here keeps the two in step.
        /// </summary>
        public string ModifiedOn
        {
            get;
            set;
        }

        public DateTime ModifiedOnDate
        {
            get;
            set;
        }

        /// <summary>
        /// Display string for the creation time; CreatedOnDate holds the DateTime, and the two are
        /// set separately.
        /// </summary>
        public string CreatedOn
        {
            get;
            set;
        }

        public DateTime CreatedOnDate
        {
            get;
            set;
        }

        public ExtendedImage Image
        {
            get;
            set;
        }
    }
}
