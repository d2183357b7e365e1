using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Xrm.Sdk;

namespace TelriNia.PowerCharge.ProcessCreditCard.Functions
{
    using AchPayments;

    public class StringHandling
    {
        public string MaskData(string stringToMask, string originalString, bool isPostString, bool maskAll)
        {
            if (!isPostString)
            {
                if (originalString.Contains('='))
                {
                    string[] originalstringarray;
                    string stringToMask2 = "";

                    originalstringarray = originalString.Split('=');
                    originalstringarray[1] = StringResources.GetString(16352) + originalstringarray[1].Substring(originalstringarray[1].Length - 4);
                    stringToMask2 = originalstringarray[0] + StringResources.GetString(2749) + originalstringarray[1];
                    originalString = stringToMask2;
                }
                else
                    if (!maskAll)
                        originalString = StringResources.GetString(16352) + originalString.Substring(originalString.Length - 4);
                    else
                        originalString = StringResources.GetString(16352);
            }
            else
                if (!string.IsNullOrWhiteSpace(stringToMask))
                {
                    if (stringToMask.Length < 5 || maskAll)
                    {
                        if (originalString.Contains(StringResources.GetString(2749) + stringToMask))
                            originalString = originalString.Replace(StringResources.GetString(2749) + stringToMask, StringResources.GetString(34154));
                    }
                    else
                    {
                        if (originalString.Contains(StringResources.GetString(2749) + stringToMask))
                            originalString = originalString.Replace(StringResources.GetString(2749) + stringToMask, StringResources.GetString(34154) + stringToMask.Substring(stringToMask.Length - 4));
                    }
                }
            return originalString;
        }

        public string RemoveCharacters(string completeString, string replaceThis, string replacement)
        {
            if(completeString.Contains(replaceThis))
            {
                completeString = completeString.Replace(replaceThis, replacement);
            }
            return completeString;
        }

        public string RemoveQuotes(string withQuotes)
        {
            if (withQuotes.Substring(0, 1) == '"'.ToString())
                withQuotes = withQuotes.Remove(0, 1);

            if (withQuotes.Substring(withQuotes.Length - 1, 1) == '"'.ToString())
                withQuotes = withQuotes.Remove(withQuotes.Length - 1, 1);

            return withQuotes;
        }

        public string HexStrip_BeanStream(string beginHex, string hexString)
        {
            if (hexString.Contains(beginHex))
            {
                int charLocation = 0;
                string stringToReturn = "";
                string intermediate = "";
                string toReplace = "";
                charLocation = hexString.IndexOf(beginHex);
                intermediate = hexString.Substring(charLocation + 1, 2);
                toReplace = Convert.ToChar(int.Parse(intermediate, System.Globalization.NumberStyles.HexNumber)).ToString();
                stringToReturn = hexString.Replace(beginHex + intermediate, toReplace);

                if (stringToReturn.Contains(beginHex))
                {
                    stringToReturn = HexStrip_BeanStream(beginHex, stringToReturn);
                    stringToReturn = stringToReturn.Trim();
                    return stringToReturn;
                }

                stringToReturn = stringToReturn.Trim();
                return stringToReturn;
            }
            else
            {
                hexString = hexString.Trim();
                return hexString;
            }
        }
    }
}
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
namespace TelriNia.Xrm.PowerCharge.Plugins
{
    public enum Gateways
    {
        SelectGateway = 100000003,
        Default = 100000000,
        BeanStream = 100000001,
        BrainTree = 100000002,
        AuthorizeNet = 936710001,
        ePN = 936710000,
        Helcim = 936710011
    };
    public enum TransactionStatusCode
    {
        Open = 1,
        Canceled = 3,
        Scheduled = 4,
        CompletedTransactionOK = 936710000,
        CompletedTransactionFailed = 936710001,
        CompletedOtherFailure = 936710002
    }
    public enum TransactionType_ACH
    {
        Refund = 936710001,
        Charge = 936710000
    }
}
namespace TelriNia.Xrm.PowerPack.PowerCharge.ACH.Models
{
    // ACH gateways
    public enum Gateways_ACH
    {
        AuthorizeNet = 936710000,
        Default = 936710001,
        Invalid = -100
    }
    // ACH Account Type
    public enum ACHType
    {
        BusinessChecking = 936710000,
        Checking = 936710001,
        Savings = 936710002,
        Invalid = -100
    }
}
namespace TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models
{
    // operation message enum
    public enum OperationMessage
    {
        Create,
        Update,
        Delete
    }
    public enum ProcessName
    {
        EncryptACH = 10000,
        EncryptCC = 20000,
        UpdateACH = 30000,
        UpdateCC = 40000,
        DeleteACH = 50000,
        DeleteCC = 60000,
        ProcessACH = 70000,
        ProcessCC = 80000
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
