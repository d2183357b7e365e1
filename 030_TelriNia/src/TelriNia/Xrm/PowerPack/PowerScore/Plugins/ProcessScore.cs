/*
 * Recomputes a rolling scorecard total for a contact or account whenever a dnc_scorecardresult
 * record is updated, and from time to time re-scores other contacts and accounts whose totals have
 * gone stale. Execute acts only on asynchronous post-operation Update events. It sums dnc_score
 * over the results reported within the configured Period and writes that sum and the current UTC
 * time back to the regarding record. When UtilFunctions.HasAgingBeenProcessed returns false, it
 * then re-scores up to ProcessTop stale contacts and accounts and stamps the aging time on a
 * dnc_configuration record. The instance fields pass the tracing service and the aging record id
 * between methods.
 */
using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;

namespace TelriNia.Xrm.PowerPack.PowerScore.Plugins
{
    public class ProcessScore : IPlugin
    {
        /// <summary>
        /// Filled by reference from HasAgingBeenProcessed and read later by PluginAging; while it
        /// stays Guid.Empty, no aging stamp is written.
        /// </summary>
        private Guid _agingHistoryId;
        private ITracingService _tracing;
        private IOrganizationService _newService;
        private DateTime _scoreDate = DateTime.MinValue;

        public void Execute(IServiceProvider serviceProvider)
        {
            var tracing = (ITracingService) serviceProvider.GetService(typeof (ITracingService));
            _tracing = tracing;

            var context = (IPluginExecutionContext) serviceProvider.GetService(typeof (IPluginExecutionContext));


            // Only requests whose Target is an Entity are handled; any other shape of request
            // returns without work or error.
            if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
            {
                var entity = (Entity) context.InputParameters["Target"];
                if (entity.LogicalName != "dnc_scorecardresult") return;
                try
                {
                       // Mode 1 is asynchronous and stage 40 is post-operation, so the updated
                       // result is already saved when the sum is fetched and the new score is
                       // counted. Any other registration does nothing.
                       if (context.Mode==1 &&    // Asynchronous 
                       context.Stage == 40    // Post-operation
                        && context.MessageName.Equals("Update", StringComparison.OrdinalIgnoreCase))
                    {
                        var serviceFactory = (IOrganizationServiceFactory)
                                             serviceProvider.GetService(typeof(IOrganizationServiceFactory));

                        // Runs as context.UserId, so every read and write here uses that user's
                        // privileges.
                        var service = serviceFactory.CreateOrganizationService(context.UserId);
                        _newService = service;

                        // Full license validation is skipped while a recent positive result is
                        // recorded. A failure inside ValidateLicense is caught below and rethrown
                        // as a plugin exception.
                        if (!UtilFunctions.HadRecentPositiveResult())
                        {
                            UtilFunctions.ValidateLicense(serviceProvider);
                            UtilFunctions.SetLastPositiveResult();
                        }

                        tracing.Trace("Retrieving Configuration");
                        var config = UtilFunctions.RetrieveConfiguration(service);

                        // One timestamp is used for the scoring window, the written last-reported
                        // date and the aging cutoffs, so all of them agree within a run.
                        var date = DateTime.UtcNow;

                        var regardingContact = entity.GetAttributeValue<EntityReference>("dnc_regardingcontactid");
                        // The contact lookup takes precedence: if both lookups are set, only the
                        // contact is scored. If neither is set, nothing is scored but aging can
                        // still run.
                        if (regardingContact != null)
                        {
                            tracing.Trace("Starting contact scoring");
                            var total = ScoreContact(regardingContact.Id, date, config, service);
                            tracing.Trace("Starting updating contact");
                            UpdateContactScore(regardingContact.Id, date, total, service);
                        }
                        else
                        {
                            var regardingAccount = entity.GetAttributeValue<EntityReference>("dnc_regardingaccountid");
                            if (regardingAccount != null)
                            {
                                tracing.Trace("Starting account scoring");
                                var total = ScoreAccount(regardingAccount.Id, date, config, service);
                                tracing.Trace("Starting updating account");
                                UpdateAccountScore(regardingAccount.Id, date, total, service);
                            }
                        }
                        // The aging steps need Freshness, Period and ProcessTop from the
                        // configuration, so they are reached only when one was retrieved.
                        if (config == null) return;
                        _tracing.Trace("Is freshness empty?");
                        _tracing.Trace("HasAgingBeenProcessed");
                        // Order matters here: contacts, then accounts, then the stamp on the
                        // configuration record, and finally SetAgingProcessed, which records that
                        // this pass is done.
                        if (!UtilFunctions.HasAgingBeenProcessed(config.CheckFreshness, service, tracing,
                                                                 ref _agingHistoryId))
                        {
                            tracing.Trace("Contact Aging");
                            ContactAging(date, config, service);
                            tracing.Trace("Account Aging");
                            AccountAging(date, config, service);
                            _tracing.Trace("Plugin Aging");
                            PluginAging(date, service);
                            UtilFunctions.SetAgingProcessed(date);
                        }
                        _tracing.Trace("Finished ProcessScore");
                    }  
                }
                catch (Exception ex)
                {
                    // The full exception text goes to the trace log, while the caller sees only
                    // the message built by GetExceptionMessage.
                    tracing.Trace("InvalidPluginExecutionException Inner Exception {0}", new object[]{ex.ToString()});
                    throw new InvalidPluginExecutionException(UtilFunctions.GetExceptionMessage(ex));
                }
            }
        }

