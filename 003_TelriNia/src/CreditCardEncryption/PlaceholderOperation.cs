/*
 * Declares a class that has no members, fields or behavior yet.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using System.Web;

namespace CreditCardEncryption
{
    class PlaceholderOperation
    {
        
    }
}
