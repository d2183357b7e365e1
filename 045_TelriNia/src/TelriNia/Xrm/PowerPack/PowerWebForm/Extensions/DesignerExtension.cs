/*
 * Serves a landing-page designer through a single entry point: Execute reads an action keyword
 * before the first '|' and dispatches on it. The keyword selects one of these jobs: reading a page
 * with its bullets and footers, creating or saving them, deleting a page, listing, uploading or
 * deleting photos through a WCF image service, or issuing an organization token. Results are
 * written into protected fields, exposed as read-only data members and returned as the string from
 * ToJSONString. Every action first needs a default theme setting; for the photo actions that value
 * is the base address of the image service. Saving keeps child records in step with the posted
 * lists by creating, updating, then deleting any child rows the post no longer holds.
 */
using TelriNia.Xrm.Common;
using TelriNia.Xrm.PowerPack.PowerWebForm.ImageUploaderWCF;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Org.BouncyCastle.Crypto;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.Text;

namespace TelriNia.Xrm.PowerPack.PowerWebForm.Extensions
{
    [DataContract]
    public class DesignerExtension : DrariVan
    {
        /// <summary>
        /// Filled by READ from the page query, one entry per matching record, so normally zero or
        /// one; the lists are recreated at the start of every Execute call.
        /// </summary>
        protected List<LandingPage> _landingPage;
        /// <summary>
        /// READ fills this with the page's bullets; SAVING and NEW fill it with every bullet stored
        /// for the page after the upserts, which is the set checked for orphans.
        /// </summary>
        protected List<LandingPageBullet> _landingPageBullet;
        protected List<LandingPageFooter> _landingPageFooter;
        /// <summary>
        /// Set only by PHOTOS (the whole gallery) and UPLOAD (a one-element list holding the
        /// uploaded record); other actions leave it untouched.
        /// </summary>
        protected List<LandingPageExtension.PhotoRecord> _photos;
        protected LandingPageExtension.ConfigParams _params;
        /// <summary>
        /// READ derives this from _errorMessage at the end; other actions set it true on success
        /// and false in their catch blocks.
        /// </summary>
        protected bool _success = false;
        /// <summary>
        /// Holds the last error seen; in READ a later failing block overwrites an earlier message,
        /// and the outer catch in Execute replaces any message with its own prefixed text.
        /// </summary>
        protected string _errorMessage = null;
        /// <summary>
        /// Reset to Guid.Empty per call, then set to the parsed id (READ, DELETE), the id returned
        /// by Create (NEW) or the posted id (SAVING).
        /// </summary>
        protected Guid _pageId = Guid.Empty;
        /// <summary>
        /// Tells the client which photo operation produced the result: "SELECT" for PHOTOS,
        /// "UPLOAD" for UPLOAD and "DELETE" for DELETEPHOTO; null for every other action.
        /// </summary>
        protected string _performAction = null;
        protected string _base64URL = null;

        /// <summary>
        /// Each data member reads its backing field and has an empty setter, so the data contract
        /// serializer accepts the property while any incoming value is discarded; only Execute
        /// changes the state.
        /// </summary>
        [DataMember]
        public bool Success
        {
            get => _success;
            set { }
        }

        [DataMember]
        public List<LandingPage> LandingPage
        {
            get => _landingPage;
            set { }
        }

        [DataMember]
        public List<LandingPageBullet> LandingPageBullet
        {
            get => _landingPageBullet;
            set { }
        }

        [DataMember]
        public List<LandingPageFooter> LandingPageFooter
        {
            get => _landingPageFooter;
            set { }
        }

        [DataMember]
        public string ErrorMessage
        {
            get => _errorMessage;
            set { }
        }

        /// <summary>
        /// After NEW this carries the id the platform assigned, which the client needs for later
        /// SAVING or READ calls.
        /// </summary>
        [DataMember]
        public Guid PageId
        {
            get => _pageId;
            set { }
        }

        [DataMember]
        public List<LandingPageExtension.PhotoRecord> Photos
        {
            get => _photos;
            set { }
        }

        [DataMember]
        public string PerformAction
        {
            get => _performAction;
            set { }
        }

        [DataMember]
        public LandingPageExtension.ConfigParams Params
        {
            get => _params;
            set { }
        }

