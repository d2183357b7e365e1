using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
	/// <summary>
	/// Represents a survey page for the rendering engine.
	/// </summary>
	[DataContract]
	public class Page
	{
		/// <summary>The page entity of GetAllPagesFetchString and GetPageFetchString.</summary>
		public const string EntityLogicalName = "pps_page";
		/// <summary>
		/// Unqiue identifier for the page.
		/// </summary>
		[DataMember]
		public Guid Id { get; set; }

		/// <summary>
		/// Identifier of the survey this page belongs to; GetAllPagesFetchString filters pages on
		/// it.
		/// </summary>
		[DataMember]
		public Guid Survey { get; set; }

		/// <summary>
		/// Page title <c>HTML</c>.
		/// </summary>
		[DataMember]
		public string Name { get; set; }

		/// <summary>
		/// This property sets the display order of the control on the page.
		/// </summary>
		[DataMember]
		public int? DisplayOrder { get; set; }

		/// <summary>
		/// Page subtitle <c>HTML</c>.
		/// </summary>
		[DataMember]
		public string Subtitle { get; set; }

		/// <summary>
		/// Page header <c>HTML</c>.
		/// </summary>
		[DataMember]
		public string Header { get; set; }

		/// <summary>
		/// Page subheader <c>HTML</c>.
		/// </summary>
		[DataMember]
		public string Subheader { get; set; }

		/// <summary>
		/// Page paragraph <c>HTML</c>.
		/// </summary>
		[DataMember]
		public string Paragraph { get; set; }

		/// <summary>
		/// Page Footer <c>HTML</c>.
		/// </summary>
		[DataMember]
		public string Footer { get; set; }

		[DataMember]
		public bool Template { get; set; }

		[DataMember]
		public string Action { get; set; }

		[DataMember]
		public string LinkToImage { get; set; }

		[DataMember]
		public bool Visible { get; set; }

		[DataMember]
		public List<ActionExpression> ActionExpressions { get; set; }

		[DataMember]
		public Array Ids { get; set; }

		[DataMember]
		public List<string> DeleteActions { get; set; }

		/// <summary>
		/// Used by GetAllPagesFetchString, which orders by the modified date rather than
		/// DisplayOrder.
		/// </summary>
		[DataMember]
		public DateTime CreatedOn { get; set; }

		[DataMember]
		public DateTime ModifiedOn { get; set; }

		[DataMember]
		public List<Section> Sections { get; set; }

		#region Fetch Strings

		/// <summary>
		/// The parent Guid is formatted into the filter in its default hyphenated form, which is
		/// what the pps_survey condition compares against.
		/// </summary>
		public static string GetAllPagesFetchString(Guid parent)
		{
			// Pages come back oldest-modified first, and only records with statuscode 1 that
			// belong to the given survey are included. The columns the designer builds each Page
			// from are requested with them.
			var fetch = string.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' no-lock='false'>
	<entity name='pps_page'>
		<attribute name='pps_page2' />
		<attribute name='powersurvey_pageid' />
		<attribute name='powersurvey_name' />
		<attribute name='powersurvey_action' />
		<attribute name='powersurvey_header' />
		<attribute name='powersurvey_subheader' />
		<attribute name='powersurvey_paragraph' />
		<attribute name='powersurvey_footer' />
		<attribute name='powersurvey_template' />
		<attribute name='powersurvey_visible' />
		<attribute name='powersurvey_displayorder' />
		<attribute name='powersurvey_linktoimage' />
		<attribute name='createdon' />
		<attribute name='modifiedon' />
		<order attribute='modifiedon' descending='false' />
		<filter type='and'>
			<condition attribute='statuscode' operator='eq' value='1' />
			<condition attribute='pps_survey' operator='eq' value='{0}' />
		</filter>
	</entity>
</fetch>", parent);
			return fetch;
		}

		/// <summary>
		/// Builds a query for one page by pps_pageid; no status filter is applied, so inactive
		/// pages are returned too.
		/// </summary>
		public static string GetPageFetchString(Guid PageID)
		{
			// Any literal brace added to this FetchXML must be doubled, because string.Format
			// treats single braces as placeholders and would throw a FormatException.
			var fetch = String.Format(@"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' no-lock='false'>
	<entity name='pps_page'>
		<attribute name='pps_survey'/>
		<attribute name='pps_name'/>
		<attribute name='pps_displayorder'/>
		<attribute name='pps_subtitle'/>
		<attribute name='pps_header'/>
		<attribute name='pps_subheader'/>
		<attribute name='pps_paragraph'/>
		<attribute name='pps_footer'/>		
		<attribute name='pps_actionexpression'/>
		<attribute name='pps_template'/>
        <attribute name='pps_visible'/>
        <attribute name='createdon'/>
		<attribute name='modifiedon'/>
		<filter type='and'>
			<condition attribute='pps_pageid' operator='eq' uitype='pps_page' value='{0}' />
		</filter>
	</entity>
</fetch>", PageID);
			return fetch;
		}

		#endregion Fetch Strings
	}
}
