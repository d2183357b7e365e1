/*
 * Wraps a call's outcome: success flag, message and typed data.
 */
namespace TelriNia.Xrm.PowerPack.PowerWebForm.Staging
{
    public class Result<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }
}
