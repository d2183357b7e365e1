/*
 * Derives from CleanupExtensionBase and passes its constructor one entity name and four attribute
 * names, each attribute prefixed with that entity name and a dot.
 */
using TelriNia.Xrm.PowerPack.Configuration;
using System.Runtime.Serialization;


namespace TelriNia.Xrm.PowerPack.PowerPhoto.Extensions
{
    [DataContract]
    public class PowerPhotoCleanupExtension : CleanupExtensionBase
    {
        private static readonly string[] EntityNames;
        private static readonly string[] AttributeNames;

        public PowerPhotoCleanupExtension()
            : base(EntityNames, AttributeNames)
        {
        }

        /// <summary>
        /// Runs before the first instance is built, so both arrays are filled by the time the
        /// instance constructor passes them to the base.
        /// </summary>
        static PowerPhotoCleanupExtension()
        {
            EntityNames = new string[] { "powercloud_resize" };
            AttributeNames = new string[] {"powercloud_resize.id", "powercloud_resize.powercloud_original","powercloud_resize.powercloud_resizefile", "powercloud_resize.createdon" };
        }
    }
}
