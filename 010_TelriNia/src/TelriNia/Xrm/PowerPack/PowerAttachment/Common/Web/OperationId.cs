using System;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.Common.Web
{
    /// <summary>
    /// Identity sent with every cloud call; Token must be recomputed if any other field changes,
    /// since the signature covers them all.
    /// </summary>
    public class OperationId
    {
        public OperationId()
        {
        }
        /// <summary>
        /// This token allows access to PowerAttachment elastic tube or WPC service request.
        /// </summary>
        public string Token { get; set; }

        /// <summary>
        /// The Organization Unique Id.
        /// </summary>
        public string OrgId { get; set; }

        /// <summary>
        /// The Organization Name.
        /// </summary>
        public string OrgName { get; set; }

        /// <summary>
        /// This code is generated for each PowerAttachment Instance provisioned.
        /// </summary>
        public string FeatureCode { get; set; }

        /// <summary>
        /// Token Number Example:: 20110828
        /// </summary>
        public int TokenVersion { get; set; }

        /// <summary>
        /// The timestamp that the token was generated.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
