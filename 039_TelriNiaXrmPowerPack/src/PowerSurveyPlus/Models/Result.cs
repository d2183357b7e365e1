using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerSurveyPlus.Models
{
    /// <summary>
    /// Wraps any reply with a flag and message; Data may be left at its default when Success is
    /// false.
    /// </summary>
    [DataContract]
    public class Result<T>
    {
        [DataMember]
        public bool Success { get; set; }
        [DataMember]
        public string Message { get; set; }
        [DataMember]
        public T Data { get; set; }
    }
}
