/*
 * Carries a web form's id, name, related entity, notify address, campaign and owner references and
 * opt-in flag as plain properties without logic.
 */
using Microsoft.Xrm.Sdk;
using System;

namespace TelriNia.Xrm.PowerPack.PowerWebForm
{
    public class WebForm
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string RelatedEntityName { get; set; }
        public string NotifyEmail { get; set; }
        public EntityReference CampaignId { get; set; }
        public EntityReference OwnerId { get; set; }
        public bool OptinSelection { get; set; }
    }
}
