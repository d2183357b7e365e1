using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Security.Principal;
using System.Runtime.Remoting;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using System.Xml.Serialization;
using TelriNia.Xrm;

namespace TelriNia.Xrm.PowerPack.Registration 
{
	/// <summary>
	/// Provides a wrapper to provide a valid license key.
	/// </summary>
	[DataContractAttribute]
	public class LicenseKeyWrapper : JSONserializable
	{

		/// <summary>
		/// Initializes a new instance of the LicenseKeyWrapper class.
		/// </summary>
		/// <param name="strLicenseKey">The license key. Example: ABC123</param>
		public LicenseKeyWrapper(String strLicenseKey) 
		{
			// A null key is rejected here, so a constructed wrapper never carries a null
			// LicenseKey; an empty string still passes.
			if (strLicenseKey == null)
			{
				// The message text comes from Strings.Get with a fixed id, so it follows whatever
				// that lookup returns.
				throw new Exception(Strings.Get(3944));
			}
			// The setter stays public and unchecked, so code after construction can still set
			// LicenseKey to null.
			this.LicenseKey = strLicenseKey;
		}

		/// <summary>
		/// Gets a bool indicator that always denotes success.
		/// </summary>
		/// <value>true</value>
		/// <returns>bool</returns>
		[DataMember]  // generate JSON
		public bool Success { get { return true; } set { } } // success can't be changed 

		/// <summary>
		/// Gets or sets the license string key.
		/// </summary>
		/// <value>Example: A12XK4-5678J4-H5FHJ3-888AHJ</value>
		/// <returns>String</returns>
		[DataMember]  // generate JSON
		public String LicenseKey { get; set; }

	}
}
