/*
 * Declares plain data holders for the web form code. Response mirrors the JSON reply of the
 * webinar registration call. FormField carries one submitted form value together with the target
 * record field it maps to. An attribute type that takes a string but keeps nothing is also
 * declared. None of these types holds logic beyond getters and setters.
 */
using System;
using Microsoft.Xrm.Sdk;


// The obfuscator's namespace StringResources stood here; in the one assembly it would hide 018's
// AchPayments.StringResources class from its callers, so the attribute stands in the part's namespace.
namespace TelriNia.Xrm.PowerPack.PowerWebForm {
	internal class AssemblyInfoAttribute : System.Attribute
	{
		/// <summary>
		/// The argument is accepted and dropped, so the attribute's only effect is its presence on
		/// the marked element.
		/// </summary>
		public AssemblyInfoAttribute(string str)
		{
		}
	}
}

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    /// <summary>
    /// The property names are lowercase because DataContractJsonSerializer matches JSON member
    /// names exactly to public property names on a type without data contract attributes. Any key
    /// absent from the JSON leaves its property null.
    /// </summary>
    public class Response
    {
        private string m_description;
        private string m_incident;
        private string m_registrantKey;
        private string m_joinUrl;

        public Response() { }

        public string description
        {
            get { return m_description; }
            set { m_description = value; }
        }

        public string incident
        {
            get { return m_incident; }
            set { m_incident = value; }
        }

        public string registrantKey
        {
            get { return m_registrantKey; }
            set { m_registrantKey = value; }
        }

        public string joinUrl
        {
            get { return m_joinUrl; }
            set { m_joinUrl = value; }
        }
    }

    public class FormField
    {
        /// <summary>
        /// Stays Guid.Empty until assigned.
        /// </summary>
        private Guid activityDetailId;
        private string mapToField;
        private string fieldValue;
        private int _Search;
        /// <summary>
        /// Null means no attribute type has been set, which is distinct from every
        /// AttributeTypeCode value.
        /// </summary>
        private Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode? fieldType;
        private int optionValue;
        private string fieldLabel;
        private int fieldValueType;
        private bool attachtoRecord;

        public FormField()
        {

        }

        public Guid ActivityDetailId
        {
            get
            {
                return this.activityDetailId;
            }
            set
            {
                this.activityDetailId = value;
            }
        }

        /// <summary>
        /// Logical Name of the field to create
        /// </summary>
        public string MapToField
        {
            get
            {
                return this.mapToField;
            }
            set
            {
                this.mapToField = value;
            }
        }

        public string FieldValue
        {
            get
            {
                return this.fieldValue;
            }
            set
            {
                this.fieldValue = value;
            }
        }

        public int search
        {
            get
            {
                return this._Search;
            }
            set
            {
                this._Search = value;
            }
        }

        public Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode? FieldType
        {
            get
            {
                return this.fieldType;
            }
            set
            {
                this.fieldType = value;
            }
        }

        /// <summary>
        /// Defaults to 0 when unset, so a zero here cannot be told apart from a value never
        /// assigned.
        /// </summary>
        public int OptionValue
        {
            get
            {
                return this.optionValue;
            }
            set
            {
                this.optionValue = value;
            }
        }

        public string FieldLabel
        {
            get
            {
                return this.fieldLabel;
            }
            set
            {
                this.fieldLabel = value;
            }
        }

        public int FieldValueType
        {
            get
            {
                return this.fieldValueType;
            }
            set
            {
                this.fieldValueType = value;
            }
        }

        /// <summary>
        /// False unless set, so a field is not attached unless a caller opts in.
        /// </summary>
        public bool AttachtoRecord
        {
            get
            {
                return this.attachtoRecord;
            }
            set
            {
                this.attachtoRecord = value;
            }
        }
    }
}