        /// <summary>
        /// Only SESSION sets this, to the string from OrgToken.ToTokenString built from the calling
        /// organization's id and name.
        /// </summary>
        [DataMember]
        public string Base64URL
        {
            get => _base64URL;
            set { }
        }

        /// <summary>
        /// Input has the form "ACTION|payload". Example: "READ|" followed by a GUID gives strAction
        /// "READ", and the id is taken from index 5, the length of "READ|". Each fixed offset below
        /// (7 for "DELETE|", "PHOTOS|" and "UPLOAD|", 12 for "DELETEPHOTO|") matches its keyword
        /// plus the separator. An unknown keyword matches no case and returns the serialized state
        /// with Success false.
        /// </summary>
        public override string Execute(string strInput, IServiceProvider pvdr, IOrganizationService svc)
        {
            try
            {
                // With no '|' in the input, IndexOf returns -1 and Substring throws, which reaches
                // the outer catch.
                var strAction = strInput.Substring(0, strInput.IndexOf("|"));

                _landingPage = new List<LandingPage>();
                _landingPageBullet = new List<LandingPageBullet>();
                _landingPageFooter = new List<LandingPageFooter>();

                // These collect the ids of the child records that the current post keeps; any
                // stored child whose id is missing here is deleted as an orphan.
                var bullets = new List<Guid?>();
                var footers = new List<Guid?>();
                _pageId = Guid.Empty;

                //Get default builder theme from pp_portalsetting
                var theme = GetThemeDefault(svc);
                // Checked before the switch, so even READ, DELETE and SESSION return this plain
                // message instead of JSON when the portal setting is absent or empty.
                if (string.IsNullOrEmpty(theme))
                {
                    return "You need to setup the configuration settings";
                }

                switch (strAction)
                {
                    case "READ":
                    {
                        // new Guid throws on a malformed id; that happens outside the inner try
                        // blocks, so it goes to the outer catch instead of being recorded as a
                        // READ error.
                        var pageId = strInput.Substring(5);

                        _pageId = new Guid(pageId);
                        //Retrieve Landing Page Data
                        try
                        {
                            // The three retrievals each run in their own try block and swallow
                            // their exception after recording a message, so a failure in one still
                            // lets the others run and READ still returns JSON.
                            var query = new QueryExpression("pp_landingpage");

                            query.ColumnSet = new ColumnSet(
                                "pp_landingpageid",
                                "pp_name",
                                "pp_title",
                                "pp_subtitle",
                                "pp_paragraph",
                                "pp_theme",
                                "pp_clocktimer",
                                "pp_callaction",
                                "pp_formtitle",
                                "pp_formsubtitle",
                                "pp_buttontext",
                                "pp_actiondisplay",
                                "pp_webtraffic",
                                "pp_logoimage",
                                "pp_webformid"
                            );
                            query.Criteria.AddCondition("pp_landingpageid", ConditionOperator.Equal, _pageId);

                            var collEntities = svc.RetrieveMultiple(query).Entities;

                            //Add the entity to the BO List
                            foreach (var item in collEntities)
                            {
                                _landingPage.Add(ConvertEntityToLandingPage(item));
                            }

                            _success = true;
                        }
                        catch (Exception ex)
                        {
                            _errorMessage = "Error in Retrieving LandingPage:<br/>" + ex.Message;
                        }

                        //Retrieve Landing Page Bullet Data
                        try
                        {
                            var query = new QueryExpression("pp_landingpagebullet");

                            query.ColumnSet = new ColumnSet(
                                "pp_landingpagebulletid",
                                "pp_name",
                                "pp_landingpageid"
                            );
                            query.Criteria.AddCondition("pp_landingpageid", ConditionOperator.Equal, _pageId);

                            var collEntities = svc.RetrieveMultiple(query).Entities;

                            //Add the entity to the BO List
                            foreach (var item in collEntities)
                            {
                                _landingPageBullet.Add(ConvertEntityToLandingPageBullet(item));
                            }

                            _success = true;
                        }
                        catch (Exception ex)
                        {
                            _errorMessage = "Error in Retrieving Landing Page Bullet:<br/>" + ex.Message;
                        }

                        //Retrieve Landing Page Footer Data
                        try
                        {
                            var query = new QueryExpression("pp_landingpagefooter");

                            query.ColumnSet = new ColumnSet(
                                "pp_landingpagefooterid",
                                "pp_name",
                                "pp_landingpageid"
                                , "pp_footerlinkurl"
                            );
                            query.Criteria.AddCondition("pp_landingpageid", ConditionOperator.Equal, _pageId);

                            var collEntities = svc.RetrieveMultiple(query).Entities;

                            //Add the entity to the BO List
                            foreach (var item in collEntities)
                            {
                                _landingPageFooter.Add(ConvertEntityToLandingPageFooter(item));
                            }

                            _success = true;
                        }
                        catch (Exception ex)
                        {
                            _errorMessage = "Error in Retrieving Landing Page Footer:<br/>" + ex.Message;
                        }

                        // The per-block true assignments are overridden here: READ counts as
                        // successful only when none of the three blocks recorded an error.
                        _success = _errorMessage == null;
                        break;
                    }
                    case "SAVING":
                    case "NEW":
                    {
                        // The payload is everything after "SAVING|" or "NEW|" and must be a JSON
                        // LandingPage including its BulletList and FooterList.
                        var data = strInput.Substring(strAction.Length + 1);
                        var landingPage = Deserialize<LandingPage>(data);

                        //Prepare the LandingPage Object
                        var entLandingPage = GetLandingPageObject(svc, ref _errorMessage, strAction, landingPage);

                        if (strAction == "NEW")
                        {
                            //Create the Landing Page
                            try
                            {
                                _pageId = svc.Create(entLandingPage);
                                _success = true;
                            }
                            catch (Exception ex)
                            {
                                _errorMessage = "Error Creating Landing Page: " + ex.Message;
                                _success = false;
                                // Rethrowing stops the action before any child records are
                                // written, so bullets and footers are never attached to a page
                                // that failed to save.
                                throw;
                            }
                        }
                        else
                        {
                            //Update the Landing Page
                            try
                            {
                                svc.Update(entLandingPage);
                                _success = true;
                                // The posted id becomes the parent id used for bullet lookups,
                                // updates and the orphan query that follows.
                                _pageId = landingPage.Id;
                            }
                            catch (Exception ex)
                            {
                                _errorMessage = "Error Updating Landing Page: " + ex.Message;
                                _success = false;
                                throw;
                            }
                        }

                        //Check the total Bullets to be Updated/Created
                        foreach (LandingPageBullet bullet in landingPage.BulletList)
                        {
                            //Prepare the Landing Page Object
                            var entLandingPageBullet =
                                GetLandingPageBulletObject(svc, ref _errorMessage, strAction, bullet, _pageId);

                            // Under NEW every posted bullet is created even if it carries an id,
                            // because GetLandingPageBulletObject adds the id attribute only for
                            // SAVING.
                            if (strAction == "NEW")
                            {
                                //Create the Landing Page Bullet
                                try
                                {
                                    bullet.BulletId = svc.Create(entLandingPageBullet);
                                    _success = true;
                                    bullets.Add(bullet.BulletId);
                                }
                                catch (Exception ex)
                                {
                                    _errorMessage = "Error Creating Landing Page Bullet: " + ex.Message;
                                    _success = false;
                                    throw;
                                }
                            }
                            else
                            {
                                //Update the Landing Page Bullet
                                try
                                {
                                    // A bullet added in the designer arrives without an id and is
                                    // created; the new id is written back onto the bullet so it
                                    // lands in the kept list.
                                    if (!bullet.BulletId.HasValue)
                                    {
                                        bullet.BulletId = svc.Create(entLandingPageBullet);
                                    }
                                    else
                                    {
                                        svc.Update(entLandingPageBullet);
                                    }

                                    _success = true;
                                    bullets.Add(bullet.BulletId);
                                }
                                catch (Exception ex)
                                {
                                    _errorMessage = "Error Creating Landing Page Bullet: " + ex.Message;
                                    _success = false;
                                    throw;
                                }
                            }
                        }

                        // Read back after the upserts, so the result holds the bullets just
                        // created as well as those already stored.
                        var queryLandingPageBullet = new QueryExpression("pp_landingpagebullet");

                        queryLandingPageBullet.ColumnSet = new ColumnSet(
                            "pp_landingpageid",
                            "pp_landingpagebulletid"
                        );
                        queryLandingPageBullet.Criteria.AddCondition("pp_landingpageid", ConditionOperator.Equal,
                            _pageId);

                        var collEntitiesBullets = svc.RetrieveMultiple(queryLandingPageBullet).Entities;

                        //Add the entity to the BO List
                        foreach (var item in collEntitiesBullets)
                        {
                            _landingPageBullet.Add(ConvertEntityToLandingPageBullet(item));
                        }

                        // Example: stored bullets A and B, post holds A and a new one created as
                        // C; bullets is {A, C}, the query returns A, B and C, and only B is
                        // deleted. Under NEW every returned id was just created, so nothing is
                        // deleted.
                        var orphans = _landingPageBullet.Select(p => p.BulletId).ToList();

                        foreach (var orphan in orphans)
                        {
                            if (bullets.Contains(orphan)) continue;
                            // orphan.Value is safe to take because each id comes from a retrieved
                            // record's Id.
                            svc.Delete("pp_landingpagebullet", orphan.Value);
                        }

                        //Check the total Footers to be Updated/Created
                        foreach (LandingPageFooter footer in landingPage.FooterList)
                        {
                            //Prepare the Landing Page Footer Object
                            var entLandingPageFooter =
                                GetLandingPageFooterObject(svc, ref _errorMessage, strAction, footer, _pageId);

                            if (strAction == "NEW")
                            {
                                //Create the Landing Page Footer
                                try
                                {
                                    footer.FooterId = svc.Create(entLandingPageFooter);
                                    _success = true;
                                    footers.Add(footer.FooterId);
                                }
                                catch (Exception ex)
                                {
                                    _errorMessage = "Error Creating Landing Page Footer: " + ex.Message;
                                    _success = false;
                                    throw;
                                }
                            }
                            else
                            {
                                //Update the Landing Page Footer
                                try
                                {
                                    if (!footer.FooterId.HasValue)
                                    {
                                        footer.FooterId = svc.Create(entLandingPageFooter);
                                    }
                                    else
                                    {
                                        svc.Update(entLandingPageFooter);
                                    }

                                    _success = true;
                                    footers.Add(footer.FooterId);
                                }
                                catch (Exception ex)
                                {
                                    _errorMessage = "Error Creating Landing Page Footer: " + ex.Message;
                                    _success = false;
                                    throw;
                                }
                            }
                        }

                        var queryLandingPageFooter = new QueryExpression("pp_landingpagefooter");

                        queryLandingPageFooter.ColumnSet = new ColumnSet(
                            "pp_landingpageid",
                            "pp_landingpagefooterid"
                        );
                        queryLandingPageFooter.Criteria.AddCondition("pp_landingpageid", ConditionOperator.Equal,
                            _pageId);

                        var collEntitiesFooter = svc.RetrieveMultiple(queryLandingPageFooter).Entities;

                        //Add the entity to the BO List
                        foreach (var item in collEntitiesFooter)
                        {
                            // _landingPageFooter starts empty for this call, so it ends up holding
                            // exactly the footers stored for the page, which is the set checked
                            // against the kept ids.
                            _landingPageFooter.Add(ConvertEntityToLandingPageFooter(item));
                        }

                        var orphansFooters = _landingPageFooter.Select(p => p.FooterId).ToList();

                        foreach (var orphan in orphansFooters)
                        {
                            if (footers.Contains(orphan)) continue;
                            svc.Delete("pp_landingpagefooter", orphan.Value);
                        }

                        break;
                    }
                    case "DELETE":
                    {
                        // Deleting the page record is the only step here; nothing in this method
                        // deletes its bullets or footers.
                        var pageId = strInput.Substring(7);

                        _pageId = new Guid(pageId);
                        //Delete the Landing Page
                        try
                        {
                            svc.Delete("pp_landingpage", _pageId);
                            _success = true;
                        }
                        catch (Exception ex)
                        {
                            _errorMessage = "Error Deleting Landing Page: " + ex.Message;
                            _success = false;
                            throw;
                        }

                        break;
                    }
                    case "PHOTOS":
                    {
                        try
                        {
                            // Payload "dir|filter": split[1] needs at least one more '|',
                            // otherwise indexing throws and the catch records the error and
                            // rethrows.
                            var data = strInput.Substring(7);
                            var split = data.Split('|');
                            var dir = split[0];
                            var filter = split[1];
                            _performAction = "SELECT";
                            _success = true;
                            // The theme value is passed as the base address of the image service.
                            _photos = GetPhotoGallery(dir, filter, theme);
                        }
                        catch (Exception ex)
                        {
                            _errorMessage = "Error Retrieving Photo Gallery: " + ex.Message;
                            _success = false;
                            throw;
                        }

                        break;
                    }
                    case "UPLOAD":
                    {
                        try
                        {
                            var data = strInput.Substring(7);
                            var split = data.Split('|');
                            var dir = split[0];
                            var filter = split[1];
                            // The third segment is a JSON SavePhoto holding the photo record and
                            // its config; a '|' inside that JSON would split it and break
                            // deserialization.
                            var strRecord = split[2];
                            var rec = DeserializePhoto(strRecord);
                            // The URL returned by the service replaces the record's ImageURL, and
                            // the record is sent back as the single entry in Photos.
                            rec.Record.ImageURL = UploadPhoto(dir, filter, rec.Record, theme, rec.Config);
                            _photos = new List<LandingPageExtension.PhotoRecord> {rec.Record};
                            _performAction = "UPLOAD";
                            _success = true;
                        }
                        catch (Exception ex)
                        {
                            _errorMessage = "Error Uploading Photo: " + ex.Message;
                            _success = false;
                            throw;
                        }

                        break;
                    }
                    case "DELETEPHOTO":
                    {
                        try
                        {
                            // Payload "dir|filter|name" after the twelve characters of
                            // "DELETEPHOTO|".
                            var data = strInput.Substring(12);
                            var split = data.Split('|');
                            var dir = split[0];
                            var filter = split[1];
                            var name = split[2];
                            DeletePhoto(dir, filter, name, theme);
                            _performAction = "DELETE";
                            _success = true;
                        }
                        catch (Exception ex)
                        {
                            _errorMessage = "Error Deleting Photo: " + ex.Message;
                            _success = false;
                            throw;
                        }

                        break;
                    }
                    case "SESSION":
                    {
                        try
                        {
                            // Needs a provider that supplies an IPluginExecutionContext; otherwise
                            // the cast yields null and reading OrganizationId throws into the
                            // catch below.
                            var ctx = (IPluginExecutionContext)pvdr.GetService(typeof(IPluginExecutionContext));
                            var orgId = ctx.OrganizationId;
                            var orgName = ctx.OrganizationName;
                            var orgToken = new OrgToken(orgId, orgName);

                            _base64URL = orgToken.ToTokenString();

                            _success = true;
                        }
                        catch (Exception ex)
                        {
                            _errorMessage = "Error Retrieving Session Token: " + ex.Message;
                            _success = false;
                            throw;
                        }

                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception ends here, including those rethrown by the case blocks: their
                // specific messages are replaced with this prefixed one and the exception
                // propagates, so a failing action returns no JSON.
                _errorMessage = "Error: " + ex.Message;
                throw;
            }

            return ToJSONString();
        }

        /// <summary>
        /// GetAttributeValue gives the type's default for a missing column, so an unset flag reads
        /// as false, an unset timer as null and an absent web form lookup as Guid.Empty.
        /// </summary>
        private LandingPage ConvertEntityToLandingPage(Entity item)
        {
            //Retrieve WebForm Data
            var webform = item.GetAttributeValue<EntityReference>("pp_webformid");

            return new LandingPage
            {
                Id = item.Id,
                Name = item.GetAttributeValue<string>("pp_name"),
                Title = item.GetAttributeValue<string>("pp_title"),
                Subtitle = item.GetAttributeValue<string>("pp_subtitle"),
                Paragraph = item.GetAttributeValue<string>("pp_paragraph"),
                Theme = item.GetAttributeValue<string>("pp_theme"),
                ClockTimer = item.GetAttributeValue<DateTime?>("pp_clocktimer"),
                CallToAction = item.GetAttributeValue<string>("pp_callaction"),
                FormTitle = item.GetAttributeValue<string>("pp_formtitle"),
                FormSubtitle = item.GetAttributeValue<string>("pp_formsubtitle"),
                ButtonText = item.GetAttributeValue<string>("pp_buttontext"),
                ActionDisplay = item.GetAttributeValue<bool>("pp_actiondisplay"),
                WebTraffic = item.GetAttributeValue<bool>("pp_webtraffic"),
                LogoImage = item.GetAttributeValue<string>("pp_logoimage"),
                WebFormId = webform?.Id ?? Guid.Empty
            };
        }

        /// <summary>
        /// Expects pp_landingpageid to be present; both callers query bullets filtered by equality
        /// on that lookup, so it is set on every row they pass in.
        /// </summary>
        private LandingPageBullet ConvertEntityToLandingPageBullet(Entity item)
        {
            //Retrieve LandingPage Data
            var landingPage = item.GetAttributeValue<EntityReference>("pp_landingpageid");

            return new LandingPageBullet
            {
                BulletId = item.Id,
                Bullet = item.GetAttributeValue<string>("pp_name"),
                BulletLandingPageId = landingPage.Id
            };
        }

        /// <summary>
        /// Same mapping as for bullets; the link URL is read from a column the READ query requests
        /// but the orphan query does not, so it is null on rows read back after a save.
        /// </summary>
        private LandingPageFooter ConvertEntityToLandingPageFooter(Entity item)
        {
            //Retrieve LandingPage Data
            var landingPage = item.GetAttributeValue<EntityReference>("pp_landingpageid");

            return new LandingPageFooter
            {
                FooterId = item.Id,
                FooterLinkText = item.GetAttributeValue<string>("pp_name"),
                FooterLinkUrl = item.GetAttributeValue<string>("pp_footerlinkurl"),
                FooterLandingPageId = landingPage.Id
            };
        }

        /// <summary>
        /// Maps each LandingPage field to a column. The id attribute is set only for SAVING,
        /// because Update needs the primary key while Create under NEW gets one assigned.
        /// </summary>
        private Entity GetLandingPageObject(IOrganizationService svc, ref string strErrorMessage, string strAction,
            LandingPage objLandingPage)
        {
            var entLandingPage = new Entity("pp_landingpage");

            //get the fields
            if (strAction == "SAVING")
            {
                entLandingPage["pp_landingpageid"] = objLandingPage.Id;
            }

            entLandingPage["pp_name"] = objLandingPage.Name;
            entLandingPage["pp_title"] = objLandingPage.Title;
            entLandingPage["pp_subtitle"] = objLandingPage.Subtitle;
            entLandingPage["pp_paragraph"] = objLandingPage.Paragraph;
            entLandingPage["pp_theme"] = objLandingPage.Theme;
            entLandingPage["pp_clocktimer"] = objLandingPage.ClockTimer;
            entLandingPage["pp_callaction"] = objLandingPage.CallToAction;
            entLandingPage["pp_formtitle"] = objLandingPage.FormTitle;
            entLandingPage["pp_formsubtitle"] = objLandingPage.FormSubtitle;
            entLandingPage["pp_buttontext"] = objLandingPage.ButtonText;
            entLandingPage["pp_actiondisplay"] = objLandingPage.ActionDisplay;
            entLandingPage["pp_webtraffic"] = objLandingPage.WebTraffic;
            entLandingPage["pp_logoimage"] = objLandingPage.LogoImage;
            // An empty WebFormId becomes a null lookup, which clears the web form link on update.
            entLandingPage["pp_webformid"] = objLandingPage.WebFormId == Guid.Empty ? null : new EntityReference
                {Id = objLandingPage.WebFormId, LogicalName = "pp_webform"};

            return entLandingPage;
        }

        /// <summary>
        /// Adds the primary key only when the bullet has an id and the action is SAVING; every
        /// bullet is linked to the given parent id, which is the id just created or updated.
        /// </summary>
        private Entity GetLandingPageBulletObject(IOrganizationService svc, ref string strErrorMessage, string strAction,
            LandingPageBullet objLandingPageBullet, Guid landingPageId)
        {
            var entLandingPageBullet = new Entity("pp_landingpagebullet");

            //get the fields
            if (objLandingPageBullet.BulletId.HasValue)
            {
                if (strAction == "SAVING")
                {
                    entLandingPageBullet["pp_landingpagebulletid"] = objLandingPageBullet.BulletId;
                }
            }

            entLandingPageBullet["pp_name"] = objLandingPageBullet.Bullet;
            entLandingPageBullet["pp_landingpageid"] = new EntityReference
                {Id = landingPageId, LogicalName = "pp_landingpage"};

            return entLandingPageBullet;
        }

        /// <summary>
        /// Builds the footer entity by the same rule as for bullets: the id only when present under
        /// SAVING, and always the link text, URL and parent lookup.
        /// </summary>
        private Entity GetLandingPageFooterObject(IOrganizationService svc, ref string strErrorMessage,
            string strAction, LandingPageFooter objLandingPageFooter, Guid landingPageId)
        {
            var entLandingPageFooter = new Entity("pp_landingpagefooter");

            //get the fields
            if (objLandingPageFooter.FooterId.HasValue)
            {
                if (strAction == "SAVING")
                {
                    entLandingPageFooter["pp_landingpagefooterid"] = objLandingPageFooter.FooterId;
                }
            }

            entLandingPageFooter["pp_name"] = objLandingPageFooter.FooterLinkText;
            entLandingPageFooter["pp_footerlinkurl"] = objLandingPageFooter.FooterLinkUrl;
            entLandingPageFooter["pp_landingpageid"] = new EntityReference
                {Id = landingPageId, LogicalName = "pp_landingpage"};

            return entLandingPageFooter;
        }

        /// <summary>
        /// The string is encoded as UTF-16, one of the encodings DataContractJsonSerializer
        /// detects, and read as T; invalid JSON throws a serialization exception to the caller.
        /// </summary>
        public static T Deserialize<T>(string jsonReturn)
        {
            var returnValue = default(T);
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(jsonReturn)))
            {
                //Create Serializer Object
                var ser = new DataContractJsonSerializer(typeof(T));

                // Deserialize the data and read it from the instance.
                returnValue = (T) ser.ReadObject(ms);
            }

            return returnValue;
        }

