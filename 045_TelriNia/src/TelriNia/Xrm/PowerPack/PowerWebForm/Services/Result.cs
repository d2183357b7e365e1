/*
 * Generic reply wrapper pairing a success flag and message with typed Data.
 */
namespace TelriNia.Xrm.PowerPack.PowerWebForm.Services {
    public class Result<T>{
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Data { get; set; }
    }
}
