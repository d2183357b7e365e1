/*
 * Handles save and delete commands sent as strings and answers with a JSON status object. Execute
 * checks registration first, then reads the "save:" or "delete:" prefix. A save payload is JSON
 * that becomes a Save; SaveRecord turns each value entry into a typed attribute, then creates or
 * updates the record. Any exception is caught, so Success, ErrorMessage, FormatError and RecordId
 * are read from the private fields Execute set during that one call.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System;
using TelriNia.Xrm.Common;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.PowerPack.Registration;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerGrid.Extensions.Save
{
    [DataContract]
    public class Save
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Entity { get; set; }

        [DataMember]
        public string DateFormat { get; set; }

        [DataMember]
        public string TimeFormat { get; set; }

        /// <summary>
        /// Each array is laid out as [type code, attribute name, value...]. Lookups use [2] as
        /// logical name and [3] as id, dates read [3] to decide whether to add the time format, and
        /// party lists take pairs starting at [2].
        /// </summary>
        [DataMember]
        public List<string[]> Values { get; set; }
    }

    [DataContract]
    public class SaveExtension : DrariVan
    {
        private bool _success = false;
        private string _errorMessage = "";
        private string _formatError;
        private Guid _recordId;

        /// <summary>
        /// The setter does nothing, so serialization only ever shows the value the fields were
        /// given during Execute.
        /// </summary>
        [DataMember]
        public bool Success { get { return _success; } set { } }

        [DataMember]
        public string ErrorMessage { get { return _errorMessage; } set { } }

        [DataMember]
        public string FormatError { get { return _formatError; } set { } }

        [DataMember]
        public Guid RecordId { get { return _recordId; } set { } }

        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                // The check runs inside the try, so if it fails, no save or delete happens and the
                // caller gets that failure back as ErrorMessage.
                LicenseKeyStatus.ConfirmRegistration(new ConfigEntityInfo() { EntityName = "popg_powergridconfiguration", NameField = "popg_name", ValueField = "popg_value", NameFieldValue = "License" },
                    "PG", pvdr);

                if (strParams.StartsWith("save:"))
                {
                    // Drops the five-character "save:" prefix; an empty payload throws and nothing
                    // is written.
                    string s = strParams.Substring(5);
                    if (s != "")
                        SaveRecord(svc, DeserializeSave(s));
                    else
                        throw new Exception("parameters");
                }
                else if (strParams.StartsWith("delete:"))
                {
                    // Expects "delete:entity&id", for example "delete:account&" followed by a
                    // Guid, which splits into two parts; a badly formed Guid throws and is
                    // reported like any other error.
                    string[] p = strParams.Substring(7).Split('&');
                    if (p.Length == 2)
                    {
                        DeleteRecord(svc, p[0], new Guid(p[1]));
                    }
                    else
                        throw new ArgumentException("parameters");
                }
                else
                {
                    throw new ArgumentNullException("parameters");
                }

                // Reached only when no exception was thrown, so Success is false on every error
                // path.
                _success = true;
            }
            catch (Exception ex)
            {
                _errorMessage = "ERROR: " + ex.Message;
            }

            // The JSON is returned on both the success and the failure path.
            return ToJSONString();
        }

        private void SaveRecord(IOrganizationService service, Save save)
        {
            Entity entity = new Entity(save.Entity);

            string sNoFormat = "";
            // If Values is null, enumeration throws and the whole call fails through the catch in
            // Execute.
            foreach (string[] field in save.Values)
            {
                int type = int.Parse(field[0]);
                string name = field[1];

                // This runs before the type is checked, so a missing or empty value clears the
                // attribute for any type. The type parse and name read above still need at least
                // two elements.
                if (field.Count() < 3 || field[2] == null || field[2] == "")
                    entity[name] = null;
                else if (type == (int)AttributeTypeCode.String || type == (int)AttributeTypeCode.Memo)
                {
                    entity[name] = field[2];
                }
                else if (type == (int)AttributeTypeCode.Customer || type == (int)AttributeTypeCode.Lookup || type == (int)AttributeTypeCode.Owner)//Reference,Owner,Customer
                {
                    entity[name] = new EntityReference()
                    {
                        LogicalName = field[2],
                        Id = new Guid(field[3])
                    };
                }
                else if (type == (int)POFieldTypes.Boolean)
                {
                    // Only the exact string "1" gives true; every other non-empty value gives
                    // false.
                    entity[name] = field[2] == "1";
                }
                else if (type == (int)POFieldTypes.PicklistValue)
                {
                    entity[name] = new OptionSetValue()
                    {
                        Value = int.Parse(field[2])
                    };
                }
                else if (type == (int)POFieldTypes.DateTime) // DateTime
                {
                    DateTime d;
                    // A fourth element is required here. For example, DateFormat "dd/MM/yyyy",
                    // TimeFormat "HH:mm" and field[3] "DateTime" give the format "dd/MM/yyyy
                    // HH:mm"; any other field[3] uses the date format alone.
                    string format = save.DateFormat + (field[3] == "DateTime" ? " " + save.TimeFormat : "");

                    if (DateTime.TryParseExact(field[2], format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d))
                        entity[name] = d;
                    else
                    {
                        // When the exact format fails, the date is parsed with the server's
                        // current culture.
                        if (DateTime.TryParse(field[2], out d))
                            entity[name] = d;
                        else
                            sNoFormat += name + ",";
                    }
                }
                else if (type == (int)POFieldTypes.Decimal) //Decimal
                {
                    decimal d;
                    if (decimal.TryParse(field[2], out d))
                        entity[name] = d;
                    else
                        sNoFormat += name + ",";
                }
                else if (type == (int)POFieldTypes.Float)
                {
                    double d;
                    if (double.TryParse(field[2], out d))
                        entity[name] = d;
                    else
                        sNoFormat += name + ",";
                }
                else if (type == (int)POFieldTypes.Int)
                {
                    int i;
                    if (int.TryParse(field[2], out i))
                        entity[name] = i;
                    else
                        sNoFormat += name + ",";
                }
                else if (type == (int)POFieldTypes.Currency)
                {
                    decimal d;
                    if (decimal.TryParse(field[2], out d))
                        entity[name] = new Money(d);
                    else
                        sNoFormat += name + ",";
                }
                else if (type == (int)POFieldTypes.BigInt)
                {
                    long i;
                    if (long.TryParse(field[2], out i))
                        entity[name] = i;
                    else
                        sNoFormat += name + ",";
                }
                else if (type == (int)POFieldTypes.Party)
                {
                    EntityCollection c = new EntityCollection();
                    // Reads (logical name, id) pairs. For example, a length of 6 gives x = 2 and
                    // 4, which makes two activityparty entries.
                    for (int x = 2; x < field.Length; x += 2)
                    {
                        Entity e = new Entity("activityparty");
                        e["partyid"] = new EntityReference()
                        {
                            LogicalName = field[x],
                            Id = new Guid(field[x + 1])
                        };

                        c.Entities.Add(e); 
                    }

                    entity[name] = c;
                }
                else
                    throw new Exception("type not found: " + type);

            }

            if (sNoFormat != "")
            {
                // Removes the trailing comma, so "a,b," becomes "a,b". That text is kept as
                // FormatError and thrown, so ErrorMessage becomes "ERROR: a,b" and nothing is sent
                // to the service.
                _formatError = sNoFormat.Remove(sNoFormat.Length - 1);
                throw new Exception(_formatError);
            }

            // An Id means an update of an existing record; without one, Create runs and the new id
            // is stored for RecordId.
            if (save.Id != null)
            {
                entity.Id = new Guid(save.Id);
                service.Update(entity);
            }
            else
            {
                _recordId = service.Create(entity);
            }
        }

        private void DeleteRecord(IOrganizationService service, string entity, Guid id)
        {
            service.Delete(entity, id);
        }

        private Save DeserializeSave(string jsonString)
        {
            Save s = null;
            // The string is encoded as UTF-16 before the serializer reads it. The "as" cast
            // returns null if the result is not a Save.
            using (MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(jsonString)))
            {
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Save));
                s = ser.ReadObject(stream) as Save;
            }
            return s;
        }

    }
}