        /// <summary>
        /// Opens a channel to the image service at the theme base address and asks it to list the
        /// images in strDir that match strFilter. Each returned image becomes a PhotoRecord whose
        /// MimeType is the name of its Type value.
        /// </summary>
        private List<LandingPageExtension.PhotoRecord> GetPhotoGallery(string strDir, string strFilter,
            string strSubDir)
        {
            //Authenticate Service with Web Resource's Web Service for Save/Delete
            var channelFactory = BuildImageServiceWcf(strSubDir);

            //Invoke the Service - Retrieving the Files
            var channel = channelFactory.CreateChannel();
            var strError = string.Empty;
            var lstImages = channel.Retrieve(strSubDir, strDir, strFilter, true, out strError);
            // A non-empty error string from the service is turned into a DrariVanException before
            // any records are built.
            if (!string.IsNullOrEmpty(strError)) throw new DrariVanException(strError);

            var lstPhotos = new List<LandingPageExtension.PhotoRecord>();
            foreach (var image in lstImages)
            {
                lstPhotos.Add(new LandingPageExtension.PhotoRecord
                {
                    Image = image.Image,
                    MimeType = image.Type.ToString(),
                    FileName = image.Name,
                    ImageURL = image.ImageURL
                });
            }

            //Close the Service
            ((ICommunicationObject)channel).Close();
            channelFactory.Close();

            return lstPhotos;
        }

