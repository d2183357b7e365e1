/*
 * Passes two fixed single-element name arrays to the CleanupExtensionBase constructor; being
 * static readonly, the arrays are created once and shared by every instance.
 */
using System;
using System.Runtime.Serialization;
using TelriNia.Xrm.PowerPack.Configuration;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.Configuration
{
    /// <summary>
    /// DrariVan to perform Cleanup
    /// </summary>
    [DataContract]
    // ReSharper disable once InconsistentNaming
    public class PowerAttachmentCleanupExtension : CleanupExtensionBase
    {
        private static readonly String[] EntityNames = new[] { "" };
        private static readonly String[] ResourceNames = new[] { "" };

        public PowerAttachmentCleanupExtension() : base(EntityNames, ResourceNames)
        {
        }
    }
}
