/*
 * Holds one survey page as a WCF data contract, so each member marked DataMember goes into the
 * serialized form, and builds FetchXML query text for loading pages. The two static methods only
 * return strings; running them and mapping the result rows onto Page, Section and ActionExpression
 * objects happens outside this class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    [DataContract]
    public class Page
    {
        [DataMember]
        public Guid Id { get; set; }
        [DataMember]
        public Guid Survey { get; set; }
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Nullable, so a page can have no display order at all rather than a default of zero.
        /// </summary>
        [DataMember]
        public int? DisplayOrder { get; set; }
        [DataMember]
        public string Subtitle { get; set; }
        [DataMember]
        public string Header { get; set; }
        [DataMember]
        public string Subheader { get; set; }
        [DataMember]
        public string Paragraph { get; set; }
        [DataMember]
        public String Footer { get; set; }
        [DataMember]
        public Boolean Template { get; set; }
        [DataMember]
        public String Action { get; set; }
        [DataMember]
        public String LinkToImage { get; set; }
        [DataMember]
        public Boolean Visible { get; set; }
        [DataMember]
        public List<ActionExpression> ActionExpressions { get; set; }
        [DataMember]
        public Array Ids { get; set; }
        [DataMember]
        public List<string> DeleteActions { get; set; }

        /// <summary>
        /// Non-nullable, so an instance whose value is never assigned carries DateTime.MinValue,
        /// not null.
        /// </summary>
        [DataMember]
        public DateTime CreatedOn { get; set; }
        [DataMember]
        public DateTime ModifiedOn { get; set; }

        [DataMember]
        public List<Section> Sections { get; set; }

        /// <summary>
        /// Puts the Guid into the poll_surveyid condition using its default hyphenated text form,
        /// and returns every attribute of each poll_page row with that parent.
        /// </summary>
        public static string GetAllPagesFetchString(Guid parent)
        {
            return $@"<fetch mapping='logical'>
                  <entity name='poll_page'>
                    <all-attributes />
                    <filter type='and'>
                      <condition attribute='poll_surveyid' operator='eq' value='{parent}' />
                    </filter>
                  </entity>
                </fetch>";
        }

        /// <summary>
        /// The poll_section link has no link-type, so FetchXML joins it as inner. A page with no
        /// section whose poll_questionid is set returns no rows, and a page with several such
        /// sections returns one row per section. The question and answer columns are outer-joined
        /// under those aliases and may be empty.
        /// </summary>
        public static string GetPageFetchString(Guid PageID)
        {
            return $@"<fetch mapping='logical'>
                  <entity name='poll_page'>
                    <all-attributes />
                    <filter type='and'>
                        <condition attribute='poll_pageid' operator='eq' value='{PageID}' />
                    </filter>
                      <link-entity name='poll_section' from='poll_pageid' to='poll_pageid' alias='section'>
                        <all-attributes />
                        <filter type='and'>
                          <condition attribute='poll_questionid' operator='not-null' value='' />
                        </filter>
                        <link-entity name='poll_question' from='poll_questionid' to='poll_questionid' link-type='outer' visible='false' alias='question'>
                          <all-attributes />
                        </link-entity>
                        <link-entity name='poll_answer' link-type='outer' alias='answer' to='poll_answerid' from='poll_answerid' visible='false'>
                          <all-attributes />
                        </link-entity>
                      </link-entity>
                  </entity>
                </fetch>";
        }
    }
}