        /// <summary>
        /// Looks up the portal setting named "BUILDER:THEME:DEFAULT" and returns its pp_value, or
        /// an empty string when no row exists or the value is null; Execute treats empty as
        /// unconfigured.
        /// </summary>
        private string GetThemeDefault(IOrganizationService svc)
        {
            //Retrieve Theme Default
            var fetch = @"<fetch mapping=""logical""  version=""1.0"" output-format=""xml-platform"" distinct=""false"">
              <entity name=""pp_portalsetting"">
                <attribute name=""pp_value"" />
                <filter type=""and"">
                  <condition attribute=""pp_name"" operator=""eq"" value=""BUILDER:THEME:DEFAULT"" />
                </filter>
              </entity>
             </fetch>";
            var ec = svc.RetrieveMultiple(new FetchExpression(fetch));
            if (ec.Entities.Count > 0)
            {
                // If several settings share the name, only the first row returned is used.
                var ent = ec.Entities[0];
                return ent.GetAttributeValue<string>("pp_value") ?? "";
            }

            return "";
        }

        /// <summary>
        /// Reads the UPLOAD payload the same way as Deserialize; the 'as' cast yields null for a
        /// different type rather than throwing.
        /// </summary>
        private LandingPageExtension.SavePhoto DeserializePhoto(string ret)
        {
            LandingPageExtension.SavePhoto value = null;
            using (var ms = new MemoryStream(Encoding.Unicode.GetBytes(ret)))
            {
                var ser = new DataContractJsonSerializer(typeof(LandingPageExtension.SavePhoto));
                value = ser.ReadObject(ms) as LandingPageExtension.SavePhoto;
            }

            return value;
        }

