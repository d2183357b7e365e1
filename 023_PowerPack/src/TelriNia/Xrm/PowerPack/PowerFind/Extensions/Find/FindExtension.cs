/*
 * Runs a search request: Execute first checks registration against a settings record, then parses
 * the JSON parameter string into a Find query, runs it through the organization service and
 * serializes the result. Records, totals and the success flag live in fields exposed as data
 * members, so the JSON built by ToJSONString reflects whatever state the earlier steps left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata.Query;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.Registration;
using TelriNia.Xrm.Common;

namespace TelriNia.Xrm.PowerPack.PowerFind.Extensions.Find
{
    [DataContract]
    public class FindExtension : DrariVan
    {
        List<FindRecord> _records;
        List<Total> _totals;
        private bool _success = false;
        private string _errorMessage= "";

        public FindExtension() { }

        /// <summary>
        /// The setters discard the assigned value, so these properties only report what Execute
        /// stored.
        /// </summary>
        [DataMember]
        public bool Success { get { return _success; } set { ; } }

        [DataMember]
        public String ErrorMessage { get { return _errorMessage;} set { ; } }

        [DataMember]
        public List<FindRecord> Records { get { return _records; } set { ; } }

        [DataMember]
        public List<Total> Totals { get { return _totals; } set { ; } }
        
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            Find oFind;
            
            ConfigEntityInfo oInfo = new ConfigEntityInfo();
            oInfo.EntityName = "ptch_acqfindsetting";
            oInfo.NameField = "ptch_name";
            oInfo.ValueField = "ptch_value";
            oInfo.NameFieldValue = "Max Extension Licenses";
            // Runs before any query, passing where the registration setting is kept: entity, name
            // field, value field and the name to match.
            LicenseKeyStatus.ConfirmRegistration(oInfo, "TelriNia PowerFind Extensions - Registration",pvdr);

            _records = new List<FindRecord>();
            
            oFind = getFind(strParams);
            _records = oFind.GetRecords(svc);
            _totals = oFind.GetTotals();
            // Set only after both records and totals are obtained, so an exception in either step
            // leaves it false.
            _success = true;
            return ToJSONString();
        }

        private Find getFind(String strParams)
        {
            Find oFind = null;

            // The string becomes UTF-16 bytes, and the JSON serializer detects that encoding from
            // the stream.
            MemoryStream mem = new MemoryStream(Encoding.Unicode.GetBytes(strParams));
            try
            {
                var ser = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(Find));
                oFind = ser.ReadObject(mem) as Find;  
            }
            finally
            {
                if (mem != null)
                {
                    mem.Dispose();
                }
            }

            return oFind;
       }
    }
}
