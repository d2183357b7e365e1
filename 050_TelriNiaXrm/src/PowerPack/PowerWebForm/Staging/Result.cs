namespace TelriNia.Xrm.PowerPack.PowerWebForm.Staging
{
    /// <summary>
    /// Result wrapper returned by the service operations; Data holds the payload when there is one.
    /// </summary>
    public class Result<T>
    {

        public Result()
        { }
        /// <summary>
        /// Indicates whether the operation succeeded.
        /// </summary>
        public bool Success { get; set; }
        /// <summary>
        /// An overall message indicating the success or failure of the operation.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Left at default(T) unless set, so callers should check Success first.
        /// </summary>
        public T Data { get; set; }
    }
}