        /// <summary>
        /// Sends one ImageItem typed Full with the photo's name and bytes to the service's Save
        /// operation and returns the URL it reports.
        /// </summary>
        private string UploadPhoto(string strDir, string strFilter, LandingPageExtension.PhotoRecord photo,
            string strSubDir, LandingPageExtension.ConfigParams config)
        {
            //Authenticate Service with Web Resource's Web Service for Save/Delete
            var channelFactory = BuildImageServiceWcf(strSubDir);

            //Invoke the Service - Save the Files
            var channel = channelFactory.CreateChannel();
            var strError = string.Empty;

            var lstImages = new List<ImageItem>();
            var item = new ImageItem
            {
                Name = photo.FileName,
                Image = photo.Image,
                Type = ImageType.Full
            };
            lstImages.Add(item);

            var strImageUrl = channel.Save(strSubDir, strDir, strFilter, lstImages, out strError);

            //Close the Service
            ((ICommunicationObject)channel).Close();
            channelFactory.Close();

            if (!string.IsNullOrEmpty(strError)) throw new DrariVanException(strError);
            return strImageUrl;
        }

        /// <summary>
        /// Only the file name is needed to delete; the item is sent with Type Unknown and no image
        /// bytes.
        /// </summary>
        private void DeletePhoto(string strDir, string strFilter, string strPhotoName, string strSubDir)
        {
            //Authenticate Service with Web Resource's Web Service for Save/Delete
            var channelFactory = BuildImageServiceWcf(strSubDir);

            //Invoke the Service - Delete the Files
            var channel = channelFactory.CreateChannel();
            var strError = string.Empty;

            var lstImages = new List<ImageItem>();
            var item = new ImageItem
            {
                Name = strPhotoName,
                Type = ImageType.Unknown
            };
            lstImages.Add(item);
            channel.Delete(strSubDir, strDir, strFilter, lstImages, out strError);

            //Close the Service
            ((ICommunicationObject)channel).Close();

            channelFactory.Close();
            // As with upload, the error string is checked after closing, so a failed delete still
            // releases the channel.
            if (!string.IsNullOrEmpty(strError)) throw new DrariVanException(strError);
        }