        /// <summary>
        /// Sums dnc_score over the results linked to the contact whose dnc_reportson is on or after
        /// date minus Period. With a Period of 30 days, only results reported in the last 30 days
        /// up to now count.
        /// </summary>
        private Int32 ScoreContact(Guid contactid, DateTime date, Configuration config, IOrganizationService service)
        {
            _tracing.Trace("Starting scorecontact");
            int total = 0;

            var limit = date - config.Period;
            _tracing.Trace("Date: " + limit);
            var fetch = @"
                        <fetch aggregate='true'>
                          <entity name='dnc_scorecardresult'>
                            <attribute name='dnc_score' alias='total' aggregate='sum'/>
                            <filter type='and'>
                                <condition attribute='dnc_regardingcontactid' operator='eq' value='{0}'/>
                                <condition attribute='dnc_reportson' operator='ge' value='{1}'/> 
                            </filter>
                          </entity>
                        </fetch>
                        ";
            // The "s" format gives a sortable ISO-style timestamp with no offset, built from the
            // UTC-based limit; {0} is the contact id and {1} is the limit.
            var info = service.RetrieveMultiple(new FetchExpression(string.Format(fetch, contactid, limit.ToString("s"))));
            if (info != null && info.Entities != null && info.Entities.Count > 0)
            {
                // If no results match, the aggregate value comes back null and the total falls to
                // 0. The cast assumes the sum is returned as an Int32.
                total = info.Entities[0].Contains("total") && info.Entities[0].GetAttributeValue<AliasedValue>("total").Value != null ?
                    (Int32)info.Entities[0].GetAttributeValue<AliasedValue>("total").Value : 0;
                _tracing.Trace("Total: " + total);
            }
            return total;
        }

        /// <summary>
        /// Same calculation as ScoreContact but keyed on dnc_regardingaccountid; the total is
        /// traced even when it is 0.
        /// </summary>
        private Int32 ScoreAccount(Guid accountId, DateTime date, Configuration config, IOrganizationService service)
        {
            _tracing.Trace("Starting scoreaccount");
            int total = 0;

            var limit = date - config.Period;
            _tracing.Trace("Date: " + limit);
            const string fetch = @"
                        <fetch aggregate='true'>
                          <entity name='dnc_scorecardresult'>
                            <attribute name='dnc_score' alias='total' aggregate='sum'/>
                            <filter type='and'>
                                <condition attribute='dnc_regardingaccountid' operator='eq' value='{0}'/>
                                <condition attribute='dnc_reportson' operator='ge' value='{1}'/> 
                            </filter>
                          </entity>
                        </fetch>
                        ";
            var info = service.RetrieveMultiple(new FetchExpression(string.Format(fetch, accountId, limit.ToString("s"))));
            if (info != null && info.Entities != null && info.Entities.Count > 0)
            {

                total = info.Entities[0].Contains("total") && info.Entities[0].GetAttributeValue<AliasedValue>("total").Value != null ?
                (Int32)info.Entities[0].GetAttributeValue<AliasedValue>("total").Value : 0;
            }
            _tracing.Trace("Total: " + total);
            return total;
        }

