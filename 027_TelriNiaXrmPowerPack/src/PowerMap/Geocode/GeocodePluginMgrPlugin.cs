/*
 * Keeps geocode plugin step registrations in line with records of the new_pp_pm_geocodeplugin
 * entity, whose new_name column names the entity to geocode. Execute reads the record's image,
 * then picks CreateSteps, ModifySteps or DeleteSteps from the message and the
 * new_registerpluginsteps flag. Each of these works through a PluginStepManager built for that
 * entity. The registered set is a Pre-Create step plus a filtered Pre-Update step with one
 * pre-image, and both steps carry the same configuration XML. GetAttributeList,
 * GetAttributeListLatLong and GetConfigXml rebuild the attribute lists and the XML from the
 * record's field-name columns on every call.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace TelriNia.Xrm.PowerPack.PowerMap.Geocode
{
	public class GeocodePluginMgrPlugin : IPlugin
	{
		#region Plugin Members and Constructor
		protected static readonly string s_strPluginName = @"PowerPack.PowerMap.Geocode - Plugin Manager";
		#endregion

		/// <summary>
		/// Work happens only for the configuration entity at stage 30 or later. The image named
		/// PostImage must be registered, or the call fails with an InvalidPluginExecutionException
		/// before any step is touched.
		/// </summary>
		public void Execute(IServiceProvider pvdr)
		{
			IPluginExecutionContext pctxExec = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));		// Execution context
			IOrganizationServiceFactory pfac = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
			// Step records are written with this service, which runs as the user taken from the
			// context.
			IOrganizationService svc = pfac.CreateOrganizationService(pctxExec.UserId);										// Organization service
			ITracingService trc = (ITracingService)pvdr.GetService(typeof(ITracingService));								// Tracing service object

			// Only continue from the main operation stage onward
			if (pctxExec.Stage < 30 || !pctxExec.PrimaryEntityName.Equals(@"new_pp_pm_geocodeplugin", StringComparison.InvariantCultureIgnoreCase))
			{
				return;
			}

			// Get the post image and determine what type of message we are running
			string strMessageName = pctxExec.MessageName;

			Entity entPostImage = null;

			// On Delete, the image named PostImage is read from the pre-entity images; every other
			// message reads it from the post-entity images. Either way the image must hold
			// new_name, the entity whose steps are managed.
			if (strMessageName == PluginStepManager.MESSAGE_DELETE)
			{
				if (!pctxExec.PreEntityImages.Contains(@"PostImage") || pctxExec.PreEntityImages[@"PostImage"] == null)
				{
					throw new InvalidPluginExecutionException(@"Update or Create messages require that a post-operation image be registered with this plugin.");
				}

				entPostImage = pctxExec.PreEntityImages[@"PostImage"];
			}
			else
			{
				if (!pctxExec.PostEntityImages.Contains(@"PostImage") || pctxExec.PostEntityImages[@"PostImage"] == null)
				{
					throw new InvalidPluginExecutionException(@"Update or Create messages require that a post-operation image be registered with this plugin.");
				}

				entPostImage = pctxExec.PostEntityImages[@"PostImage"];
			}

			if (!entPostImage.Contains(@"new_name"))
			{
				throw new InvalidPluginExecutionException(@"Please specify a value for new_name.");
			}

			// Get plugin step information
			string strEntityName = entPostImage.GetAttributeValue<string>(@"new_name");
			// A missing flag counts as false, so an Update without it removes the steps.
			bool bRegister = entPostImage.Contains(@"new_registerpluginsteps") ? entPostImage.GetAttributeValue<bool>(@"new_registerpluginsteps") : false;

			PluginStepManager mgrStep = null;
			// Create with the flag off does nothing, Update with it off deletes, and Delete always
			// deletes. Any other message matches no case, leaves mgrStep null and does nothing.
			switch (strMessageName)
			{
				case PluginStepManager.MESSAGE_CREATE:
					// Re-Create plugin steps
					if (bRegister)
					{
						mgrStep = new PluginStepManager(s_strPluginName, strEntityName, null, svc);
						CreateSteps(mgrStep, entPostImage, svc);
					}
					// Ignore if this has the false flag set
					else
					{
						// Do nothing. Do not delete the step if it does not currently exist
					}
					break;
				case PluginStepManager.MESSAGE_UPDATE:
					mgrStep = new PluginStepManager(s_strPluginName, strEntityName, null, svc);

					if (bRegister)
					{
						// Update plugin steps
						ModifySteps(mgrStep, entPostImage, svc);
					}
					else
					{
						// Delete plugin steps
						DeleteSteps(mgrStep, svc);
					}
					break;
				case PluginStepManager.MESSAGE_DELETE:
					mgrStep = new PluginStepManager(s_strPluginName, strEntityName, null, svc);
					// Delete plugin steps
					DeleteSteps(mgrStep, svc);
					break;
			}
		}

		/// <summary>
		/// Registers both steps at rank 1, synchronous, with server deployment. The Pre-Create step
		/// gets no attribute filter. The Pre-Update step is filtered on the address fields, and its
		/// pre-image, named PreImage, lists the address fields plus latitude and longitude.
		/// ModifySteps deletes any existing steps before calling this.
		/// </summary>
		protected void CreateSteps(PluginStepManager mgr, Entity entPostImage, IOrganizationService svc)
		{
			string strPrimaryEntity = mgr.PrimaryEntityName;
			string strAtts = GetAttributeList(entPostImage);
			string strAttsLatLong = GetAttributeListLatLong(entPostImage);
			string strConfigXml = GetConfigXml(entPostImage);

			// Pre-Create
			Guid gidStepPreCreate = mgr.CreateStep(
				PluginStepManager.MESSAGE_CREATE, @"PowerPack.PowerMap.Geocode - Pre-Create for " + strPrimaryEntity,
				@"Geocode the new " + strPrimaryEntity + @" entity.",
				PluginStepManager.Stage.PreOperation, 1, null, strConfigXml, PluginStepManager.SupportedDeployment.Server,
				PluginStepManager.ExecutionMode.Synchronous, null, svc);

			// Pre-Update
			Guid gidStepPreUpdate = mgr.CreateStep(
				PluginStepManager.MESSAGE_UPDATE, @"PowerPack.PowerMap.Geocode - Pre-Update for " + strPrimaryEntity,
				@"Geocode the " + strPrimaryEntity + @" entity after an update, then save the created fields.",
				PluginStepManager.Stage.PreOperation, 1, strAtts, strConfigXml, PluginStepManager.SupportedDeployment.Server,
				PluginStepManager.ExecutionMode.Synchronous, null, svc);

			// Pre-Update image
			Guid gidStepPreUpdateImage = mgr.CreateStepImage(gidStepPreUpdate, @"PreImage", null, strAttsLatLong,
				PluginStepManager.ImageType.Preimage, @"PreImage", @"Target", svc);
		}

		/// <summary>
		/// When the steps look intact, updates them in place: the Pre-Create configuration, the
		/// Pre-Update filter and configuration, and the single image's attribute list. Otherwise it
		/// deletes whatever exists and registers a fresh set.
		/// </summary>
		protected void ModifySteps(PluginStepManager mgr, Entity entPostImage, IOrganizationService svc)
		{
			Entity entStepPreCreate = mgr.GetStep(PluginStepManager.MESSAGE_CREATE, svc);
			Entity entStepPreUpdate = mgr.GetStep(PluginStepManager.MESSAGE_UPDATE, svc);
			Entity[] entsStepImages = null;

			bool bValidSteps = false;

			if (entStepPreCreate != null && entStepPreUpdate != null)
			{
				entsStepImages = mgr.GetStepImages(entStepPreUpdate.Id, svc);
				// The steps count as intact only when both exist and the Pre-Update step has
				// exactly one image. Any other image count, or none (null), sends control to the
				// rebuild branch below.
				bValidSteps = entsStepImages != null && entsStepImages.Length == 1;
			}

			if (bValidSteps)
			{
				string strAtts = GetAttributeList(entPostImage);
				string strAttsLatLong = GetAttributeListLatLong(entPostImage);
				string strConfigXml = GetConfigXml(entPostImage);

				// Update Step - Pre-Create
				Entity entPreCreate = new Entity(PluginStepManager.ENTITY_STEP);
				entPreCreate.Id = entStepPreCreate.Id;
				entPreCreate[PluginStepManager.ATT_CONFIG] = strConfigXml;

				svc.Update(entPreCreate);

				// Update Step - Pre-Update
				Entity entPreUpdate = new Entity(PluginStepManager.ENTITY_STEP);
				entPreUpdate.Id = entStepPreUpdate.Id;
				entPreUpdate[PluginStepManager.ATT_FILTER] = strAtts;
				entPreUpdate[PluginStepManager.ATT_CONFIG] = strConfigXml;

				svc.Update(entPreUpdate);

				// Update Pre-Update Step Image
				Entity entPreUpdateImage = new Entity(PluginStepManager.ENTITY_STEP_IMAGE);
				// Index 0 is sure to exist here because bValidSteps required exactly one image.
				entPreUpdateImage.Id = entsStepImages[0].Id;
				entPreUpdateImage[PluginStepManager.ATT_ATTS] = strAttsLatLong;
				// The step reference is set along with the attribute list, tying the image to the
				// Pre-Update step it was found under.
				entPreUpdateImage[PluginStepManager.ATT_STEP] = new EntityReference(PluginStepManager.ENTITY_STEP, entStepPreUpdate.Id);

				svc.Update(entPreUpdateImage);
			}
			else
			{
				// We need to renew all the steps because we can't be sure of their current state
				if (entStepPreCreate != null || entStepPreUpdate != null)
				{
					// Runs only if at least one step was found; with neither step present,
					// CreateSteps runs alone.
					DeleteSteps(mgr, svc);
				}

				CreateSteps(mgr, entPostImage, svc);
			}
		}

		/// <summary>
		/// Each step is looked up and removed on its own, so a partial set is still cleaned up,
		/// such as a single step or an update step without images. The Pre-Update step's images are
		/// deleted first, then the step itself.
		/// </summary>
		protected void DeleteSteps(PluginStepManager mgr, IOrganizationService svc)
		{
			Entity entStepPreCreate = mgr.GetStep(PluginStepManager.MESSAGE_CREATE, svc);

			if (entStepPreCreate != null)
			{
				svc.Delete(PluginStepManager.ENTITY_STEP, entStepPreCreate.Id);
			}

			Entity entStepPreUpdate = mgr.GetStep(PluginStepManager.MESSAGE_UPDATE, svc);

			if (entStepPreUpdate != null)
			{
				Entity[] entsStepImages = mgr.GetStepImages(entStepPreUpdate.Id, svc);

				// The null check in the loop condition covers a step with no images.
				for (int i = 0; entsStepImages != null && i < entsStepImages.Length; i++)
				{
					svc.Delete(PluginStepManager.ENTITY_STEP_IMAGE, entsStepImages[i].Id);
				}

				svc.Delete(PluginStepManager.ENTITY_STEP, entStepPreUpdate.Id);
			}
		}

		/// <summary>
		/// Joins the configured address field names with commas in a fixed order: country/region,
		/// address line, sub-municipality, municipality, subdivision, postal code. Returns null
		/// when none are present. Example: with only new_countryregionfield = "country" and
		/// new_postalcodefield = "zip", the result is "country,zip".
		/// </summary>
		protected string GetAttributeList(Entity entPostImage)
		{
			string strAtts = null;

			if (entPostImage.Contains("new_countryregionfield"))
			{
				strAtts = (strAtts != null ? strAtts + "," : "") + entPostImage.GetAttributeValue<string>("new_countryregionfield");
			}

			if (entPostImage.Contains("new_addresslinefield"))
			{
				strAtts = (strAtts != null ? strAtts + "," : "") + entPostImage.GetAttributeValue<string>("new_addresslinefield");
			}

			if (entPostImage.Contains("new_submunicipalityfield"))
			{
				strAtts = (strAtts != null ? strAtts + "," : "") + entPostImage.GetAttributeValue<string>("new_submunicipalityfield");
			}

			if (entPostImage.Contains("new_municipalityfield"))
			{
				strAtts = (strAtts != null ? strAtts + "," : "") + entPostImage.GetAttributeValue<string>("new_municipalityfield");
			}

			if (entPostImage.Contains("new_countrysubdivisionregionfield"))
			{
				strAtts = (strAtts != null ? strAtts + "," : "") + entPostImage.GetAttributeValue<string>("new_countrysubdivisionregionfield");
			}

			if (entPostImage.Contains("new_postalcodefield"))
			{
				strAtts = (strAtts != null ? strAtts + "," : "") + entPostImage.GetAttributeValue<string>("new_postalcodefield");
			}

			return strAtts;
		}

		/// <summary>
		/// Builds the same list with the latitude and then the longitude field names appended. If
		/// the address list is null, the first name appended starts the list without a leading
		/// comma.
		/// </summary>
		protected string GetAttributeListLatLong(Entity entPostImage)
		{
			string strAtts = GetAttributeList(entPostImage);

			if (entPostImage.Contains("new_latitudefield"))
			{
				strAtts = (strAtts != null ? strAtts + "," : "") + entPostImage.GetAttributeValue<string>("new_latitudefield");
			}

			if (entPostImage.Contains("new_longitudefield"))
			{
				strAtts = (strAtts != null ? strAtts + "," : "") + entPostImage.GetAttributeValue<string>("new_longitudefield");
			}

			return strAtts;
		}

		/// <summary>
		/// Builds one self-closing element with an attribute for each field-name column present, in
		/// the list order plus latitude and longitude. With none present the result is
		/// "&lt;PowerPack.PowerMap.Geocode.Config /&gt;"; with only postal code "zip" it is
		/// "&lt;PowerPack.PowerMap.Geocode.Config PostalCodeFieldName="zip" /&gt;".
		/// </summary>
		protected string GetConfigXml(Entity entPostImage)
		{
			string strConfigXml = @"<PowerPack.PowerMap.Geocode.Config ";

			if (entPostImage.Contains("new_countryregionfield"))
			{
				strConfigXml += @"CountryRegionFieldName=""" + entPostImage.GetAttributeValue<string>("new_countryregionfield") + @""" ";
			}

			if (entPostImage.Contains("new_addresslinefield"))
			{
				strConfigXml += @"AddressLineFieldName=""" + entPostImage.GetAttributeValue<string>("new_addresslinefield") + @""" ";
			}

			if (entPostImage.Contains("new_submunicipalityfield"))
			{
				strConfigXml += @"SubMunicipalityFieldName=""" + entPostImage.GetAttributeValue<string>("new_submunicipalityfield") + @""" ";
			}

			if (entPostImage.Contains("new_municipalityfield"))
			{
				strConfigXml += @"MunicipalityFieldName=""" + entPostImage.GetAttributeValue<string>("new_municipalityfield") + @""" ";
			}

			if (entPostImage.Contains("new_countrysubdivisionregionfield"))
			{
				strConfigXml += @"CountrySubdivisionRegionFieldName=""" + entPostImage.GetAttributeValue<string>("new_countrysubdivisionregionfield") + @""" ";
			}

			if (entPostImage.Contains("new_postalcodefield"))
			{
				strConfigXml += @"PostalCodeFieldName=""" + entPostImage.GetAttributeValue<string>("new_postalcodefield") + @""" ";
			}

			if (entPostImage.Contains("new_latitudefield"))
			{
				strConfigXml += @"LatitudeFieldName=""" + entPostImage.GetAttributeValue<string>("new_latitudefield") + @""" ";
			}

			if (entPostImage.Contains("new_longitudefield"))
			{
				strConfigXml += @"LongitudeFieldName=""" + entPostImage.GetAttributeValue<string>("new_longitudefield") + @""" ";
			}

			// The opening text and each attribute end with a space, so the close tag always
			// follows a space.
			strConfigXml += @"/>";

			return strConfigXml;
		}

	}
}