        /// <summary>
        /// Builds a channel factory for the image service at strUriSubDirectory plus
        /// "ImageService/Image.svc". Example: a theme value "X/" gives "X/ImageService/Image.svc",
        /// so the setting must end with '/' for the path to join. Transport security requires an
        /// https address.
        /// </summary>
        private ChannelFactory<IImage> BuildImageServiceWcf(string strUriSubDirectory)
        {
            var strImageServices = strUriSubDirectory + "ImageService/Image.svc";

            // Buffer and message limits are raised to int.MaxValue and every timeout is six hours,
            // so large image transfers are not cut off by the binding defaults.
            var basicHttpBinding = new BasicHttpBinding(BasicHttpSecurityMode.Transport)
            {
                MaxBufferPoolSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                MaxReceivedMessageSize = int.MaxValue,
                OpenTimeout = new TimeSpan(6, 0, 0),
                CloseTimeout = new TimeSpan(6, 0, 0),
                ReceiveTimeout = new TimeSpan(6, 0, 0),
                SendTimeout = new TimeSpan(6, 0, 0)
            };

            // Reader quotas are raised to match, so big base64 image content in the SOAP messages
            // is not rejected while being read.
            var readerQuotas = new System.Xml.XmlDictionaryReaderQuotas
            {
                MaxDepth = 2000000,
                MaxStringContentLength = int.MaxValue,
                MaxArrayLength = int.MaxValue,
                MaxBytesPerRead = int.MaxValue,
                MaxNameTableCharCount = int.MaxValue
            };

            basicHttpBinding.ReaderQuotas = readerQuotas;

            var endpointAddress = new EndpointAddress(new Uri(strImageServices));

            return new ChannelFactory<IImage>(basicHttpBinding, endpointAddress);
        }
    }
}
