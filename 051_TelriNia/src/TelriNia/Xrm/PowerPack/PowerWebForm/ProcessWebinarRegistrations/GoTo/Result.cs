/*
 * Wraps an outcome: a success flag, a message, and the payload.
 */
namespace TelriNia.Xrm.PowerPack.PowerWebForm.ProcessWebinarRegistrations.GoTo
{
    public class Result<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }
}
