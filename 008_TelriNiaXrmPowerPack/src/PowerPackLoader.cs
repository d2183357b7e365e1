/*
 * Reads a licence record through a FetchXML query, decrypts its licence value and checks it
 * against the current organization. It then records registration and expiry on the given power
 * pack's config and reports the outcome through PowerPackLoaded. Load is the entry point. It seeds
 * the config as expired and unregistered, and it sends any exception to LoadFailed, which reports
 * false together with the exception messages. ValidateSerial sets the config and reports on every
 * path, whether the check passes or not.
 */
using System;
using System.Json;
using System.Windows.Browser;
using TelriNia.Xrm.PowerPack.Crypto;


namespace TelriNia.Xrm.PowerPack
{
    public partial class PowerPackLoader
    {
        /// <summary>
        /// Set by Load and read by every later step, so Load must run before the other methods.
        /// </summary>
        IPowerPack powerPack;

        public PowerPackLoader() { }

        public void Load(IPowerPack powerPack)
        {
            try
            {
                this.powerPack = powerPack;

                // This default is what remains if the query, the casts or the decryption throw,
                // because LoadFailed reports without touching the config.
                powerPack.PowerPackConfig = new PowerPackConfig{Expired = true, Registered = false};

                // The names come straight from ConfigKey and are joined into the XML text, so they
                // must be attribute names without quote characters.
                string query = "<fetch distinct='false' mapping='logical'>";
                query += "<entity name='" + this.powerPack.ConfigKey.EntityName + "'>";
                query += "<attribute name='" + this.powerPack.ConfigKey.POName + "'/>";
                query += "<attribute name='" + this.powerPack.ConfigKey.PONameValue + "'/>";
                query += "<attribute name='" + this.powerPack.ConfigKey.POName + "'/>";
                query += "<attribute name='" + this.powerPack.ConfigKey.POValue + "'/>";
                query += "</entity>";
                query += "</fetch>";

                // A synchronous call, so Load returns only after the licence check has run and
                // been reported.
                ScriptObject response = CrmODataService.RetrieveMultipleSync(query);

                string valueType = (string)response.GetProperty("type");
                string POValue = (string)response.GetProperty(this.powerPack.ConfigKey.POValue);
                var valueObject = response.GetProperty("value");

                // A failed cast here, or any exception above, goes to LoadFailed rather than to
                // the caller.
                bool expired = (bool)valueObject;
                HandleValidated(valueType, expired, POValue);
            }
            catch (Exception ex)
            {
                LoadFailed(ex);
            }
        }

        /// <summary>
        /// Flattens a JSON value to text. An array becomes the word Array, a number its text form,
        /// and a string or boolean goes through an explicit string cast. An object recurses into
        /// its results member. A null value, or any other type, gives an empty string.
        /// </summary>
        string GetJsonString(JsonValue jsonValue)
        {
            string value = "";

            if (jsonValue != null)
            {
                switch (jsonValue.JsonType)
                {
                    case JsonType.Array:
                        value = "Array";
                        break;
                    case JsonType.Number:
                        value = jsonValue.ToString();
                        break;
                    case JsonType.String:
                    case JsonType.Boolean:
                        value = (string)jsonValue;
                        break;
                    case JsonType.Object:
                        value = GetJsonString(jsonValue["results"]);
                        break;
                }
            }


            return value;
        }

        /// <summary>
        /// Passes only when decryption gives a non-empty vendor and serial, organization data is
        /// found, and the vendor and serial match the organization's unique name and Id. Each
        /// failing step leaves its own alert and the defaults of unregistered and expired.
        /// </summary>
        bool ValidateSerial(string response)
        {
            string strAlert = string.Empty;


            bool available = false;
            bool expired = true;
            bool validated = false;

            if (String.IsNullOrEmpty(response))
            {
                strAlert = "Issue with activation";
            }
            else
            {
                string strSerialNumber;
                string strVendor;
                DateTime dtExpDate;

                Decryption.GetOutput(response, out strSerialNumber, out strVendor, out dtExpDate);

                if ((strVendor == "") || (strSerialNumber == ""))
                {
                    strAlert = "Issue with activation: corrupt response";
                }
                else
                {
                    var organizationData = ServerUtility.GetOrganizationData(false);
                    if (organizationData == null)
                    {
                        strAlert = "Issue with activation: could not retrieve the organization unique name and Id";
                    }
                    else
                    {
                        // Both sides are lowercased, so a vendor written as MyOrg matches a unique
                        // name of myorg.
                        bool bUnique = organizationData.UniqueName.ToLower().Equals(strVendor.ToLower())
                        && organizationData.Id.ToString().ToLower().Equals(strSerialNumber.ToLower());

                        if (!bUnique)
                        {
                            strAlert = "Issue with activation: there is a validation issue with your PowerPack";
                        }
                        else
                        {
                            // An expiry date earlier than today counts as expired; an expiry date
                            // of today is still valid.
                            expired = dtExpDate.CompareTo(DateTime.Today) < 0;
                            available = true;
                            validated = true;

                        }
                    }

                }
            }
            // Written on every path, so registered becomes true only when the organization
            // matches.
            powerPack.PowerPackConfig.Expired = expired;
            powerPack.PowerPackConfig.Registered = available;
            powerPack.PowerPackLoaded(validated, strAlert);
            return validated;
        }

        /// <summary>
        /// The licence record Load read: its licence value is validated against the organization, which sets the
        /// config and reports the result.
        /// </summary>
        void HandleValidated(string valueType, bool expired, string licenseValue)
        {
            ValidateSerial(licenseValue);
        }

        /// <summary>
        /// Reports the result without changing the config, which keeps the state seeded in Load.
        /// </summary>
        void HandleValidated(bool validated, string strAlert)
        {
            powerPack.PowerPackLoaded(validated, strAlert);
        }

        void LoadFailed(Exception ex)
        {
            // For an exception A that wraps B, the message is the prefix, then A, a dash and B;
            // deeper inner exceptions are left out.
            string message = "Project Online Power Pack: activation issue - " + ex.Message;

            if (ex.InnerException != null)
            {
                message += " - " + ex.InnerException.Message;
            }

            HandleValidated(false, message);
        }

        bool isOnPremise(JsonValue record)
        {
            // True when the record's POName field, cast to string, equals the configured
            // PONameValue.
            return (string)record[this.powerPack.ConfigKey.POName] == this.powerPack.ConfigKey.PONameValue;
        }

        JsonValue GetLicenseKey(JsonValue record)
        {
            // Returns the record's field named by POValue, uncast.
            return record[this.powerPack.ConfigKey.POValue];
        }


    }
}
