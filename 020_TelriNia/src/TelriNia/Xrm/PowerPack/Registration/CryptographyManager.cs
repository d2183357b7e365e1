/*
 * Holds a license key made of an expiration date and a signature, which it converts to and from a
 * byte array and Base64 text. It also defines a response type read from JSON that carries a
 * success flag, an error message and a license key string. The byte layout is eight bytes of the
 * date from DateTime.ToBinary followed by the signature bytes, so ParseByteArray reverses
 * ToByteArray.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization.Json;
    using System.IO;
    using System.Text;
    using System.Runtime.Serialization;
    
    /// <summary>
    /// A key round-trips through KeyString: setting one key's KeyString to the text read from
    /// another key's KeyString reproduces that key's date and signature.
    /// </summary>
    public class LicenseKey
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private DateTime expirationDate;
        
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private byte[] signature;

        public LicenseKey()
        {
        }
        
        public LicenseKey(string strKey)
        {
            // Throws FormatException when strKey is not valid Base64.
            this.ParseByteArray(Convert.FromBase64String(strKey));
        }
        
        public DateTime ExpirationDate
        {
            get
            {
                return this.expirationDate;
            }
            set
            {
                this.expirationDate = value;
            }
        }
        
        public byte[] Signature
        {
            get
            {
                return this.signature;
            }
            set
            {
                this.signature = value;
            }
        }
        
        public string KeyString
        {
            get
            {
                // A 64-byte signature gives a 72-byte array, which encodes to 96 Base64
                // characters.
                return Convert.ToBase64String(this.ToByteArray());
            }
            set
            {
                this.ParseByteArray(Convert.FromBase64String(value));
            }
        }

        public byte[] ToByteArray()
        {
            List<byte> bytes = new List<byte>();
            // ToBinary keeps the DateTimeKind along with the ticks; BitConverter writes the eight
            // bytes in the machine's byte order, so a key parses correctly only on a machine with
            // the same endianness.
            bytes.AddRange(BitConverter.GetBytes(this.ExpirationDate.ToBinary()));
            // Signature must be set before this call, because AddRange throws on a null
            // collection.
            bytes.AddRange(this.Signature);
            return bytes.ToArray();
        }
        
        public void ParseByteArray(byte[] bytes)
        {
            // Needs at least eight bytes, since ToInt64 throws on a shorter array; exactly eight
            // bytes give an empty signature.
            this.ExpirationDate = DateTime.FromBinary(BitConverter.ToInt64(bytes, 0));
            this.Signature = new byte[bytes.Length - 8];
            Array.Copy(bytes, 8, this.Signature, 0, bytes.Length - 8);
        }
    }

    /// <summary>
    /// DataContractJsonSerializer maps the three DataMember properties to the JSON keys Success,
    /// ErrorMessage and LicenseKey, taken from the property names.
    /// </summary>
    [DataContract()]
    public class UpdateKeyResponse
    {
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool success;
        
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string errorMessage;
        
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private string licenseKey;

        public UpdateKeyResponse() : base()
        {
        }
        
	    [DataMember()]
        public bool Success
        {
            get
            {
                return this.success;
            }
            set
            {
                this.success = value;
            }
        }
        
	    [DataMember()]
        public string ErrorMessage
        {
            get
            {
                return this.errorMessage;
            }
            set
            {
                this.errorMessage = value;
            }
        }
        
	    /// <summary>
	    /// When this holds text produced by LicenseKey.KeyString, new LicenseKey(value) restores
	    /// the date and signature.
	    /// </summary>
	    [DataMember()]
        public string LicenseKey
        {
            get
            {
                return this.licenseKey;
            }
            set
            {
                this.licenseKey = value;
            }
        }

        /// <summary>
        /// Parses UTF-8 JSON into a response: keys absent from the JSON leave their members at
        /// false or null, and malformed JSON throws from ReadObject. A null strJSON throws in
        /// GetBytes before the try is entered, and the finally disposes the stream on both the
        /// success and the error path.
        /// </summary>
        public static UpdateKeyResponse DeserializeJSON(string strJSON)
        {
            MemoryStream msStreamJSON = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(strJSON));
            try
            {
                DataContractJsonSerializer serJSON = new DataContractJsonSerializer(typeof(UpdateKeyResponse));
                return ((UpdateKeyResponse)(serJSON.ReadObject(msStreamJSON)));
            }
            finally
            {
                if ((msStreamJSON != null))
                {
                    msStreamJSON.Dispose();
                }
            }
        }
    }
}
