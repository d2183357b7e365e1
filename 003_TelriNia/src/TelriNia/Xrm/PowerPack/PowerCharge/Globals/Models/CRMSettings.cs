/*
 * Plain holder of a boolean flag and four string settings, exposed only as public auto-properties
 * with no logic.
 */
using System.Xml.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerCharge.Globals.Models
{
    public class CRMSettings
    {
	public bool Debug { get; set; }
	public string EncryptionRGB { get; set; }
	public string EncryptionKey { get; set; }
	public string DefaultGateway { get; set; }
	public  string CRMOrderNumber {get; set;}
    }
}
