using System;
using Microsoft.Xrm.Sdk;

namespace TelriNia.Xrm.PowerPack.PowerMap.Geocode
{
	/// <summary>
	/// The geocoding plugin that runs the Pre-Create and Pre-Update steps GeocodePluginMgrPlugin
	/// registers (its plugin type carries the manager's plugin name). The step configuration names
	/// the address and lat/long fields; the found latitude and longitude are written into the
	/// target, so the operation saves them.
	/// </summary>
	public class GeocodePlugin : IPlugin
	{
		protected string m_strConfig = null;

		public GeocodePlugin(string strUnsecureConfig, string strSecureConfig)
		{
			m_strConfig = strUnsecureConfig;
		}

		public void Execute(IServiceProvider pvdr)
		{
			IPluginExecutionContext pctxExec = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));		// Execution context
			IOrganizationServiceFactory pfac = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
			IOrganizationService svc = pfac.CreateOrganizationService(pctxExec.UserId);										// Organization service
			ITracingService trc = (ITracingService)pvdr.GetService(typeof(ITracingService));								// Tracing service object

			Entity entTarget = pctxExec.InputParameters.Contains(@"Target") ? pctxExec.InputParameters[@"Target"] as Entity : null;
			if (entTarget == null)
			{
				return;
			}

			MapEntityInfo info = MapEntityInfo.GetEntityInfo(entTarget.LogicalName, m_strConfig);
			if (info == null || !info.IsValid)
			{
				throw new GeocodingException(@"The step configuration needs the latitude and longitude fields and a postal code or city and region field: " + m_strConfig);
			}

			IGeocoder geocoder = new GeocoderBing();
			if (!geocoder.KeyIsAvailable(svc))
			{
				trc.Trace(@"No Bing Maps key is configured; " + entTarget.LogicalName + @" is not geocoded.");
				return;
			}

			// On Update the target holds only the changed fields; the others come from the PreImage.
			Entity entPreImage = pctxExec.PreEntityImages.Contains(@"PreImage") ? pctxExec.PreEntityImages[@"PreImage"] : null;
			double dLatitude = 0, dLongitude = 0;
			if (geocoder.Geocode(GetValue(info.Line1Field, entTarget, entPreImage), GetValue(info.Line2Field, entTarget, entPreImage),
				GetValue(info.CityField, entTarget, entPreImage), GetValue(info.StateOrProvinceField, entTarget, entPreImage),
				GetValue(info.PostalCodeField, entTarget, entPreImage), GetValue(info.CountryField, entTarget, entPreImage), svc, ref dLatitude, ref dLongitude))
			{
				entTarget[info.LatitudeField] = dLatitude;
				entTarget[info.LongitudeField] = dLongitude;
			}
			else
			{
				trc.Trace(@"The address of " + entTarget.LogicalName + @" was not found.");
			}
		}

		protected string GetValue(string strField, Entity entTarget, Entity entPreImage)
		{
			if (strField == null)
			{
				return null;
			}

			return entTarget.Contains(strField) ? entTarget.GetAttributeValue<string>(strField) : (entPreImage != null ? entPreImage.GetAttributeValue<string>(strField) : null);
		}
	}
}
