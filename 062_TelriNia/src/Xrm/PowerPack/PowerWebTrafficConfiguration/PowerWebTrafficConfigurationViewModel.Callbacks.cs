using System;
using System.Json;

namespace TelriNia.Xrm.PowerPack.PowerWebTrafficConfiguration
{
    public partial class PowerWebTrafficConfigurationViewModel
    {
        /// <summary>
        /// The setup rows that RetrieveSetup asked for: each becomes a line of the grid, its stored value also kept
        /// as OValue, so that SaveSetup sends only the lines changed since.
        /// </summary>
        private void RetrieveSetupCallback(string json, bool success, string message)
        {
            if (!success)
            {
                showError(json, message);
                return;
            }
            try
            {
                foreach (JsonValue result in (JsonArray)JsonValue.Parse(json)["d"]["results"])
                {
                    string name = retrieveValue(result[ConfigKey.POName]);
                    string value = retrieveValue(result[ConfigKey.POValue]);
                    SetupProperties.Add(new PropertyItem
                    {
                        Id = new Guid(retrieveValue(result[ConfigKey.PrimaryKey])),
                        Name = name,
                        Value = value,
                        OValue = value
                    });
                }
                IsBusy = false;
            }
            catch (Exception ex)
            {
                showError(ex);
            }
        }

        /// <summary>
        /// The web-tracking script that the pack's query returns: "Copy Script" puts it on the clipboard.
        /// </summary>
        private void RetrieveWebTrafficCodeCallback(string json, bool success, string message)
        {
            if (!success)
            {
                showError(json, message);
                return;
            }
            try
            {
                WebTrafficCode = retrieveValue(JsonValue.Parse(json)["d"]);
                IsBusy = false;
            }
            catch (Exception ex)
            {
                showError(ex);
            }
        }
    }
}
