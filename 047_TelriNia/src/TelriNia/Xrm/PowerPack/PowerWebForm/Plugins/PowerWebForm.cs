/*
 * Keeps an external web form service in step with CRM web form, form field, landing page, landing
 * page bullet and landing page footer link records. Execute reads the plugin context and chooses a
 * branch by entity logical name and message. It builds a payload with one of the private helpers,
 * which copy attributes from Target and, on Update, take any missing ones from the
 * "PrePluginImage" pre-image. Web forms and form fields go through a generated service client, and
 * the three landing page kinds through a ChannelFactory of ILandingPageService. Each call carries
 * one signed OperationId, and any failure is turned into an InvalidPluginExecutionException, which
 * stops the platform operation.
 */
namespace TelriNia.Xrm.PowerPack.PowerWebForm.Plugins
{
    using System;
    using System.Linq;
    using System.ServiceModel;
    using System.Net;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using TelriNia.Xrm.PowerPack.PowerWebForm.Staging;
    using Payloads;

    /// <summary>
    /// Plugin entry type. It declares no fields, so nothing carries over from one Execute call to
    /// the next, and all per-call state lives in Execute's locals.
    /// </summary>
    public class PowerWebForm : IPlugin
    {
        /// <summary>
        /// Parameterless constructor used to create the plugin; it sets nothing up because the type
        /// has no state.
        /// </summary>
        public PowerWebForm()
        {
        }

        /// <summary>
        /// Handles every registered step. Create and Update carry an Entity in Target and go
        /// through the first block. Delete carries no Entity and goes through the else block. Any
        /// other message, or an entity outside the five handled kinds, leaves the method with only
        /// trace output.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            Entity preEntityImage;
            Entity target;

            ITracingService tracer = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            // Starts as an empty string rather than null, so the catch blocks can call Replace on
            // it even when GetServiceUrl throws before assigning it.
            string baseUrl = string.Empty;
            // File name appended to baseUrl below. Inside the Target branch it is overwritten with
            // the entity's plural name. After that only the catch blocks read it, as the first
            // name in their error text.
            string webFormServiceUrl = "PowerWebForm.svc";
            // The web form and form field branches set proxy; the landing page branches set channel.
            // The catch blocks abort whichever is set.
            PowerWebFormServiceClient proxy = null;
            ChannelFactory<ILandingPageService> channel = null;

