namespace TelriNia.Xrm.PowerPack.PowerWebFormConfiguration
{
	using System;
	using System.Json;
	
	public partial class PowerWebFormConfigurationViewModel
	{
		
		///
		/// <summary>Handles the setup records returned by RetrieveSetup
		/// </summary>
		///
		private void RetrieveSetupCompleted(string json, bool success, string message)
		{
			if ((success == false))
			{
				this.HandleJsonError(json, message);
				return;
			}
			try
			{
				JsonArray results = (JsonArray)JsonValue.Parse(json)["d"]["results"];
				// The prefix is the stored form of the name only; the PropertyItem keeps the bare name.
				foreach (JsonValue result in results)
				{
					string value = this.GetJsonValue(result["powf_Value"]);
					this.SetupProperties.Add(new PropertyItem {Id = new Guid(this.GetJsonValue(result["powf_powerwebformconfigurationId"])), Name = this.GetJsonValue(result["powf_name"]).Substring(PFX_SETUP.Length), Value = value, OValue = value});
				}
				if ((results.Count == 0))
				{
					this.CreateDefaultSetup();
				}
			}
			catch (Exception exception)
			{
				this.RaiseExceptionMessage(exception);
			}
		}
	}
}
