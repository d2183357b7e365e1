/*
 * Generic response wrapper pairing a success flag and a message with a payload of type T,
 * serialized as a data contract.
 */
using System;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
	[DataContract]
	public class Result<T>
	{
		[DataMember]
		public Boolean Success { get; set; }

		[DataMember]
		public String Message { get; set; }

		[DataMember]
		public T Data { get; set; }
	}
}
