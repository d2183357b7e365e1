/*
 * Carries one organization's id, names and user count, which code outside this assembly can read
 * but not set.
 */
using System;

namespace TelriNia.Xrm.PowerPack
{
    public class OrganizationData
    {
        public OrganizationData()
        {
        }

        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
        public string UniqueName { get; internal set; }
        public int NumberOfUsers { get; internal set; }
    }
}
