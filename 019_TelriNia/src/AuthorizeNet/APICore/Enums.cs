using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace AuthorizeNet.APICore
{
    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    public enum ARBSubscriptionStatusEnum
    {
        active = 0,
        expired = 1,
        suspended = 2,
        canceled = 3,
        terminated = 4
    }

    [Serializable]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    public enum ARBSubscriptionUnitEnum
    {
        days = 0,
        months = 1
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd", IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        track1 = 0,
        track2 = 1
    }

    [Serializable]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    public enum bankAccountTypeEnum
    {
        checking = 0,
        savings = 1,
        businessChecking = 2
    }

    [Serializable]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    public enum customerTypeEnum
    {
        individual = 0,
        business = 1
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    public enum echeckTypeEnum
    {
        PPD = 0,
        WEB = 1,
        CCD = 2,
        TEL = 3,
        ARC = 4,
        BOC = 5
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    public enum messageTypeEnum
    {
        Ok = 0,
        Error = 1
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    public enum splitTenderStatusEnum
    {
        completed = 0,
        held = 1,
        voided = 2
    }

    [Serializable]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [XmlType(Namespace = "AnetApi/xml/v1/schema/AnetApiSchema.xsd")]
    public enum validationModeEnum
    {
        none = 0,
        testMode = 1,
        liveMode = 2,
        oldLiveMode = 3
    }
}
