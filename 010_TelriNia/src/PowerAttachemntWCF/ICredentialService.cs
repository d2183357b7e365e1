namespace PowerAttachemntWCF
{
    [System.ServiceModel.ServiceContractAttribute()]
    public interface ICredentialService
    {
        [System.ServiceModel.OperationContractAttribute()]
        Result<string> TestCrmUsernameAndPassword(OrgInfo orgInfo);
    }
}
