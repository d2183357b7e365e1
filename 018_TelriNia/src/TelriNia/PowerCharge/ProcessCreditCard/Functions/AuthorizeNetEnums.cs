using System;
using System.Xml.Serialization;

namespace AuthorizeNet
{
    public enum BankAccountType
    {
        Checking,
        BusinessChecking,
        Savings
    }
    public enum EcheckType
    {
        ARC,
        BOC,
        CCD,
        PPD,
        TEL,
        WEB
    }
    public enum RequestAction
    {
        Authorize,
        Capture,
        AuthorizeAndCapture,
        Credit,
        Void,
        PriorAuthCapture,
        UnlinkedCredit
    }
    public enum ServiceMode
    {
        Test,
        Live
    }
    public enum ValidationMode
    {
        None,
        TestMode,
        LiveMode
    }
}
namespace AuthorizeNet.APICore 
{
    [Serializable]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    public enum ARBSubscriptionStatusEnum {
        
        active,
        
        expired,
        
        suspended,
        
        canceled,
        
        terminated,
    }
    
    [Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    public enum ARBSubscriptionUnitEnum {
        
        days,
        
        months,
    }
    
    [Serializable]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd", IncludeInSchema=false)]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    public enum ItemChoiceType {
        
        track1,
        
        track2,
    }
    
    [Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    public enum bankAccountTypeEnum {
        
        checking,
        
        savings,
        
        businessChecking,
    }
    
    [Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    public enum customerTypeEnum {
        
        individual,
        
        business,
    }
    
    [Serializable]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    public enum echeckTypeEnum {
        PPD,
        
        WEB,
        
        CCD,
        
        TEL,
        
        ARC,
        
        BOC,
    }
    
    [Serializable]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    public enum messageTypeEnum {
        
        Ok,
        
        Error,
    }
    
    [Serializable]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    public enum splitTenderStatusEnum {

        completed,

        held,

        voided,
    }

    [Serializable]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "2.0.50727.3038")]
    public enum validationModeEnum {
        none,
        testMode,
        liveMode,
        oldLiveMode,
    }
}
namespace TelriNia.Xrm.PowerPack.Registration
{
    public interface IGetLicenseKeyFromCloud
    {
        string CloudCallGetLicenseKey();
        void SaveLicenseKey(string strKey);
    }
}
