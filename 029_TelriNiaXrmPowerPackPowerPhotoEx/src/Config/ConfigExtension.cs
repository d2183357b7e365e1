/*
 * Runs one command per call and returns this object's state afterwards; the start of the command
 * string picks whether photos are loaded, settings are read, saved or reset, or an older setup is
 * repaired. Settings are name/value rows of pw_poapplicationconfiguration, and
 * RefreshConfiguration is where they are read into _cfgParams, missing rows are created and, on
 * save or reset, old rows are replaced. SaveParameters parses the posted JSON into a ConfigParams
 * and hands it to RefreshConfiguration as the source of new values. RepairSetupMessed and
 * UpgradeSolutionIfNeeded only touch the upgraded flag and solution components, and Success turns
 * true once a branch finishes without throwing.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.Configuration;
using TelriNia.Xrm.PowerPack.PowerPhoto.Extensions.Photo;
using TelriNia.Xrm.PowerPack.Registration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace TelriNia.Xrm.PowerPack.PowerPhoto.Extensions.Config
{
    /// <summary>
    /// Only members marked DataMember take part in data-contract serialization, so the four
    /// properties below form the serialized shape of this object.
    /// </summary>
    [DataContract]
    public class ConfigExtension : DrariVan
    {
        /// <summary>
        /// Filled by RefreshConfiguration, which every command except Fix calls; under Fix it stays
        /// null on a new instance.
        /// </summary>
        ConfigParams _cfgParams;
        /// <summary>
        /// Set only by the Photos command; every other command leaves it null on a new instance.
        /// </summary>
        List<PhotoRecord> _lstCustomImages;
        bool success = false;
        /// <summary>
        /// Raised by RepairSetupMessed when at least one name was rewritten, or by
        /// UpgradeSolutionIfNeeded when exactly one pw_popackage entity is found; nothing in this
        /// class sets it back to false.
        /// </summary>
        bool upgraded = false;
        // The feature code of the licence, as PhotoExtension's "save" names it.
        const string ComponentName = "PowerPhoto";

        public ConfigExtension()
        {
        }

        #region Props
        /// <summary>
        /// All four setters below discard what they are given, so these properties only report
        /// fields that this class sets itself.
        /// </summary>
        [DataMember]
        public bool Success
        {
            get { return success; }
            set { }
        }
        [DataMember]
        public ConfigParams Params
        {
            get { return _cfgParams; }
            set { }
        }
        [DataMember]
        public List<PhotoRecord> Photos
        {
            get { return _lstCustomImages; }
            set { }
        }
        [DataMember]
        public bool Upgraded
        {
            get { return upgraded; }
            set { }
        }
        #endregion

        #region Public

        /// <summary>
        /// The prefix picks the action; "Photos" and "Save" drop the prefix and one separator character
        /// before passing the rest on. An unknown prefix throws, so Success is only set after a branch
        /// completes.
        /// </summary>
        public override string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc)
        {
            // "Photos" plus one separator is seven characters, so Substring(7) throws
            // ArgumentOutOfRangeException when nothing follows the prefix; with "Photos:abc",
            // "abc" is passed on.
            if (strParams.StartsWith("Photos"))
            {
                // The registration check runs only on this branch and before any settings are
                // read; the other commands skip it.
                LicenseKeyStatus.ConfirmRegistration(new Registration.ConfigEntityInfo() { EntityName = "pw_poapplicationconfiguration", NameField = "pw_name", ValueField = "pw_value", NameFieldValue = "PowerPhoto" }, ComponentName, pvdr);
                // Settings must be loaded first because GetPhotos receives _cfgParams.
                RefreshConfiguration(pvdr);
                _lstCustomImages = new PhotoExtension().GetPhotos(pvdr, _cfgParams, strParams.Substring(7));
            }
            else if (strParams.StartsWith("Config"))
            {
                RefreshConfiguration(pvdr);
                // Runs after the refresh, so a Config call also creates any missing setting rows
                // before looking for the pw_popackage entity.
                UpgradeSolutionIfNeeded(pvdr);
            }
            else if (strParams.StartsWith("Save"))
            {
                // "Save" is four characters, so Substring(5) skips one separator; a bare "Save"
                // throws ArgumentOutOfRangeException before the empty check is reached.
                string json = strParams.Substring(5);
                // Only an empty payload is refused here; anything else goes on to the JSON
                // serializer, which throws on malformed input.
                if (json == "")
                    throw new ArgumentNullException("PowerPOReporting::  Trying to save CRM Reporting but nothing to save.");
                SaveParameters(pvdr, json);
            }
            else if (strParams.StartsWith("Reset"))
            {
                // forced with no existing config rewrites every setting with its built-in default,
                // e.g. resize_height becomes 305 whatever it held before.
                RefreshConfiguration(pvdr, true);
            }
            else if (strParams.StartsWith("Fix"))
            {
                // Fix never reads settings, so Params is not refreshed by this command.
                RepairSetupMessed(pvdr);
            }
            else
            {
                throw new ArgumentException("Format of string has been entered wrong.");
            }

            success = true;
            return ToJSONString();
        }
        #endregion

        #region Private: Core
        /// <summary>
        /// Works in one of two modes. With forced false and no existingConfig it reads settings,
        /// keeping the newest row per name and creating rows only for names that have none. With
        /// forced or an existingConfig it reads no values: it records the ids of every known
        /// setting row, writes all twelve settings afresh from existingConfig (or the defaults when
        /// only forced), then deletes the recorded rows. Either way it ends by filling
        /// MaximumFileSize.
        /// </summary>
        private void RefreshConfiguration(IServiceProvider svcPvdr, bool forced = false, ConfigParams existingConfig = null)
        {
            IOrganizationServiceFactory svcF = (IOrganizationServiceFactory)svcPvdr.GetService(typeof(IOrganizationServiceFactory));
            // A null user id gives a service that acts as the system user, so the reads and writes
            // below do not depend on the caller's own privileges.
            IOrganizationService svc = svcF.CreateOrganizationService(null);

            QueryExpression qry = new QueryExpression();
            qry.EntityName = "pw_poapplicationconfiguration";
            qry.ColumnSet = new ColumnSet(new string[] { "pw_name", "pw_value" });
            // Newest rows come first, so when a name appears more than once the first row seen,
            // the latest one, is the one used.
            qry.Orders.Add(new OrderExpression("createdon", OrderType.Descending));
            // The read takes no shared locks and can see rows not yet committed.
            qry.NoLock = true;
            EntityCollection entities = svc.RetrieveMultiple(qry);


            if (entities != null)
            {
                _cfgParams = new ConfigParams();
                bool ok_addText = false, ok_displayOriginalFile = false, ok_removeText = false,
                    ok_resizeHeight = false, ok_resizePhoto = false, ok_resizeWidth = false,
                    ok_saveOriginalFile = false, ok_thumbnailText = false, ok_viewText = false,
                    ok_setDefaultText = false, ok_setRecordImageText = false, ok_saveImageLocal = false;

                // Ids of rows to delete afterwards; only filled in save or reset mode.
                List<Guid> lstGuids = new List<Guid>();
                foreach (Entity e in entities.Entities)
                {
                    // In this mode no ok_ flag is ever set, which is what makes every setting be
                    // rewritten below.
                    if (existingConfig != null || forced)
                    {
                        string[] settingNames = new string[]
                        {
                                "add_text", "display_originalfile", "remove_text", "resize_height", "resize_photo", "resize_width",
                                "saveoriginalfile", "thumbnail_text", "view_text", "setdefault_text", "setrecordimage_text", "savelocalfile"
                        };

                        // Names outside this list are neither read nor deleted, so rows this class
                        // does not manage survive a reset.
                        if (settingNames.Contains(e.GetAttributeValue<string>("pw_name")))
                        {
                            lstGuids.Add(e.Id);
                        }
                    }
                    else
                    {
                        //Refesh default settings
                        switch (e.GetAttributeValue<string>("pw_name"))
                        {
                            // continue, not break, moves on to the next row of the foreach,
                            // skipping older duplicates of a name already read.
                            case "add_text":
                                if (ok_addText) continue;
                                _cfgParams.AddText = e.GetAttributeValue<string>("pw_value");
                                ok_addText = true;
                                break;
                            case "display_originalfile":
                                if (ok_displayOriginalFile) continue;
                                // Only the exact text "1" means true; anything else, null
                                // included, is false.
                                _cfgParams.DisplayOriginalFile = e.GetAttributeValue<string>("pw_value") == "1" ? true : false;
                                ok_displayOriginalFile = true;
                                break;
                            case "remove_text":
                                if (ok_removeText) continue;
                                _cfgParams.RemoveText = e.GetAttributeValue<string>("pw_value");
                                ok_removeText = true;
                                break;
                            case "resize_height":
                                if (ok_resizeHeight) continue;
                                // Convert.ToInt32 turns a null value into 0 and throws
                                // FormatException on non-numeric text, which leaves Execute
                                // unfinished.
                                _cfgParams.ResizeHeight = Convert.ToInt32(e.GetAttributeValue<string>("pw_value"));
                                ok_resizeHeight = true;
                                break;
                            case "resize_photo":
                                if (ok_resizePhoto) continue;
                                // Unlike the other flags, only "0" means false here, so null or
                                // any other value turns resizing on.
                                _cfgParams.ResizePhoto = e.GetAttributeValue<string>("pw_value") == "0" ? false : true;
                                ok_resizePhoto = true;
                                break;
                            case "resize_width":
                                if (ok_resizeWidth) continue;
                                _cfgParams.ResizeWidth = Convert.ToInt32(e.GetAttributeValue<string>("pw_value"));
                                ok_resizeWidth = true;
                                break;
                            case "saveoriginalfile":
                                if (ok_saveOriginalFile) continue;
                                _cfgParams.SaveOriginalFile = e.GetAttributeValue<string>("pw_value") == "1" ? true : false;
                                ok_saveOriginalFile = true;
                                break;
                            case "thumbnail_text":
                                if (ok_thumbnailText) continue;
                                _cfgParams.ThumbnailText = e.GetAttributeValue<string>("pw_value");
                                ok_thumbnailText = true;
                                break;
                            case "view_text":
                                if (ok_viewText) continue;
                                _cfgParams.ViewText = e.GetAttributeValue<string>("pw_value");
                                ok_viewText = true;
                                break;
                            case "setdefault_text":
                                if (ok_setDefaultText) continue;
                                _cfgParams.SetDefaultText = e.GetAttributeValue<string>("pw_value");
                                ok_setDefaultText = true;
                                break;
                            case "setrecordimage_text":
                                if (ok_setRecordImageText) continue;
                                _cfgParams.SetRecordImageText = e.GetAttributeValue<string>("pw_value");
                                ok_setRecordImageText = true;
                                break;
                            case "savelocalfile":
                                if (ok_saveImageLocal) continue;
                                _cfgParams.SaveImageLocal = e.GetAttributeValue<string>("pw_value") == "1" ? true : false;
                                ok_saveImageLocal = true;
                                break;
                            // Rows with other names are skipped.
                            default:
                                continue;
                        }
                    }
                }

                // Each block below fills a setting that no row supplied, from existingConfig when
                // saving or else from a built-in default, and stores it as a new row so the next
                // read finds it; booleans are written as "1" or "0" and integers as decimal text.
                if (!ok_addText)
                {
                    // For example, a first call on an empty table creates twelve rows, among them
                    // add_text "Add ...", resize_height "305" and resize_width "225".
                    _cfgParams.AddText = existingConfig != null ? existingConfig.AddText : "Add ...";
                    commitCfg(svc, "add_text", _cfgParams.AddText);
                }
                if (!ok_displayOriginalFile)
                {
                    _cfgParams.DisplayOriginalFile = existingConfig != null ? existingConfig.DisplayOriginalFile : false;
                    commitCfg(svc, "display_originalfile", _cfgParams.DisplayOriginalFile ? "1" : "0");
                }
                if (!ok_removeText)
                {
                    _cfgParams.RemoveText = existingConfig != null ? existingConfig.RemoveText : "Remove";
                    commitCfg(svc, "remove_text", _cfgParams.RemoveText);
                }
                if (!ok_resizeHeight)
                {
                    _cfgParams.ResizeHeight = existingConfig != null ? existingConfig.ResizeHeight : 305;
                    commitCfg(svc, "resize_height", _cfgParams.ResizeHeight.ToString());
                }
                if (!ok_resizePhoto)
                {
                    _cfgParams.ResizePhoto = existingConfig != null ? existingConfig.ResizePhoto : true;
                    commitCfg(svc, "resize_photo", _cfgParams.ResizePhoto ? "1" : "0");
                }
                if (!ok_resizeWidth)
                {
                    _cfgParams.ResizeWidth = existingConfig != null ? existingConfig.ResizeWidth : 225;
                    commitCfg(svc, "resize_width", _cfgParams.ResizeWidth.ToString());
                }
                if (!ok_saveOriginalFile)
                {
                    _cfgParams.SaveOriginalFile = existingConfig != null ? existingConfig.SaveOriginalFile : false;
                    commitCfg(svc, "saveoriginalfile", _cfgParams.SaveOriginalFile ? "1" : "0");
                }
                if (!ok_thumbnailText)
                {
                    _cfgParams.ThumbnailText = existingConfig != null ? existingConfig.ThumbnailText : "Thumbnail";
                    commitCfg(svc, "thumbnail_text", _cfgParams.ThumbnailText);
                }
                if (!ok_viewText)
                {
                    _cfgParams.ViewText = existingConfig != null ? existingConfig.ViewText : "View Record";
                    commitCfg(svc, "view_text", _cfgParams.ViewText);
                }
                if (!ok_setDefaultText)
                {
                    _cfgParams.SetDefaultText = existingConfig != null ? existingConfig.SetDefaultText : "Set as Default";
                    commitCfg(svc, "setdefault_text", _cfgParams.SetDefaultText);
                }
                if (!ok_setRecordImageText)
                {
                    _cfgParams.SetRecordImageText = existingConfig != null ? existingConfig.SetRecordImageText : "Set as Record Image";
                    commitCfg(svc, "setrecordimage_text", _cfgParams.SetRecordImageText);
                }
                if (!ok_saveImageLocal)
                {
                    _cfgParams.SaveImageLocal = existingConfig != null ? existingConfig.SaveImageLocal : false;
                    commitCfg(svc, "savelocalfile", _cfgParams.SaveImageLocal ? "1" : "0");
                }

                // Deletion runs only after the new rows exist; since reads take the newest row
                // first, the new values win even if some deletes never run.
                if (existingConfig != null || forced)
                {
                    deleteCfgs(svc, lstGuids);
                }
            }

            //Get maximum File Size
            try
            {
                // Kept apart from the settings: any failure here only sets MaximumFileSize to
                // "-N/A-" and does not undo the rows written above.
                QueryExpression qryMaxFileSize = new QueryExpression();
                qryMaxFileSize.EntityName = "organization";
                qryMaxFileSize.ColumnSet = new ColumnSet(new string[] { "maximumfilesize" });

                EntityCollection collMax = svc.RetrieveMultiple(qryMaxFileSize);
                if (collMax != null && collMax.Entities.Count > 0)
                {
                    // GetAttributeValue<int> yields 0 when the column is absent, which ends up as
                    // "0".
                    Int32 int_size = collMax.Entities[0].GetAttributeValue<int>("maximumfilesize");
                    // Integer division, then N0 formatting: 5242880 becomes 5120, shown as "5,120"
                    // in a culture that groups digits with commas.
                    int_size = int_size / 1024;
                    _cfgParams.MaximumFileSize = int_size.ToString("N0");
                }
            }
            catch (Exception)
            {
                _cfgParams.MaximumFileSize = "-N/A-";
            }
        }


        /// <summary>
        /// Saving is a refresh driven by the parsed input; a JSON literal null gives a null input,
        /// which turns it into an ordinary refresh that changes no stored value.
        /// </summary>
        private void SaveParameters(IServiceProvider svcPvdr, string strJSON)
        {
            ConfigParams input = extractConfig(strJSON);
            RefreshConfiguration(svcPvdr, false, input);
        }

        #endregion

        #region Private: Helpers
        /// <summary>
        /// The string is turned into UTF-16 bytes before the data-contract JSON reader parses it,
        /// and the stream is disposed in finally whether or not parsing throws.
        /// </summary>
        private ConfigParams extractConfig(string json)
        {
            ConfigParams cp = null;
            var mStream = new MemoryStream(Encoding.Unicode.GetBytes(json));
            try
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ConfigParams));
                cp = serializer.ReadObject(mStream) as ConfigParams;
            }
            finally
            {
                if (mStream != null)
                    mStream.Dispose();
            }
            return cp;
        }


        /// <summary>
        /// One Delete request per id, in list order; a failure stops the loop and leaves the
        /// remaining rows in place.
        /// </summary>
        private void deleteCfgs(IOrganizationService svc, List<Guid> ids)
        {
            foreach (Guid id in ids)
            {
                svc.Delete("pw_poapplicationconfiguration", id);
            }
        }

        /// <summary>
        /// Always creates a row, even when one with that name exists; newest-first reading or
        /// deleteCfgs settle the duplicates.
        /// </summary>
        private void commitCfg(IOrganizationService svc, string name, string value)
        {
            Entity e = new Entity("pw_poapplicationconfiguration");
            e["pw_name"] = name;
            e["pw_value"] = value;
            svc.Create(e);
        }

        /// <summary>
        /// Publishes customizations, renames setting rows whose names still hold the old tokens,
        /// publishes again if anything was renamed, then calls DeleteAll on two
        /// SolutionComponentManager instances built over customentity and webresource names.
        /// </summary>
        void RepairSetupMessed(IServiceProvider pvdr)
        {
            IOrganizationServiceFactory svcF = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService svc = svcF.CreateOrganizationService(null);

            PublishAll(svc);
            QueryExpression qry = new QueryExpression();
            qry.EntityName = "pw_poapplicationconfiguration";
            qry.ColumnSet = new ColumnSet(new string[] { "pw_name", "pw_value" });

            // Every name that still holds "picklist" or "&#59;" is rewritten below.
            qry.Criteria.FilterOperator = LogicalOperator.Or;
            qry.Criteria.AddCondition(new ConditionExpression("pw_name", ConditionOperator.Like, "%picklist%"));
            qry.Criteria.AddCondition(new ConditionExpression("pw_name", ConditionOperator.Like, "%&#59;%"));
            EntityCollection entities = svc.RetrieveMultiple(qry);
            if (entities != null && entities.Entities != null && entities.Entities.Count != 0)
            {
                foreach (Entity e in entities.Entities)
                {
                    string strOld = e.GetAttributeValue<string>("pw_name");
                    string strNew = strOld;
                    // Each match is replaced everywhere in the name, so "a_picklist&#59;b" ends as
                    // "a_osv;b"; a repeated match only repeats the same replacement.
                    Regex rxOld = new Regex("picklist|&#59;");
                    foreach (Match match in rxOld.Matches(strOld))
                    {
                        string strMatch = match.Value;
                        string strFixed = strMatch.Replace("picklist", "osv").Replace("&#59;", ";");  //To fix a value that got translated into HTML
                        strNew = strNew.Replace(strMatch, strFixed);
                    }
                    // A new entity carrying just the id and pw_name is sent, so pw_value is left
                    // untouched by the update.
                    Entity eNew = new Entity("pw_poapplicationconfiguration");
                    eNew.Id = e.Id;
                    eNew["pw_name"] = strNew;
                    svc.Update(eNew);
                }
                // Upgraded is set, and the second publish runs, only when at least one row was
                // renamed.
                upgraded = true;
                PublishAll(svc);
            }

            SolutionComponentManager sm_Old = new SolutionComponentManager(@"customentity", @"objecttypecode", new string[]
            {
                 "pw_popackage"
                 ,"pw_pofield"
                 ,"pw_porecord"
                 ,"pw_poselectedrecord"
            }, svc);
            SolutionComponentManager smScripts_Old = new SolutionComponentManager(@"webresource", @"name", new string[]
            {
                 "pw_CPNPackageList.js"
            }, svc);

            // Both managers are built and DeleteAll is called whether or not any row was renamed.
            sm_Old.DeleteAll();
            smScripts_Old.DeleteAll();
        }

        /// <summary>
        /// Returns the id only when exactly one customentity row has objecttypecode "pw_popackage";
        /// zero or several rows both give Guid.Empty.
        /// </summary>
        private Guid findUpgradeCfg(IOrganizationService svc)
        {
            //Validate if there's already an entry:
            QueryExpression qry = new QueryExpression();
            qry.EntityName = "customentity";
            qry.Criteria.AddCondition(new ConditionExpression() { AttributeName = "objecttypecode", Operator = ConditionOperator.Equal, Values = { "pw_popackage" } });
            EntityCollection entities = svc.RetrieveMultiple(qry);

            if (entities != null && entities.Entities != null && entities.Entities.Count == 1)
            {
                return entities.Entities[0].Id;
            }
            else
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Can only set upgraded to true; when the entity is not found the flag keeps its current
        /// value.
        /// </summary>
        private void UpgradeSolutionIfNeeded(IServiceProvider pvdr)
        {
            IOrganizationServiceFactory svcF = (IOrganizationServiceFactory)pvdr.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService svc = svcF.CreateOrganizationService(null);

            Guid _id = findUpgradeCfg(svc);
            if (_id != Guid.Empty)
                upgraded = true;
        }

        /// <summary>
        /// The response is not inspected; a failed publish shows up only as an exception thrown out
        /// of Execute.
        /// </summary>
        void PublishAll(IOrganizationService svc)
        {
            PublishAllXmlRequest publishRequest = new PublishAllXmlRequest();
            OrganizationResponse publishAllResponse = svc.Execute(publishRequest);
        }
        #endregion
    }
}
