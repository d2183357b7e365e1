using System;
using System.Runtime.Serialization;

// Data contracts of the registration cloud service (IRegister, RegisterClient), with the members
// the registration extensions, UserCount and the JSON wrappers use.
namespace TelriNia.Xrm.PowerPack.RegistrationService
{
    [DataContract(Namespace = OrgFeatureInfo.ContractNamespace)]
    public class OrgFeatureInfo
    {
        internal const string ContractNamespace = "http://schemas.datacontract.org/2004/07/TelriNia.Xrm.PowerPack.RegistrationService";

        [DataMember]
        public string FeatureCode { get; set; }

        [DataMember]
        public Guid OrgId { get; set; }

        [DataMember]
        public string UniqueOrgName { get; set; }
    }

    [DataContract(Namespace = OrgFeatureInfo.ContractNamespace)]
    public class VersionInfo
    {
        [DataMember]
        public string ComponentVersion { get; set; }

        [DataMember]
        public string CRMVersion { get; set; }
    }

    /// <summary>
    /// Sent back by the service when a call fails; Code is the reference number shown to the user.
    /// </summary>
    [DataContract(Namespace = OrgFeatureInfo.ContractNamespace)]
    public class ErrorCode
    {
        [DataMember]
        public int Code { get; set; }
    }

    [DataContract(Namespace = OrgFeatureInfo.ContractNamespace)]
    public class Status
    {
    }

    [DataContract(Namespace = OrgFeatureInfo.ContractNamespace)]
    public class RetrieveResults
    {
    }

    [DataContract(Namespace = OrgFeatureInfo.ContractNamespace)]
    public class SubmitResults
    {
        [DataMember]
        public string LicenseKey { get; set; }

        [DataMember]
        public Status Status { get; set; }
    }

    [DataContract(Namespace = OrgFeatureInfo.ContractNamespace)]
    public class RegFormValues
    {
    }

    [DataContract(Namespace = OrgFeatureInfo.ContractNamespace)]
    public class CRMLoginCredentials
    {
    }
}
