/*
 * Generic reply envelope: Success flags the outcome, Message carries text, and Data holds the
 * typed payload.
 */
namespace TelriNia.Xrm.PowerPack.PowerAttachment.Common.Web
{
    public class Result<T>
    {
        public Result()
        {
        }

        public bool Success { get; set; }
        public string Message { get; set; }

        public T Data { get; set; }
        public bool StringValue { get; internal set; }
    }
}