            try
            {
                // The execution context supplies the entity name, message, record id, Target,
                // pre-images and parent context that every branch below tests.
                IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
                IOrganizationServiceFactory factory =
                    (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
                // Organization service acting as the user who triggered the step. It is used to
                // look up the service address and, for landing pages, to query the visibility
                // token table.
                IOrganizationService service = factory.CreateOrganizationService(context.UserId);

                // Enable TLS 1.2
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // Base address of the external service, read through the helper. fullUrl appends
                // the file name directly with no separator, so any trailing slash has to come from
                // this value.
                baseUrl = WebFormServiceHelper.GetServiceUrl(service);

                // Compose the fullUrl.
                string fullUrl = baseUrl + webFormServiceUrl;

                // Identifies the calling organization and feature to the service. Timestamp is
                // taken in UTC, while the trace lines below use local DateTime.Now.
                OperationId oid = new OperationId()
                {
                    OrgId = context.OrganizationId.ToString(),
                    OrgName = context.OrganizationName,
                    FeatureCode = "PowerWebForm",
                    Timestamp = DateTime.UtcNow
                };

                // Sign is called only after all four fields above are set. This one signed oid is
                // then passed to whichever service call the branches make.
                oid.Token = Signature.Sign(oid);

                // Logs entity, record id, message and base address before any branching, so each
                // execution's trace starts with the values that decide the route.
                tracer.Trace("PowerWebForm => primary entity = " + context.PrimaryEntityName + " id = " +
                        context.PrimaryEntityId + " message = " + context.MessageName + " WebServiceUrl = " +
                        baseUrl + " DateTime = " + DateTime.Now + Environment.NewLine);

                // Create and Update pass the record as an Entity in Target. Delete passes an
                // EntityReference, so it fails the is Entity test and is handled in the else block
                // at the bottom.
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    // Marks in the trace that the Create/Update path was entered.
                    tracer.Trace("Start Input Parameters : " + DateTime.Now + Environment.NewLine);

                    // Sets the name reported by the catch blocks. fullUrl was already composed
                    // from the initial value, so the address actually called stays baseUrl plus
                    // PowerWebForm.svc whichever name this chain picks.
                    if (context.PrimaryEntityName == WebForm.EntityLogicalName)
                        webFormServiceUrl = WebForm.EntityPluralName;
                    else if (context.PrimaryEntityName == FormField.EntityLogicalName)
                        webFormServiceUrl = FormField.EntityPluralName;
                    else if (context.PrimaryEntityName == LandingPage.EntityLogicalName)
                        webFormServiceUrl = LandingPage.EntityPluralName;
                    else if (context.PrimaryEntityName == LandingPageBullet.EntityLogicalName)
                        webFormServiceUrl = LandingPageBullet.EntityPluralName;
                    else if (context.PrimaryEntityName == LandingPageFooterLink.EntityLogicalName)
                        webFormServiceUrl = LandingPageFooterLink.EntityPluralName;

                    // Target holds only the attributes sent with this request. On Update the
                    // unchanged attributes are missing from it, which is why the Update helpers
                    // read the pre-image.
                    target = (Entity)context.InputParameters["Target"];

                    // Web form branch. It talks to the service through the generated
                    // PowerWebFormServiceClient held in proxy.
                    if (context.PrimaryEntityName == WebForm.EntityLogicalName)
                    {
                        tracer.Trace(context.PrimaryEntityName + " : " + DateTime.Now + Environment.NewLine);

                        // Replaced by the helper's result in the Create or Update branch; for any
                        // other message it is never sent.
                        WebForm entityWebForm = new WebForm();

                        // Create copies only the attributes present in Target. No pre-image is
                        // read here.
                        if (context.MessageName == "Create")
                        {
                            tracer.Trace("Create : " + DateTime.Now + Environment.NewLine);
                            // Fields absent from Target keep the WebForm defaults. PullAttachments
                            // and EmbedMetadata are forced to true by the helper.
                            entityWebForm = updateWebFormPropertiesCreate(target, tracer);

                            tracer.Trace("Start Create WebService : " + DateTime.Now + Environment.NewLine);
                            // A new client is built for this call. It is stored in the outer proxy
                            // variable so the catch blocks can abort it if the call throws.
                            proxy = WebFormServiceHelper.CreateServiceClient(fullUrl);

                            tracer.Trace("Start Create WebForm : " + DateTime.Now + Environment.NewLine);
                            // Sends the signed operation id with the payload. The returned object
                            // reports success and a message.
                            var result = proxy.CreateWebForm(oid, entityWebForm);
                            tracer.Trace("End Create WebForm : " + DateTime.Now + Environment.NewLine);

                            // The client is closed before the result is checked, so the connection
                            // is released even when the service rejects the call.
                            proxy.Close();

                            // Success false means the call completed but the service refused it.
                            // Message is copied into both the trace and the exception.
                            if (!result.Success)
                            {
                                tracer.Trace("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                                // Raised inside the try, so it passes through the handlers below.
                                // It is neither a CommunicationException nor a TimeoutException,
                                // so the generic catch traces it and throws a new exception whose
                                // text is only "Generic Exception".
                                throw new InvalidPluginExecutionException("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                            }
                        }

                        // Update always requires the pre-image, because the helper builds a
                        // complete WebForm and takes every attribute missing from Target from the
                        // image.
                        if (context.MessageName == "Update")
                        {
                            tracer.Trace("Update : " + DateTime.Now + Environment.NewLine);

                            // The image name "PrePluginImage" has to match the step registration.
                            // Any other name leads to the else branch and stops the update.
                            if (context.PreEntityImages.Contains("PrePluginImage"))
                            {
                                preEntityImage = context.PreEntityImages["PrePluginImage"];
                                tracer.Trace("Start Update : " + DateTime.Now + Environment.NewLine);
                                // Target wins for each attribute it contains; the image supplies
                                // the rest.
                                entityWebForm = updateWebFormPropertiesUpdate(target, preEntityImage, tracer);

                                tracer.Trace("Start Update WebService : " + DateTime.Now + Environment.NewLine);
                                // Same per-call client creation as in the Create branch.
                                proxy = WebFormServiceHelper.CreateServiceClient(fullUrl);

                                tracer.Trace("Start Update WebForm : " + DateTime.Now + Environment.NewLine);
                                var result = proxy.UpdateWebForm(oid, entityWebForm);
                                tracer.Trace("End Update WebForm : " + DateTime.Now + Environment.NewLine);

                                // Closed before the result check, as on Create.
                                proxy.Close();

                                if (!result.Success)
                                {
                                    tracer.Trace("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                                    throw new InvalidPluginExecutionException("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                                }
                                // Reached only after a successful call. It adds spf_syncflag to
                                // Target as "sync " followed by the UTC time in yyyy/MM/dd
                                // HH:mm:ss form. The Create branches set no such flag.
                                target["spf_syncflag"] = "sync " + DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                tracer.Trace("End Update : " + DateTime.Now + Environment.NewLine);
                            }
                            else
                            {
                                tracer.Trace("No Pre entity image - Exception Thrown: " + DateTime.Now + Environment.NewLine);
                                // Thrown as a plain Exception. The generic catch below turns it
                                // into an InvalidPluginExecutionException with the generic text,
                                // and this message survives only in the trace.
                                throw new Exception("No Pre entity image - Exception Thrown: " + DateTime.Now + Environment.NewLine);
                            }
                        }
                    }
                    else if (context.PrimaryEntityName == FormField.EntityLogicalName)
                    {
                        // Form field branch, using the same proxy client type as the web form
                        // branch.
                        tracer.Trace(context.PrimaryEntityName + " : " + DateTime.Now);

                        // Overwritten by the helper for Create and Update.
                        FormField entityFormField = new FormField();

                        if (context.MessageName == "Create")
                        {
                            tracer.Trace("Create : " + DateTime.Now + Environment.NewLine);
                            // Fields absent from Target keep the FormField defaults. Unlike the
                            // Update path, no required-value check is made here.
                            entityFormField = updateFormPropertiesCreate(target, tracer);

                            tracer.Trace("Start Create WebService : " + DateTime.Now + Environment.NewLine);
                            // Client for the form field create, held in proxy for the catch
                            // blocks.
                            proxy = WebFormServiceHelper.CreateServiceClient(fullUrl);

                            tracer.Trace("Start Create WebForm : " + DateTime.Now + Environment.NewLine);
                            // Sends the full payload. PowfWebFormId is Guid.Empty when Target has
                            // no spf_webformid.
                            var result = proxy.CreateFormField(oid, entityFormField);
                            tracer.Trace("End Update WebForm : " + DateTime.Now + Environment.NewLine);

                            // Closed before the result check, so a rejected create still releases
                            // the client.
                            proxy.Close();

                            if (!result.Success)
                            {
                                tracer.Trace("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                                throw new InvalidPluginExecutionException("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                            }
                        }

                        // Form field updates are sent only in the parent-context case tested next.
                        if (context.MessageName == "Update")
                        {
                            // The update is sent only when the parent context's entity is not a
                            // web form and its message is not Delete. A form field updated as part
                            // of a web form operation is skipped, and so is one updated while any
                            // record is being deleted. When skipped, Target is left alone and no
                            // spf_syncflag is written.
                            if (context.ParentContext.PrimaryEntityName != WebForm.EntityLogicalName && context.ParentContext.MessageName != "Delete")
                            {
                                tracer.Trace("Update : " + DateTime.Now + Environment.NewLine);

                                // Pre-image required, as for web forms; without it the else branch
                                // throws.
                                if (context.PreEntityImages.Contains("PrePluginImage"))
                                {
                                    preEntityImage = context.PreEntityImages["PrePluginImage"];
                                    tracer.Trace("Start Update : " + DateTime.Now + Environment.NewLine);
                                    // Merges Target over the image; integers fall back to 0 and
                                    // strings to null.
                                    entityFormField = updateFormPropertiesUpdate(target, preEntityImage, tracer);
                                    // Rejects a merged payload without name, parent web form or
                                    // display order. A Target that clears spf_webformid gives
                                    // Guid.Empty and throws here even when the image still holds a
                                    // web form. A display order of 0 is rejected the same way as a
                                    // missing one, whether it was stored as 0 or absent from both
                                    // entities.
                                    if (Object.ReferenceEquals(entityFormField.Name,null) || entityFormField.PowfWebFormId == Guid.Empty || entityFormField.DisplayOrder == 0)
                                    {
                                        tracer.Trace("Missing Value for update : " + DateTime.Now + Environment.NewLine);
                                        // Plain Exception, so it is reported through the generic
                                        // catch and its text is kept only in the trace.
                                        throw new Exception("ERROR 182 : Missing Value for update");
                                    }

                                    tracer.Trace("Start Update WebService : " + DateTime.Now + Environment.NewLine);
                                    // The service is contacted only after the payload passes the
                                    // check above.
                                    proxy = WebFormServiceHelper.CreateServiceClient(fullUrl);

                                    tracer.Trace("Start Update WebForm : " + DateTime.Now + Environment.NewLine);
                                    // Sends the merged field; the result is checked after the
                                    // client is closed.
                                    var result = proxy.UpdateFormField(oid, entityFormField);
                                    tracer.Trace("End Update WebForm : " + DateTime.Now + Environment.NewLine);

                                    proxy.Close();

                                    if (!result.Success)
                                    {
                                        tracer.Trace("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                                        throw new InvalidPluginExecutionException("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                                    }
                                    // Same sync stamp as the web form update, written only after
                                    // the service reports success.
                                    target["spf_syncflag"] = "sync " + DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                    tracer.Trace("End Update : " + DateTime.Now + Environment.NewLine);
                                }
                                else
                                {
                                    tracer.Trace("No Pre entity image - Exception Thrown : " + DateTime.Now + Environment.NewLine);
                                    // Thrown as InvalidPluginExecutionException here, but it is
                                    // still inside the try, so the generic catch replaces it too.
                                    throw new InvalidPluginExecutionException("No Pre entity image - Exception Thrown : " + DateTime.Now + Environment.NewLine);
                                }
                            }
                        }
                    }
                    else if (context.PrimaryEntityName == LandingPage.EntityLogicalName)
                    {
                        // Landing page branch. The landing page kinds use a WCF ChannelFactory
                        // instead of the generated client, stored in channel so the catch blocks
                        // can abort it.
                        tracer.Trace(context.PrimaryEntityName + " : " + DateTime.Now);
                        // Overwritten by the Create or Update helper.
                        LandingPage entityLandingPage = new LandingPage();

                        if (context.MessageName == "Create")
                        {
                            tracer.Trace("Create : " + DateTime.Now);
                            // The organization service is passed in because the helper queries the
                            // visibility token table when spf_webtraffic is true.
                            entityLandingPage = updateLandingPagePropertiesCreate(target,
                                service, tracer);

                            tracer.Trace("Start Create WebForm : " + DateTime.Now);

                            // The address is rebuilt from baseUrl and the literal file name. It
                            // equals fullUrl, because fullUrl was also built from the initial
                            // PowerWebForm.svc value.
                            channel =
                                WebFormServiceHelper.CreateLandingPageChannelFactory(baseUrl + "PowerWebForm.svc");

                            // The returned channel also implements IClientChannel, which is how it
                            // is closed after the call.
                            var client = channel.CreateChannel();

                            tracer.Trace("Start Create WebForm Service: " + DateTime.Now);

                            // SaveLandingPage serves both Create and Update; only the way the
                            // payload was gathered differs.
                            var result = client.SaveLandingPage(oid,entityLandingPage);
                            ((IClientChannel)client).Close();
                            // The client channel is closed before the factory, and both before the
                            // result is checked, so a rejected save still releases them.
                            channel.Close();

                            tracer.Trace("End Create WebForm : " + DateTime.Now);

                            // A refused save is reported the same way as for web forms.
                            if (!result.Success)
                            {
                                tracer.Trace("Fault : " + result.Message.ToString() + " : " + DateTime.Now);
                                throw new InvalidPluginExecutionException("Fault : " + result.Message.ToString() + " : " + DateTime.Now);
                            }
                        }


                        // Update merges Target with the pre-image before saving.
                        if (context.MessageName == "Update")
                        {
                            tracer.Trace("Update : " + DateTime.Now);

                            // Without the pre-image, the else branch throws.
                            if (context.PreEntityImages.Contains("PrePluginImage"))
                            {
                                preEntityImage = context.PreEntityImages["PrePluginImage"];

                                tracer.Trace("Start Update : " + DateTime.Now);
                                // The token lookup inside the helper runs whenever the merged
                                // WebTraffic value is true.
                                entityLandingPage = updateLandingPagePropertiesUpdate(target, preEntityImage,
                                    service, tracer);
                                tracer.Trace("End Update : " + DateTime.Now);

                                // New factory for this call; the catch blocks abort it if the call
                                // throws.
                                channel =
                                    WebFormServiceHelper.CreateLandingPageChannelFactory(baseUrl + "PowerWebForm.svc");
                                
                                var client = channel.CreateChannel();

                                tracer.Trace("Start Create WebForm Service: " + DateTime.Now);
                                
                                // Same save operation as on Create, now with the merged payload.
                                var result = client.SaveLandingPage(oid,entityLandingPage);
                                ((IClientChannel)client).Close();
                                channel.Close();

                                tracer.Trace("End Create WebForm : " + DateTime.Now);
                                
                                if (!result.Success)
                                {
                                    tracer.Trace("Fault : " + result.Message.ToString() + " : " + DateTime.Now);
                                    throw new InvalidPluginExecutionException("Fault : " + result.Message.ToString() + " : " + DateTime.Now);
                                }
                                // Sync stamp written only after a successful save.
                                target["spf_syncflag"] = "sync " + DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                tracer.Trace("End Update : " + DateTime.Now);
                            }
                            else
                            {
                                tracer.Trace("No Pre entity image - Exception Thrown : ");
                                // Plain Exception with no timestamp. It is reported through the
                                // generic catch.
                                throw new Exception("No Pre entity image - Exception Thrown : ");
                            }
                        }
                    }
                    else if (context.PrimaryEntityName == LandingPageBullet.EntityLogicalName)
                    {
                        tracer.Trace(context.PrimaryEntityName + " : " + DateTime.Now);

                        // Bullet branch. Bullets and footer links are records that point to a
                        // landing page through spf_landingpageid.
                        LandingPageBullet entityLandingPageBullet = new LandingPageBullet();

                        if (context.MessageName == "Create")
                        {
                            tracer.Trace("Create : " + DateTime.Now);
                            // Bullet Create needs no organization service; only the text and the
                            // parent landing page id are copied.
                            entityLandingPageBullet = updateLandingPageBulletPropertiesCreate(target, tracer);
                            tracer.Trace("Start Create WebForm : " + DateTime.Now);

                            // Same channel pattern as the landing page branch.
                            channel =
                                WebFormServiceHelper.CreateLandingPageChannelFactory(baseUrl + "PowerWebForm.svc");

                            var client = channel.CreateChannel();

                            tracer.Trace("Start Create WebForm Service: " + DateTime.Now);
                            
                            // SaveLandingPageBullet serves both Create and Update.
                            var result = client.SaveLandingPageBullet(oid,entityLandingPageBullet);
                            ((IClientChannel)client).Close();
                            // Factory closed after the client channel and before the result check.
                            channel.Close();
                            
                            tracer.Trace("End Create WebForm : " + DateTime.Now);
                            
                            if (!result.Success)
                            {
                                tracer.Trace("Fault : " + result.Message.ToString() + " : " + DateTime.Now);
                                throw new InvalidPluginExecutionException("Fault : " + result.Message.ToString() + " : " + DateTime.Now);
                            }
                        }

                        if (context.MessageName == "Update")
                        {
                            tracer.Trace("Update : " + DateTime.Now);

                            // Pre-image required; without it the else branch throws.
                            if (context.PreEntityImages.Contains("PrePluginImage"))
                            {
                                preEntityImage = context.PreEntityImages["PrePluginImage"];

                                tracer.Trace("Start Update : " + DateTime.Now);
                                // Merges text and parent id from Target and image.
                                entityLandingPageBullet = updateLandingPageBulletPropertiesUpdate(target,
                                    preEntityImage, tracer);

                                tracer.Trace("Start Create WebForm : " + DateTime.Now);

                                channel =
                                    WebFormServiceHelper.CreateLandingPageChannelFactory(baseUrl + "PowerWebForm.svc");
                                
                                var client = channel.CreateChannel();

                                tracer.Trace("Start Create WebForm Service: " + DateTime.Now);
                                // Sends the merged bullet through the same save operation as
                                // Create.
                                var result = client.SaveLandingPageBullet(oid,entityLandingPageBullet);
                                ((IClientChannel)client).Close();
                                channel.Close();

                                tracer.Trace("End Create WebForm : " + DateTime.Now);

                                if (!result.Success)
                                {
                                    tracer.Trace("Fault : " + result.Message.ToString() + " : " + DateTime.Now);
                                    throw new InvalidPluginExecutionException("Fault : " + result.Message.ToString() + " : " + DateTime.Now);
                                }
                                // Sync stamp after a successful save, as in the other Update
                                // branches.
                                target["spf_syncflag"] = "sync " + DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                tracer.Trace("End Update : " + DateTime.Now);
                            }
                            else
                            {
                                tracer.Trace("No Pre entity image - Exception Thrown : " + DateTime.Now);
                                // Plain Exception, reported through the generic catch.
                                throw new Exception("No Pre entity image - Exception Thrown : ");
                            }
                        }
                    }
                    else if (context.PrimaryEntityName == LandingPageFooterLink.EntityLogicalName)
                    {
                        tracer.Trace(context.PrimaryEntityName + " : " + DateTime.Now);
                        // Footer link branch: the same channel pattern as bullets, with a link URL
                        // added.
                        LandingPageFooterLink entityLandingPageFooterLink = new LandingPageFooterLink();

                        if (context.MessageName == "Create")
                        {
                            tracer.Trace("Create : " + DateTime.Now);
                            // Copies text, URL and parent landing page id from Target.
                            entityLandingPageFooterLink = updateLandingPageFooterLinkPropertiesCreate(target, tracer);

                            tracer.Trace("Start Create WebForm : " + DateTime.Now);

                            channel =
                                WebFormServiceHelper.CreateLandingPageChannelFactory(baseUrl + "PowerWebForm.svc");

                            var client = channel.CreateChannel();
                            
                            tracer.Trace("Start Create WebForm Service: " + DateTime.Now);

                            // SaveLandingPageFooter handles both Create and Update for footer
                            // links.
                            var result = client.SaveLandingPageFooter(oid,entityLandingPageFooterLink);
                            ((IClientChannel)client).Close();
                            channel.Close();

                            tracer.Trace("End Create WebForm : " + DateTime.Now);

                            if (!result.Success)
                            {
                                tracer.Trace("Fault : " + result.Message.ToString() + " : " + DateTime.Now);
                                throw new InvalidPluginExecutionException("Fault : " + result.Message.ToString() + " : " + DateTime.Now);
                            }
                        }

                        if (context.MessageName == "Update")
                        {
                            tracer.Trace("Update : " + DateTime.Now);

                            // Pre-image required; without it the else branch throws.
                            if (context.PreEntityImages.Contains("PrePluginImage"))
                            {
                                preEntityImage = context.PreEntityImages["PrePluginImage"];

                                tracer.Trace("Start Update : " + DateTime.Now);
                                // Merges text, URL and parent id from Target and image.
                                entityLandingPageFooterLink = updateLandingPageFooterLinkPropertiesUpdate(target,
                                    preEntityImage, tracer);

                                tracer.Trace("Start Create WebForm : " + DateTime.Now);

                                channel =
                                    WebFormServiceHelper.CreateLandingPageChannelFactory(baseUrl + "PowerWebForm.svc");

                                var client = channel.CreateChannel();

                                tracer.Trace("Start Create WebForm Service: " + DateTime.Now);
                                
                                // Sends the merged footer link through the same save operation as
                                // Create.
                                var result = client.SaveLandingPageFooter(oid,entityLandingPageFooterLink);
                                ((IClientChannel)client).Close();
                                channel.Close();

                                tracer.Trace("End Create WebForm : " + DateTime.Now);

                                if (!result.Success)
                                {
                                    tracer.Trace("Fault : " + result.Message.ToString() + " : " + DateTime.Now);
                                    throw new InvalidPluginExecutionException("Fault : " + result.Message.ToString() + " : " + DateTime.Now);
                                }
                                // Sync stamp after a successful save.
                                target["spf_syncflag"] = "sync " + DateTime.UtcNow.ToString("yyyy/MM/dd HH:mm:ss");
                                tracer.Trace("End Update : " + DateTime.Now);
                            }
                            else
                            {
                                tracer.Trace("No Pre entity image - Exception Thrown : " + DateTime.Now);
                                // Plain Exception, reported through the generic catch.
                                throw new Exception("No Pre entity image - Exception Thrown : ");
                            }
                        }

                    }

                }
                else
                {
                    // Delete identifies the record through PrimaryEntityId. Parent ids come from
                    // the pre-image, because the delete request carries no attribute values.
                    if (context.MessageName == "Delete")
                    {
                        tracer.Trace("Delete : " + DateTime.Now + Environment.NewLine);
                        // Web form delete needs only the record's own id and reads no pre-image.
                        if (context.PrimaryEntityName == WebForm.EntityLogicalName)
                        {
                            tracer.Trace(context.PrimaryEntityName + " : " + DateTime.Now + Environment.NewLine);

                            tracer.Trace("Start Create WebService : " + DateTime.Now + Environment.NewLine);
                            // A new client for the delete call, held in proxy for the catch
                            // blocks.
                            proxy = WebFormServiceHelper.CreateServiceClient(fullUrl);

                            tracer.Trace("Start Delete WebForm : " + DateTime.Now + Environment.NewLine);
                            // Closed straight after the call, before the result is examined.
                            var result = proxy.DeleteWebForm(oid, context.PrimaryEntityId);
                            proxy.Close();
                            tracer.Trace("End Create WebForm : " + DateTime.Now + Environment.NewLine);

                            if (!result.Success)
                            {
                                tracer.Trace("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                                throw new InvalidPluginExecutionException("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                            }
                        }
                        else if (context.PrimaryEntityName == FormField.EntityLogicalName)
                        {
                            // Form field delete needs the parent web form id from the pre-image.
                            tracer.Trace(context.PrimaryEntityName + " : " + DateTime.Now + Environment.NewLine);

                            // Without a registered pre-image this branch makes no call and throws
                            // nothing, so the CRM record is deleted without the service being
                            // told. The three landing page kinds below behave the same way.
                            if (context.PreEntityImages.Contains("PrePluginImage"))
                            {
                                preEntityImage = context.PreEntityImages["PrePluginImage"];

                                // Parent web form id from the image, or Guid.Empty when the image
                                // lacks spf_webformid.
                                Guid webFormId = preEntityImage.Contains("spf_webformid") ? preEntityImage.GetAttributeValue<EntityReference>("spf_webformid").Id : Guid.Empty;

                                tracer.Trace("webFormId = " + Environment.NewLine);

                                // An empty parent id stops the delete with an exception instead of
                                // calling the service without one.
                                if (webFormId != Guid.Empty)
                                {
                                    tracer.Trace("Start Create WebService : " + DateTime.Now + Environment.NewLine);
                                    proxy = WebFormServiceHelper.CreateServiceClient(fullUrl);

                                    tracer.Trace("Start Delete WebForm : " + DateTime.Now + Environment.NewLine);
                                    // Argument order: operation id, form field record id, then
                                    // parent web form id.
                                    var result = proxy.DeleteWebFormField(oid, context.PrimaryEntityId,webFormId);

                                    proxy.Close();
                                    tracer.Trace("End Create WebForm : " + DateTime.Now + Environment.NewLine);

                                    if (!result.Success)
                                    {
                                        tracer.Trace("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                                        throw new InvalidPluginExecutionException("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                                    }
                                }
                                else
                                {
                                    tracer.Trace("webFormId is null : " + DateTime.Now + Environment.NewLine);
                                    // Cancels the CRM delete, after the generic catch replaces the
                                    // exception.
                                    throw new InvalidPluginExecutionException("webFormId is null : " + DateTime.Now + Environment.NewLine);
                                }
                            }
                        }
                        else if (context.PrimaryEntityName == LandingPage.EntityLogicalName)
                        {
                            tracer.Trace(context.PrimaryEntityName + " : " + DateTime.Now + Environment.NewLine);
                            if (context.PreEntityImages.Contains("PrePluginImage"))
                            {
                                preEntityImage = context.PreEntityImages["PrePluginImage"];
                                // A landing page's parent is its web form, read from the image the
                                // same way as for form fields.
                                Guid webFormId = preEntityImage.Contains("spf_webformid") ? preEntityImage.GetAttributeValue<EntityReference>("spf_webformid").Id : Guid.Empty;

                                tracer.Trace("webFormId = " + Environment.NewLine);

                                if (webFormId != Guid.Empty)
                                {
                                    tracer.Trace("Start Create WebService : " + DateTime.Now + Environment.NewLine);

                                    // Channel factory for the delete, aborted by the catch blocks
                                    // if the call throws.
                                    channel =
                                        WebFormServiceHelper.CreateLandingPageChannelFactory(baseUrl + "PowerWebForm.svc");

                                    var client = channel.CreateChannel();

                                    tracer.Trace("Start Delete WebForm : " + DateTime.Now + Environment.NewLine);
                                    
                                    // Here the web form id comes first and the landing page record
                                    // id second, the reverse of the DeleteWebFormField call above.
                                    var result = client.DeleteLandingPage(oid, webFormId, context.PrimaryEntityId);
                                    
                                    ((IClientChannel)client).Close();
                                    channel.Close();
                                    
                                    tracer.Trace("End Create WebForm : " + DateTime.Now + Environment.NewLine);

                                    if (!result.Success)
                                    {
                                        tracer.Trace("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                                        throw new InvalidPluginExecutionException("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                                    }
                                }
                                else
                                {
                                    tracer.Trace("webFormId is null : " + DateTime.Now + Environment.NewLine);
                                    // Cancels the delete when the landing page has no web form in
                                    // its pre-image.
                                    throw new InvalidPluginExecutionException("webFormId is null" + Environment.NewLine);
                                }
                            }
                        }
                        else if (context.PrimaryEntityName == LandingPageBullet.EntityLogicalName)
                        {
                            tracer.Trace(context.PrimaryEntityName + " : " + DateTime.Now + Environment.NewLine);

                            if (context.PreEntityImages.Contains("PrePluginImage"))
                            {
                                preEntityImage = context.PreEntityImages["PrePluginImage"];
                                // Bullets and footer links are keyed under their landing page, so
                                // spf_landingpageid from the image is the parent id sent.
                                Guid crmLandingPageId = preEntityImage.Contains("spf_landingpageid") ? preEntityImage.GetAttributeValue<EntityReference>("spf_landingpageid").Id : Guid.Empty;

                                tracer.Trace("crmLandingPageId = " + Environment.NewLine);

                                if (crmLandingPageId != Guid.Empty)
                                {
                                    tracer.Trace("Start Create WebService : " + DateTime.Now + Environment.NewLine);

                                    channel =
                                        WebFormServiceHelper.CreateLandingPageChannelFactory(baseUrl + "PowerWebForm.svc");

                                    var client = channel.CreateChannel();

                                    tracer.Trace("Start Delete WebForm : " + DateTime.Now + Environment.NewLine);
                                    // Record id first, then landing page id.
                                    var result = client.DeleteLandingPageBullet(oid,context.PrimaryEntityId, crmLandingPageId);
                                    ((IClientChannel)client).Close();
                                    channel.Close();

                                    tracer.Trace("End Create WebForm : " + DateTime.Now + Environment.NewLine);

                                    if (!result.Success)
                                    {
                                        tracer.Trace("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                                        throw new InvalidPluginExecutionException("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                                    }
                                }
                                else
                                {
                                    tracer.Trace("crmLandingPageId is null : " + DateTime.Now + Environment.NewLine);
                                    // Cancels the delete when the image has no landing page.
                                    throw new InvalidPluginExecutionException("crmLandingPageId is null" + Environment.NewLine);
                                }
                            }
                        }
                        else if (context.PrimaryEntityName == LandingPageFooterLink.EntityLogicalName)
                        {
                            tracer.Trace(context.PrimaryEntityName + " : " + DateTime.Now + Environment.NewLine);
                            if (context.PreEntityImages.Contains("PrePluginImage"))
                            {
                                preEntityImage = context.PreEntityImages["PrePluginImage"];
                                // Parent landing page id for the footer link, or Guid.Empty when
                                // absent.
                                Guid crmLandingPageId = preEntityImage.Contains("spf_landingpageid") ? preEntityImage.GetAttributeValue<EntityReference>("spf_landingpageid").Id : Guid.Empty;

                                tracer.Trace("crmLandingPageId = " + Environment.NewLine);

                                if (crmLandingPageId != Guid.Empty)
                                {
                                    tracer.Trace("Start Create WebService : " + DateTime.Now + Environment.NewLine);

                                    channel =
                                        WebFormServiceHelper.CreateLandingPageChannelFactory(baseUrl + "PowerWebForm.svc");

                                    var client = channel.CreateChannel();

                                    tracer.Trace("Start Delete WebForm : " + DateTime.Now + Environment.NewLine);

                                    // Same argument order as the bullet delete: record id, then
                                    // landing page id.
                                    var result = client.DeleteLandingPageFooter(oid,context.PrimaryEntityId, crmLandingPageId);
                                    
                                    ((IClientChannel)client).Close();
                                    channel.Close();

                                    tracer.Trace("End Create WebForm : " + DateTime.Now + Environment.NewLine);

                                    if (!result.Success)
                                    {
                                        tracer.Trace("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                                        throw new InvalidPluginExecutionException("Fault " + result.Message.ToString() + " DateTime = " + DateTime.Now + Environment.NewLine);
                                    }
                                }
                                else
                                {
                                    tracer.Trace("crmLandingPageId is null : " + DateTime.Now + Environment.NewLine);
                                    // Cancels the delete when the image has no landing page.
                                    throw new InvalidPluginExecutionException("crmLandingPageId is null" + Environment.NewLine);
                                }
                            }
                        }
                    }
                }
            }
            catch (System.ServiceModel.CommunicationException fex)
            {
                // Handles channel and endpoint failures and SOAP faults, since those exception
                // types derive from CommunicationException. Whichever of proxy or channel was set
                // is aborted rather than closed, because closing a failed channel can itself
                // throw.
                if (proxy != null) 
                    proxy.Abort();
                if (channel != null)
                    channel.Abort();

                // The format overload of Trace writes the full exception, stack included, to the
                // plugin trace.
                tracer.Trace("CommunicationException : {0}", fex.ToString() + Environment.NewLine); 
                tracer.Trace("WebServices at URL : " + webFormServiceUrl + baseUrl.Replace("http://", "") + Environment.NewLine);
                // The message shown to the user names both values, so on a web form update it
                // starts with WebForm.EntityPluralName and on any delete with PowerWebForm.svc.
                throw new InvalidPluginExecutionException(string.Format("Portal => \t {0} or {1} web service(s) may not be operational.", webFormServiceUrl, baseUrl.Replace("http://", "")) + Environment.NewLine);
            }
            catch (System.TimeoutException tex)
            {
                // TimeoutException does not derive from CommunicationException, so timeouts reach
                // this separate handler. Cleanup and message match the handler above.
                if (proxy != null) 
                    proxy.Abort();
                if (channel != null)
                    channel.Abort();

                tracer.Trace("TimeoutException : {0}", tex.ToString() + Environment.NewLine); 
                // The same text is traced and then thrown.
                tracer.Trace(string.Format("Portal => \t {0} or {1} web service(s) may not be operational.", webFormServiceUrl, baseUrl.Replace("http://", "")) + Environment.NewLine);
                throw new InvalidPluginExecutionException(string.Format("Portal => \t {0} or {1} web service(s) may not be operational.", webFormServiceUrl, baseUrl.Replace("http://", "")) + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // Catches everything else, including the exceptions thrown by the branches above
                // for refused results, missing images and missing values, and any failure inside
                // the helpers.
                if (proxy != null) 
                    proxy.Abort();
                if (channel != null)
                    channel.Abort();

                // Only the trace keeps the caught exception's message and stack.
                tracer.Trace("Generic Exception : {0}", ex.ToString() + Environment.NewLine);
                // The exception shown to the user carries only this fixed text, whatever the
                // cause.
                throw new InvalidPluginExecutionException("Generic Exception " + Environment.NewLine);
            }
            finally
            {
                // Runs on every path after any catch block, and closes proxy again whenever it was
                // set. channel is not touched here.
                if (proxy != null) 
                    proxy.Close();

                tracer.Trace("End Of PowerWebForm " + Environment.NewLine);
            }
        }


        /// <summary>
        /// Builds a WebForm for Create from Target alone. Each attribute is copied only when
        /// present, so absent ones keep the values the WebForm constructor gives them.
        /// </summary>
        private WebForm updateWebFormPropertiesCreate(Entity target, ITracingService tracer)
        {    
            WebForm wf = new WebForm();        
            tracer.Trace("Recorded Target in UpdateWebFormPropertiesCreate: " + Environment.NewLine);
            
            // Carries the CRM record id; the Update and Delete branches send the same id.
            wf.Id = target.Id;
        
            // Option set values become enums by parsing the integer's text. Enum.TryParse accepts
            // any numeric string that fits the underlying type, whether or not a member has that
            // value, so 5 passes as (LabelPosition)5. default(LabelPosition) is used only when
            // parsing fails.
            OptionSetValue lp = target.GetAttributeValue<OptionSetValue>("spf_labelposition");
            if (lp != null)
            {
                LabelPosition lablePos;
                wf.LabelPosition = (Enum.TryParse<LabelPosition>(lp.Value.ToString(), true,out lablePos)) ? lablePos : default(LabelPosition);
            }
            // Same parse for redirect mode. A missing attribute leaves RedirectMode at its
            // default.
            OptionSetValue rm = target.GetAttributeValue<OptionSetValue>("spf_redirectmode");
            if (rm != null)
            {
                RedirectMode redirectMode;
                wf.RedirectMode = (Enum.TryParse<RedirectMode>(rm.Value.ToString(), true, out redirectMode)) ? redirectMode : default(RedirectMode);
            }
            
            // String attributes are copied as stored. A present but null value sets the property
            // to null.
            if (target.Contains("spf_linkbuttontext"))
            {
                wf.LinkButtonText = target.GetAttributeValue<string>("spf_linkbuttontext");
            }

            if (target.Contains("spf_submitbuttontext"))
            {
                wf.SubmitButtonText = target.GetAttributeValue<string>("spf_submitbuttontext");
            }
            if (target.Contains("spf_redirecturl"))
            {
                wf.RedirectUrl = target.GetAttributeValue<string>("spf_redirecturl");
            }

            if (target.Contains("spf_requirecaptcha"))
            {
                // GetAttributeValue<bool> gives false for a null value, so a present but empty
                // captcha flag is sent as false.
                wf.RequireCaptcha = target.GetAttributeValue<bool>("spf_requirecaptcha");
            }

            if (target.Contains("spf_submitmessage"))
            {
                wf.SubmitMessage = target.GetAttributeValue<string>("spf_submitmessage");
            }

            if (target.Contains("spf_css"))
            {
                wf.Css = target.GetAttributeValue<string>("spf_css");
            }
           
            // Both flags are forced to true for every web form, whatever the record holds. The
            // Update helper does the same.
            wf.PullAttachments = true;
            wf.EmbedMetadata = true;

            return wf;
        }
        /// <summary>
        /// Builds the full WebForm for Update. Target wins for an attribute whenever it contains
        /// the key, even with a null value; otherwise the pre-image supplies it. If only spf_css
        /// changes, Css comes from Target and every other value from the image.
        /// </summary>
        private WebForm updateWebFormPropertiesUpdate(Entity target, Entity preEntity, ITracingService tracer)
        {
            WebForm wf = new WebForm();
            // The record id is taken from Target, which carries it on Update.
            wf.Id = target.Id;
            tracer.Trace("Recorded Target in UpdateWebFormPropertiesUpdate: " + Environment.NewLine);    

            // Target's option set first. If it is missing or null, the branch below tries the
            // image.
            OptionSetValue lp = target.GetAttributeValue<OptionSetValue>("spf_labelposition");
            
            if (lp != null)
            {
                LabelPosition lablePos;
                wf.LabelPosition = (Enum.TryParse<LabelPosition>(lp.Value.ToString(), true, out lablePos)) ? lablePos : default(LabelPosition);
               
            }
            else
            {

                // As with RedirectMode below, when spf_labelposition is missing from both Target
                // and the pre-image, LabelPosition keeps the WebForm default.
                OptionSetValue preLp = preEntity.GetAttributeValue<OptionSetValue>("spf_labelposition");
                if (preLp != null)
                {
                    LabelPosition preLablePos;
                    wf.LabelPosition = (Enum.TryParse<LabelPosition>(preLp.Value.ToString(), true, out preLablePos)) ? preLablePos : default(LabelPosition);
                }
            }

            OptionSetValue rm = target.GetAttributeValue<OptionSetValue>("spf_redirectmode");
            if (rm != null)
            {
                RedirectMode redirectMode;
                wf.RedirectMode = (Enum.TryParse<RedirectMode>(rm.Value.ToString(), true, out redirectMode)) ? redirectMode : default(RedirectMode);
            }
            else
            {
                // Image fallback for redirect mode. When neither entity has it, RedirectMode keeps
                // its default.
                OptionSetValue preRm = preEntity.GetAttributeValue<OptionSetValue>("spf_redirectmode");
                if (preRm != null)
                {
                    RedirectMode redirectMode;
                    wf.RedirectMode = (Enum.TryParse<RedirectMode>(preRm.Value.ToString(), true, out redirectMode)) ? redirectMode : default(RedirectMode);
                }
            }

            // Nested conditional: Target's value if the key is present (a cleared field gives
            // null), else the image's value if present, else null.
            wf.LinkButtonText = (target.Contains("spf_linkbuttontext")) ?  target.GetAttributeValue<string>("spf_linkbuttontext") :
                (preEntity.Contains("spf_linkbuttontext")) ? preEntity.GetAttributeValue<string>("spf_linkbuttontext") : null;

            wf.SubmitButtonText  = (target.Contains("spf_submitbuttontext")) ? target.GetAttributeValue<string>("spf_submitbuttontext") :
                (preEntity.Contains("spf_submitbuttontext")) ? preEntity.GetAttributeValue<string>("spf_submitbuttontext") : null;

            wf.RedirectUrl  = (target.Contains("spf_redirecturl")) ? target.GetAttributeValue<string>("spf_redirecturl") : 
                (preEntity.Contains("spf_redirecturl")) ? preEntity.GetAttributeValue<string>("spf_redirecturl") : null;

            // Booleans fall back to the image without a Contains check. GetAttributeValue<bool>
            // returns false when the image lacks the attribute, so an absent flag is sent as
            // false.
            wf.RequireCaptcha  = (target.Contains("spf_requirecaptcha")) ?  target.GetAttributeValue<bool>("spf_requirecaptcha") : 
                preEntity.GetAttributeValue<bool>("spf_requirecaptcha");

            wf.SubmitMessage = (target.Contains("spf_submitmessage")) ? target.GetAttributeValue<string>("spf_submitmessage") :
                (preEntity.Contains("spf_submitmessage")) ? preEntity.GetAttributeValue<string>("spf_submitmessage") : null;
            
            wf.Css = (target.Contains("spf_css")) ? target.GetAttributeValue<string>("spf_css") : 
                (preEntity.Contains("spf_css")) ? preEntity.GetAttributeValue<string>("spf_css") : null;

            // Forced to true, as in the Create helper.
            wf.PullAttachments = true;
            wf.EmbedMetadata = true;

            return wf;
        }
        /// <summary>
        /// Builds a FormField for Create from Target alone. The Update counterpart merges with the
        /// pre-image, and Execute follows it with a required-value check.
        /// </summary>
        private FormField updateFormPropertiesCreate(Entity target, ITracingService tracer)
        {
            FormField ff = new FormField();
            tracer.Trace("Recorded Target in UpdateFormPropertiesCreate: " + Environment.NewLine);    
            ff.Id = target.Id;

            // Lookup to the parent web form. When it is missing or null, PowfWebFormId keeps its
            // default.
            EntityReference wfr = target.GetAttributeValue<EntityReference>("spf_webformid");
            if (wfr != null)
            {
                ff.PowfWebFormId = wfr.Id;
            }

            // Display order copied as an int when present.
            if (target.Contains("spf_displayorder"))
            {
                ff.DisplayOrder = target.GetAttributeValue<int>("spf_displayorder");
            }


            if (target.Contains("spf_name"))
            {
                ff.Name = target.GetAttributeValue<string>("spf_name");
            }

            if (target.Contains("spf_options"))
            {
                // Options are stored one per line. Splitting on \r\n before \n handles both line
                // endings, and empty entries are dropped, so "Red\r\n\r\nBlue\n" becomes Red and
                // Blue. A line holding only spaces is kept.
                ff.Options = target.GetAttributeValue<string>("spf_options")
                        .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries); 
            }

            if (target.Contains("spf_required"))
            {
                ff.Required = target.GetAttributeValue<bool>("spf_required");
            }
            if (target.Contains("spf_size"))
            {
                ff.Size = target.GetAttributeValue<int>("spf_size");
            }
            if (target.Contains("spf_tooltip"))
            {
                ff.ToolTip = target.GetAttributeValue<string>("spf_tooltip");
            }
            
            // Field type parsed from the option value in the same way as the web form enums.
            OptionSetValue ffType = target.GetAttributeValue<OptionSetValue>("spf_type");
            if (ffType != null)
            {
                FieldType fieldType;
                ff.Type = Enum.TryParse<FieldType>(ffType.Value.ToString(), true, out fieldType) ? fieldType : default(FieldType);
            }

            if (target.Contains("spf_defaultvalue"))
            {
                ff.DefaultValue = target.GetAttributeValue<string>("spf_defaultvalue");
            }

            if (target.Contains("spf_maxsize"))
            {
                ff.MaxSize = target.GetAttributeValue<int>("spf_maxsize");
            }
            if (target.Contains("spf_fileextension"))
            {
                ff.FileExtension = target.GetAttributeValue<string>("spf_fileextension");
            }
            if (target.Contains("spf_confirmemail"))
            {
                ff.ConfirmEmail = target.GetAttributeValue<bool>("spf_confirmemail");
            }
            if (target.Contains("spf_confirmationlabel"))
            {
                ff.ConfirmationLabel = target.GetAttributeValue<string>("spf_confirmationlabel");
            }
            if (target.Contains("spf_blockedemaildomain"))
            {
                ff.BlockedEmailDomain = target.GetAttributeValue<string>("spf_blockedemaildomain");
            }
 
            // Properties never present in Target keep their FormField defaults.
            return ff;

        }
        /// <summary>
        /// Builds the merged FormField for Update. Each property takes Target's value when Target
        /// has the key, else the image's, else null, 0 or false. Execute then rejects a result
        /// without name, web form id or display order.
        /// </summary>
        private FormField updateFormPropertiesUpdate(Entity target, Entity preEntity, ITracingService tracer)
        {
            FormField ff = new FormField();
            tracer.Trace("Recorded Target in UpdateFormPropertiesUpdate: " + Environment.NewLine);   
            ff.Id = target.Id;


            // Target's lookup wins when present. If Target clears it, the result is Guid.Empty
            // even though the image may hold a web form, and the check in Execute then throws.
            ff.PowfWebFormId = (target.Contains("spf_webformid")) ? (target.GetAttributeValue<EntityReference>("spf_webformid") != null ? target.GetAttributeValue<EntityReference>("spf_webformid").Id : Guid.Empty) :
                (preEntity.Contains("spf_webformid")) ? preEntity.GetAttributeValue<EntityReference>("spf_webformid").Id : Guid.Empty;

            // Integers fall back to 0 when neither entity has them. For DisplayOrder, that 0
            // triggers the missing-value check in Execute.
            ff.DisplayOrder = (target.Contains("spf_displayorder")) ? target.GetAttributeValue<int>("spf_displayorder") :
                (preEntity.Contains("spf_displayorder")) ? preEntity.GetAttributeValue<int>("spf_displayorder") : 0;


            ff.Name = (target.Contains("spf_name")) ? target.GetAttributeValue<string>("spf_name") :
                (preEntity.Contains("spf_name")) ? preEntity.GetAttributeValue<string>("spf_name") : null;

            // Options are split per line exactly as in the Create helper, from whichever entity
            // supplies the text. The result is null when neither has it.
            ff.Options = (target.Contains("spf_options")) ?
                target.GetAttributeValue<string>("spf_options")
                        .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries) : 
                (preEntity.Contains("spf_options")) ?
                        preEntity.GetAttributeValue<string>("spf_options")
                        .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries) :
                null;

            // Required and ConfirmEmail read the image without a Contains check, so they are false
            // when the image lacks the attribute.
            ff.Required  = (target.Contains("spf_required")) ?  target.GetAttributeValue<bool>("spf_required"):
                preEntity.GetAttributeValue<bool>("spf_required");

            // Size and MaxSize use the same Target, then image, then 0 order as DisplayOrder, but
            // no check rejects a 0.
            ff.Size = (target.Contains("spf_size")) ? target.GetAttributeValue<int>("spf_size") :
                (preEntity.Contains("spf_size")) ? preEntity.GetAttributeValue<int>("spf_size") : 0;
            
            ff.ToolTip = (target.Contains("spf_tooltip")) ? target.GetAttributeValue<string>("spf_tooltip") :
                (preEntity.Contains("spf_tooltip")) ? preEntity.GetAttributeValue<string>("spf_tooltip") : null;
            
            ff.DefaultValue = (target.Contains("spf_defaultvalue")) ? target.GetAttributeValue<string>("spf_defaultvalue") :
                (preEntity.Contains("spf_defaultvalue")) ? preEntity.GetAttributeValue<string>("spf_defaultvalue") : null;

            ff.MaxSize = (target.Contains("spf_maxsize")) ? target.GetAttributeValue<int>("spf_maxsize") : 
                (preEntity.Contains("spf_maxsize")) ? preEntity.GetAttributeValue<int>("spf_maxsize") : 0;

            ff.FileExtension = (target.Contains("spf_fileextension")) ? target.GetAttributeValue<string>("spf_fileextension") :
                (preEntity.Contains("spf_fileextension")) ? preEntity.GetAttributeValue<string>("spf_fileextension") : null;
            
            ff.ConfirmEmail = (target.Contains("spf_confirmemail")) ? target.GetAttributeValue<bool>("spf_confirmemail") :
                preEntity.GetAttributeValue<bool>("spf_confirmemail");
            
            ff.ConfirmationLabel = (target.Contains("spf_confirmationlabel")) ? target.GetAttributeValue<string>("spf_confirmationlabel") :
                (preEntity.Contains("spf_confirmationlabel")) ? preEntity.GetAttributeValue<string>("spf_confirmationlabel") : null;

            ff.BlockedEmailDomain = (target.Contains("spf_blockedemaildomain")) ? target.GetAttributeValue<string>("spf_blockedemaildomain") :
                (preEntity.Contains("spf_blockedemaildomain")) ? preEntity.GetAttributeValue<string>("spf_blockedemaildomain") : null;


            // Field type follows the same Target-then-image order. If neither entity has it, Type
            // keeps the FormField default.
            OptionSetValue ffType = target.GetAttributeValue<OptionSetValue>("spf_type");
            if (ffType != null)
            {
                FieldType fieldType;
                ff.Type = Enum.TryParse<FieldType>(ffType.Value.ToString(), true, out fieldType) ? fieldType : default(FieldType);

            }
            else
            {
                OptionSetValue preFfType = preEntity.GetAttributeValue<OptionSetValue>("spf_type");
                if (preFfType != null)
                {
                    FieldType fieldType;
                    ff.Type = Enum.TryParse<FieldType>(preFfType.Value.ToString(), true, out fieldType) ? fieldType : default(FieldType);
                }
            }


            return ff;

        }
        /// <summary>
        /// Builds a LandingPage for Create from Target. It copies each present attribute and
        /// fetches the web traffic token when spf_webtraffic is true.
        /// </summary>
        private LandingPage updateLandingPagePropertiesCreate(Entity target, IOrganizationService service,ITracingService tracer)
        {
            tracer.Trace("Recorded Target in UpdateLandingPagePropertiesCreate: " + Environment.NewLine);   
            
            LandingPage lp = new LandingPage();

            // Carries the CRM record id, which the later save and delete calls use as well.
            lp.Id = target.Id;

            if (target.Contains("spf_name"))
            {
                lp.Name = target.GetAttributeValue<string>("spf_name");
            }

            if (target.Contains("spf_title"))
            {
                lp.Title = target.GetAttributeValue<string>("spf_title");
            }
            if (target.Contains("spf_subtitle"))
            {
                lp.Subtitle = target.GetAttributeValue<string>("spf_subtitle");
            }
            if (target.Contains("spf_paragraph"))
            {
                lp.Paragraph = target.GetAttributeValue<string>("spf_paragraph");
            }

            if (target.Contains("spf_timerenddate"))
            { 
                // A null value stays null, so the service keeps no countdown.
                lp.ClockTimer = target.GetAttributeValue<DateTime?>("spf_timerenddate");
            }
            if (target.Contains("spf_actiondisplay"))
            {
                lp.ActionDisplay = target.GetAttributeValue<bool>("spf_actiondisplay");
            }
            if (target.Contains("spf_webtraffic"))
            {
                lp.WebTraffic = target.GetAttributeValue<bool>("spf_webtraffic");
                // The token is requested only when traffic tracking is switched on; otherwise
                // WebTrafficToken keeps its default.
                if (lp.WebTraffic == true)
                {
                    lp.WebTrafficToken = getVisibilityToken(target,service,tracer);
                }
            }
            if (target.Contains("spf_formtitle"))
            {
                lp.FormTitle = target.GetAttributeValue<string>("spf_formtitle");
            }
            if (target.Contains("spf_formsubtitle"))
            {
                lp.FormSubTitle = target.GetAttributeValue<string>("spf_formsubtitle");
            }
            // Parent web form id taken from the lookup. On delete it is read back from the
            // pre-image.
            if (target.Contains("spf_webformid"))
            {
                lp.WebFormId = target.GetAttributeValue<EntityReference>("spf_webformid").Id;
            }
            if (target.Contains("spf_buttontext"))
            {
                lp.ButtonText = target.GetAttributeValue<string>("spf_buttontext");
            }
            if (target.Contains("spf_calltoaction"))
            {
                lp.CallToAction = target.GetAttributeValue<string>("spf_calltoaction");
            }
            if (target.Contains("spf_logoimageurl"))
            {
                lp.LogoImage = target.GetAttributeValue<string>("spf_logoimageurl");
            }
            if (target.Contains("spf_theme"))
            {
                lp.Theme = target.GetAttributeValue<string>("spf_theme");
            }
            // Attributes absent from Target keep their LandingPage defaults.
            return lp;
        }

        /// <summary>
        /// Update counterpart for landing pages. It merges Target over the pre-image one attribute
        /// at a time.
        /// </summary>
        private LandingPage updateLandingPagePropertiesUpdate(Entity target, Entity preEntity, IOrganizationService service,ITracingService tracer)
        {
            LandingPage lp = new LandingPage();
            lp.Id = target.Id;

            tracer.Trace("Recorded Target in UpdateLandingPagePropertiesUpdate: " + Environment.NewLine);
            // Both booleans fall back to the image, and are false when the image lacks the
            // attribute.
            lp.ActionDisplay = (target.Contains("spf_actiondisplay")) ? target.GetAttributeValue<bool>("spf_actiondisplay") : preEntity.GetAttributeValue<bool>("spf_actiondisplay");
            lp.WebTraffic = (target.Contains("spf_webtraffic")) ? target.GetAttributeValue<bool>("spf_webtraffic") : preEntity.GetAttributeValue<bool>("spf_webtraffic");
            // Unlike Create, the token is fetched whenever the merged flag is true. An update that
            // does not touch spf_webtraffic still sends a newly queried token.
            if (lp.WebTraffic == true)
            {
                lp.WebTrafficToken = getVisibilityToken(target,service,tracer);
            }

            // Strings: Target if present, else image, else null.
            lp.Name =  (target.Contains("spf_name")) ? target.GetAttributeValue<string>("spf_name"):
                (preEntity.Contains("spf_name")) ? preEntity.GetAttributeValue<string>("spf_name") : null;
            lp.Title =  (target.Contains("spf_title")) ? target.GetAttributeValue<string>("spf_title"):
                (preEntity.Contains("spf_title")) ? preEntity.GetAttributeValue<string>("spf_title") : null;
            lp.Subtitle = (target.Contains("spf_subtitle")) ? target.GetAttributeValue<string>("spf_subtitle") :
                (preEntity.Contains("spf_subtitle")) ? preEntity.GetAttributeValue<string>("spf_subtitle") : null;
            lp.Paragraph = (target.Contains("spf_paragraph")) ? target.GetAttributeValue<string>("spf_paragraph") :
                (preEntity.Contains("spf_paragraph")) ? preEntity.GetAttributeValue<string>("spf_paragraph") : null;
            // The (DateTime?) cast gives the last branch the nullable type so the nested
            // conditional compiles. A timer missing from both entities is sent as null.
            lp.ClockTimer = (target.Contains("spf_timerenddate")) ? target.GetAttributeValue<DateTime?>("spf_timerenddate") :
                (preEntity.Contains("spf_timerenddate")) ? preEntity.GetAttributeValue<DateTime?>("spf_timerenddate") : (DateTime?)null;
            lp.FormTitle = (target.Contains("spf_formtitle")) ? target.GetAttributeValue<string>("spf_formtitle") :
                (preEntity.Contains("spf_formtitle")) ? preEntity.GetAttributeValue<string>("spf_formtitle") : null;
            lp.FormSubTitle = (target.Contains("spf_formsubtitle")) ? target.GetAttributeValue<string>("spf_formsubtitle") :
                (preEntity.Contains("spf_formsubtitle")) ? preEntity.GetAttributeValue<string>("spf_formsubtitle") : null;
            // Target's lookup wins even when cleared, which gives Guid.Empty. Otherwise the
            // image's web form id is used, else Guid.Empty.
            lp.WebFormId = (target.Contains("spf_webformid")) ? ( target.GetAttributeValue<EntityReference>("spf_webformid") !=null)? target.GetAttributeValue<EntityReference>("spf_webformid").Id:Guid.Empty:
                (preEntity.Contains("spf_webformid")) ? preEntity.GetAttributeValue<EntityReference>("spf_webformid").Id : Guid.Empty;
            lp.ButtonText = (target.Contains("spf_buttontext")) ? target.GetAttributeValue<string>("spf_buttontext") :
                (preEntity.Contains("spf_buttontext")) ? preEntity.GetAttributeValue<string>("spf_buttontext") : null;
            lp.CallToAction = (target.Contains("spf_calltoaction")) ? target.GetAttributeValue<string>("spf_calltoaction") :
                (preEntity.Contains("spf_calltoaction")) ? preEntity.GetAttributeValue<string>("spf_calltoaction") : null;
            lp.LogoImage = (target.Contains("spf_logoimageurl")) ? target.GetAttributeValue<string>("spf_logoimageurl") :
                (preEntity.Contains("spf_logoimageurl")) ? preEntity.GetAttributeValue<string>("spf_logoimageurl") : null;
            lp.Theme = (target.Contains("spf_theme")) ? target.GetAttributeValue<string>("spf_theme") : 
                (preEntity.Contains("spf_theme")) ? preEntity.GetAttributeValue<string>("spf_theme") : null;
            return lp;
        }
        /// <summary>
        /// Maps a bullet record for Create. Its spf_name becomes BulletText, and its parent landing
        /// page id comes from spf_landingpageid.
        /// </summary>
        private LandingPageBullet updateLandingPageBulletPropertiesCreate(Entity target,ITracingService tracer)
        {
            tracer.Trace("Recorded Target in UpdateLandingPageBulletPropertiesCreate: " + Environment.NewLine);
            
            LandingPageBullet lb = new LandingPageBullet();
            
            lb.Id = target.Id;

            if (target.Contains("spf_name"))
            {
                lb.BulletText = target.GetAttributeValue<string>("spf_name");
            }
            if (target.Contains("spf_landingpageid"))
            {
                lb.CrmLandingPageId = target.GetAttributeValue<EntityReference>("spf_landingpageid").Id;
            }
            
            return lb;
        }

        /// <summary>
        /// Update version for bullets: each value from Target if present, else from the image, else
        /// null or Guid.Empty.
        /// </summary>
        private LandingPageBullet updateLandingPageBulletPropertiesUpdate(Entity target, Entity preEntity,ITracingService tracer)
        {
            tracer.Trace("Recorded Target in UpdateLandingPageBulletPropertiesUpdate: " + Environment.NewLine);
            LandingPageBullet lb = new LandingPageBullet();
            lb.Id = target.Id;

            lb.BulletText = (target.Contains("spf_name")) ? target.GetAttributeValue<string>("spf_name") :
                (preEntity.Contains("spf_name")) ? preEntity.GetAttributeValue<string>("spf_name") : null;
            
            // A cleared landing page lookup in Target gives Guid.Empty rather than the image's
            // value.
            lb.CrmLandingPageId = (target.Contains("spf_landingpageid")) ? (target.GetAttributeValue<EntityReference>("spf_landingpageid") != null) ? target.GetAttributeValue<EntityReference>("spf_landingpageid").Id : Guid.Empty :
                (preEntity.Contains("spf_landingpageid")) ? preEntity.GetAttributeValue<EntityReference>("spf_landingpageid").Id : Guid.Empty;
            
            return lb;
        }
        /// <summary>
        /// Maps a footer link record for Create: spf_name to the link text, spf_footerlinkurl to
        /// the link URL, plus the parent landing page id.
        /// </summary>
        private LandingPageFooterLink updateLandingPageFooterLinkPropertiesCreate(Entity target, ITracingService tracer)
        {
            LandingPageFooterLink lfl = new LandingPageFooterLink();
            tracer.Trace("Recorded Target in UpdateLandingPageFooterLinkPropertiesCreate: " + Environment.NewLine);
            lfl.Id = target.Id;

            if (target.Contains("spf_name"))
            {
                lfl.FooterLinkText = target.GetAttributeValue<string>("spf_name");
            }
            if (target.Contains("spf_footerlinkurl"))
            {
                lfl.FooterLinkURL = target.GetAttributeValue<string>("spf_footerlinkurl");
            }
            if (target.Contains("spf_landingpageid"))
            {
                lfl.CrmLandingPageId = target.GetAttributeValue<EntityReference>("spf_landingpageid").Id;
            }

            return lfl;
        }

        /// <summary>
        /// Update version for footer links, with the same Target-then-image order as bullets.
        /// </summary>
        private LandingPageFooterLink updateLandingPageFooterLinkPropertiesUpdate(Entity target, Entity preEntity,ITracingService tracer)
        {
            tracer.Trace("Recorded Target in UpdateLandingPageFooterLinkPropertiesUpdate: " + Environment.NewLine);
            LandingPageFooterLink lfl = new LandingPageFooterLink();
            lfl.Id = target.Id;

            lfl.FooterLinkText = (target.Contains("spf_name")) ? target.GetAttributeValue<string>("spf_name") :
                (preEntity.Contains("spf_name")) ? preEntity.GetAttributeValue<string>("spf_name") : null;
           
            lfl.FooterLinkURL = (target.Contains("spf_footerlinkurl")) ? target.GetAttributeValue<string>("spf_footerlinkurl") :
                (preEntity.Contains("spf_footerlinkurl")) ? preEntity.GetAttributeValue<string>("spf_footerlinkurl") : null;
            
            // A cleared lookup in Target gives Guid.Empty, as in the bullet helper.
            lfl.CrmLandingPageId = (target.Contains("spf_landingpageid")) ? (target.GetAttributeValue<EntityReference>("spf_landingpageid") != null) ? target.GetAttributeValue<EntityReference>("spf_landingpageid").Id : Guid.Empty :
                (preEntity.Contains("spf_landingpageid")) ? preEntity.GetAttributeValue<EntityReference>("spf_landingpageid").Id : Guid.Empty;

            return lfl;
        }
        /// <summary>
        /// Returns the spf_token of the first active spf_webtrafficvisibilitytoken record, or null
        /// when none is active.
        /// </summary>
        private string getVisibilityToken(Entity target,IOrganizationService service,ITracingService tracer)
        {
            tracer.Trace("GetVisibilityToken" + Environment.NewLine);
            string visibilityToken = null;
            
            QueryExpression query = new QueryExpression();

            query.EntityName = "spf_webtrafficvisibilitytoken";
            // Only the token column is requested.
            query.ColumnSet = new ColumnSet();
            query.ColumnSet.Columns.Add("spf_token");
            query.Criteria = new FilterExpression();
            // statecode 0 limits the query to active records.
            query.Criteria.AddCondition("statecode", ConditionOperator.Equal, new object[]{0});
            
            // No ordering is set, so when several tokens are active, the one the service returns
            // first is used.
            EntityCollection records = service.RetrieveMultiple(query);

            if (records.Entities.Count > 0)
            {
                // The token may itself be null if that record's column is empty.
                string token = records.Entities[0].GetAttributeValue<string>("spf_token");
                
                visibilityToken = token;

            }
            // Null when no active token exists; the landing page is then sent with a null
            // WebTrafficToken.
            return visibilityToken;
        }
    }
}
