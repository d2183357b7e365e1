using System.Runtime.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerAttachment.ProcessCloudData
{
    /// <summary>
    /// The reply of the PowerAttachment service's GetEventHandlers and UpdateEventHandlers calls. ProcessCloudExecuter
    /// reads the reply into it and uses none of its members, so it carries none.
    /// </summary>
    [DataContract]
    public class PowerAttach
    {
    }
}
