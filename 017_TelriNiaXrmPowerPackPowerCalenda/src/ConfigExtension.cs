/*
 * Answers a front-end request for configuration by reading pp_setting records as name/value pairs
 * and returning them as JSON inside an OperationResponse. Execute accepts only parameters that
 * start with RetrieveConfiguration, calls Configuration, and turns any failure into an error
 * message. The error text is staged in an instance field and copied into the response only when
 * Success is still false. The class's own Success and ErrorMessage data members expose that
 * instance state.
 */
using TelriNia.Xrm.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerCalendar.Extensions.FrontEnd
{
    [DataContract]
    public class ConfigExtension : DrariVan
    {   
        bool success = false;
        private string errorMessage = "";

        public ConfigExtension()
        {
            
        }

        /// <summary>
        /// The setter discards assigned values, so the value always comes from the success field,
        /// which Configuration sets.
        /// </summary>
        [DataMember]  
        public bool Success {
            get { return this.success; }
            set { }
        }

        [DataMember]
        public string ErrorMessage
        {
            get { return this.errorMessage; }
            set { }
        }

        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            OperationResponse<List<ConfigEntity>> result = new OperationResponse<List<ConfigEntity>>();
            result.Success = false;

            try
            {
                // This is a prefix check, so "RetrieveConfiguration" followed by any text is
                // accepted. A null strParams throws here and is reported through the general
                // catch.
                if (strParams.StartsWith("RetrieveConfiguration"))
                {
                    result.Data = Configuration(pvdr);
                    result.Success = true;
                }
                else
                {
                    throw new ArgumentException("This operation in the extension is not recognized!");

                }
            }
            catch (FaultException<OrganizationServiceFault> fault)
            {
                this.errorMessage = fault.Message;

                if (fault.Detail != null && !String.IsNullOrWhiteSpace(fault.Detail.Message))
                {
                    this.errorMessage = this.errorMessage + @" due to " + fault.Detail.Message;
                }
            }
            catch (Exception exception)
            {
                this.errorMessage = exception.Message;
            }

            // On success, ErrorMessage in the response stays null rather than taking the empty
            // string held in the field.
            if (!result.Success)
                result.ErrorMessage = this.errorMessage;

            return GetJson(result);
        }


        private List<ConfigEntity> Configuration(IServiceProvider pvdr)
        {
           
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            // A null user id makes the SDK create the service for the system user rather than for
            // the caller.
            IOrganizationService service = serviceFactory.CreateOrganizationService(null);

            var fetchXml = $@"
                <fetch mapping='logical'>
                    <entity name='pp_setting'>
                        <attribute name='pp_name' />
                        <attribute name='pp_value' />
                    </entity> 
                </fetch>";
            // The query has no filter or ordering, so results arrive in whatever order the service
            // returns them.
            var data = service.RetrieveMultiple(new FetchExpression(fetchXml)).Entities;

            List<ConfigEntity> settings = new List<ConfigEntity>();

            foreach (Entity item in data)
            {
                // A missing or null attribute becomes an empty string, and any other value is
                // converted with ToString.
                ConfigEntity setting = new ConfigEntity()
                {
                    Name = item.Contains("pp_name") ? (item.Attributes["pp_name"] != null ? item.Attributes["pp_name"].ToString() : string.Empty) : string.Empty,
                    Value = item.Contains("pp_value") ? (item.Attributes["pp_value"] != null ? item.Attributes["pp_value"].ToString() : string.Empty) : string.Empty
                };

                settings.Add(setting);
            }

            // This line is reached only after the retrieval completes, so the Success data member
            // reflects a successful Configuration call on this instance.
            success = true;

            return settings;

        }
        private static string GetJson(object obj)
        {
            MemoryStream stream = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(obj.GetType());
            ser.WriteObject(stream, obj);

            stream.Position = 0;
            StreamReader sr = new StreamReader(stream);

            return sr.ReadToEnd();
        }

    }

    /// <summary>
    /// This is a plain class without data-contract attributes, so the JSON serializer includes its
    /// public read/write properties and produces objects such as {"Name":"x","Value":"y"}.
    /// </summary>
    public class ConfigEntity
    {
        public string Name {get; set;}
        public string Value { get; set; }
    }



}