        /// <summary>
        /// A new Entity with only these two attributes means Update writes just the score and the
        /// last-reported date. That date is the field the aging fetch filters on.
        /// </summary>
        private void UpdateContactScore(Guid contactId, DateTime reportDate, int total, IOrganizationService service)
        {
            _tracing.Trace("Starting Updatecontactscore");
            var c = new Entity("contact");
            c.Id = contactId;
            c["dnc_scorecardscore"] = total;
            c["dnc_lastreportedscorecard"] = reportDate;

            service.Update(c);
            _tracing.Trace("Updatecontactscore --- Done");
        }

        private void UpdateAccountScore(Guid accountId, DateTime reportDate, int total, IOrganizationService service)
        {
            _tracing.Trace("UpdatecAccountscore");
            var a = new Entity("account");
            a.Id = accountId;
            a["dnc_scorecardscore"] = total;
            a["dnc_lastreportedscorecard"] = reportDate;
            service.Update(a);
            _tracing.Trace("UpdateAccountScore --- Done");
        }


        /// <summary>
        /// Picks up to ProcessTop active contacts (statecode 0) whose last reported date is on or
        /// before date minus Freshness, or was never set, oldest first. It then rewrites each total
        /// from the results reported since date minus Period. Example: with a Freshness of 1 day
        /// and a Period of 30 days, a contact not scored in the last day gets the sum of its last
        /// 30 days of results. Because the update stamps the date, that contact leaves the next
        /// run's set.
        /// </summary>
        private void ContactAging(DateTime date, Configuration config, IOrganizationService service)
        {
            _tracing.Trace("Starting ContactAging");

            var holdDate = date - config.Period;
            var freshnessDate = date - config.Freshness;

            _tracing.Trace("holdDate: " + holdDate);
            _tracing.Trace("freshnessDate: " + freshnessDate);
            _tracing.Trace("Processing Top: " + config.ProcessTop);



            // The outer link keeps contacts with no qualifying results; for those the sum is null
            // and is written as 0.
            const string fetch = @"
<fetch top='{0}' aggregate='true' >
  <entity name='contact' >
    <attribute name='contactid' groupby='true' alias='contactid' />
    <attribute name='dnc_lastreportedscorecard' aggregate='max' alias='lastreported' />
    <filter type='and' >
      <filter type='or' >
        <condition attribute='dnc_lastreportedscorecard' operator='on-or-before' value='{1}' />
        <condition attribute='dnc_lastreportedscorecard' operator='null' />
      </filter>
      <condition attribute='statecode' operator='eq' value='0' />
    </filter>
    <order alias='lastreported' />
    <link-entity name='dnc_scorecardresult' from='dnc_regardingcontactid' to='contactid' link-type='outer' alias='sc' >
      <attribute name='dnc_score'  aggregate='sum' alias='scorecard'/>
      <filter type='and' >
        <condition attribute='dnc_reportson' operator='ge' value='{2}' />
      </filter>
    </link-entity>
  </entity>
</fetch>
";
            // Placeholder order: {0} is the row limit, {1} is the freshness cutoff and {2} is the
            // hold cutoff.
            var info = service.RetrieveMultiple(new FetchExpression(string.Format(fetch, config.ProcessTop, freshnessDate.ToString("s"), holdDate.ToString("s"))));
            _tracing.Trace("Retrieved Multiple");
            if (info != null)
            {
                _tracing.Trace("Results Returned: " + info.Entities.Count);
                foreach (var e in info.Entities)
                {
                    Guid contactId = e.Contains("contactid") ? (Guid)e.GetAttributeValue<AliasedValue>("contactid").Value : Guid.Empty;
                    // A missing scorecard alias or a null sum both become 0.
                    int score = e.Contains("scorecard") ? e.GetAttributeValue<AliasedValue>("scorecard").Value != null ? (int)e.GetAttributeValue<AliasedValue>("scorecard").Value : 0 : 0;

                    _tracing.Trace("ContactId: " + contactId.ToString());
                    _tracing.Trace("Score: " + score.ToString());
                    _tracing.Trace("Updating contact");

                    // Rows without a contact id are skipped rather than sent to Update.
                    if (contactId != Guid.Empty)
                    {
                        UpdateContactScore(contactId, date, score, service);
                        _tracing.Trace("Updated....");
                    }
                }
            }
        }


