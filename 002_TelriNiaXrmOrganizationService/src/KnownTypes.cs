// Contracts that OrganizationRequest and OrganizationResponse name as known types; nothing reads their members.
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.OrganizationService
{
[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "AppointmentRequest")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class AppointmentRequest
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "SearchResults")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class SearchResults
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "ValidationResult")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class ValidationResult
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "PrincipalAccess")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class PrincipalAccess
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "OrganizationResources")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class OrganizationResources
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "AuditDetail")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class AuditDetail
{
}

[DebuggerStepThrough]
[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "AuditDetailCollection")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class AuditDetailCollection
{
}

[DebuggerStepThrough]
[CollectionDataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "AuditPartitionDetailCollection")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public class AuditPartitionDetailCollection : ObservableCollection<object>
{
}

[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "AccessRights")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum AccessRights
{
}

[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "PropagationOwnershipOptions")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum PropagationOwnershipOptions
{
}

[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "TargetFieldType")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum TargetFieldType
{
}

[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "RollupType")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum RollupType
{
}

[DataContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts", Name = "RibbonLocationFilters")]
[GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
public enum RibbonLocationFilters
{
}
}