        /// <summary>
        /// Writes the aging time to dnc_lastcheckedfreshness on the configuration record found by
        /// HasAgingBeenProcessed. The time is stored as the text of DateTime.ToBinary, which keeps
        /// the ticks and the Kind, so DateTime.FromBinary can restore it.
        /// </summary>
        private void PluginAging(DateTime ageDate, IOrganizationService service)
        {
            _tracing.Trace("Starting PluginAging");
            if (_agingHistoryId != Guid.Empty)
            {
                var u = new Entity("dnc_configuration");
                u.Id = _agingHistoryId;
                u["dnc_lastcheckedfreshness"] = ageDate.ToBinary().ToString();
                service.Update(u);
                _tracing.Trace("Updated plugin aging");
            }
        }

        /// <summary>
        /// Mirrors ContactAging for active accounts, with the same cutoffs, row limit and
        /// oldest-first order, but linked through dnc_regardingaccountid.
        /// </summary>
        private void AccountAging(DateTime date, Configuration config, IOrganizationService service)
        {
            _tracing.Trace("Starting AccountAging");


            var holdDate = date - config.Period;
            var freshnessDate = date - config.Freshness;

            _tracing.Trace("holdDate: " + holdDate);
            _tracing.Trace("freshnessDate: " + freshnessDate);



            const string fetch = @"
<fetch top='{0}' aggregate='true' >
  <entity name='account' >
    <attribute name='accountid' groupby='true' alias='accountid' />
    <attribute name='dnc_lastreportedscorecard' aggregate='max' alias='lastreported' />
    <filter type='and' >
      <filter type='or' >
        <condition attribute='dnc_lastreportedscorecard' operator='on-or-before' value='{1}' />
        <condition attribute='dnc_lastreportedscorecard' operator='null' />
      </filter>
      <condition attribute='statecode' operator='eq' value='0' />
    </filter>
    <order alias='lastreported' />
    <link-entity name='dnc_scorecardresult' from='dnc_regardingaccountid' to='accountid' link-type='outer' alias='sc' >
      <attribute name='dnc_score'  aggregate='sum' alias='scorecard'/>
      <filter type='and' >
        <condition attribute='dnc_reportson' operator='ge' value='{2}' />
      </filter>
    </link-entity>
  </entity>
</fetch>
";
            var info = service.RetrieveMultiple(new FetchExpression(string.Format(fetch, config.ProcessTop, freshnessDate.ToString("s"), holdDate.ToString("s"))));
            if (info != null)
            {
                foreach (var e in info.Entities)
                {
                    Guid accountId = e.Contains("accountid") ? (Guid)e.GetAttributeValue<AliasedValue>("accountid").Value : Guid.Empty;
                    // A missing scorecard alias or a null sum both count as 0, so accounts with no
                    // results in the window are reset to 0.
                    int score = e.Contains("scorecard") ? e.GetAttributeValue<AliasedValue>("scorecard").Value != null ? (int)e.GetAttributeValue<AliasedValue>("scorecard").Value : 0 : 0;

                    _tracing.Trace("AccountId: " + accountId.ToString());
                    _tracing.Trace("Score: " + score.ToString());
                    _tracing.Trace("Updating account");

                    // Rows that carry no account id are skipped.
                    if(accountId!=Guid.Empty)
                    {
                        UpdateAccountScore(accountId, date, score, service);
                        _tracing.Trace("Updated....");
                    }
                }
            }
        }
    }
}
