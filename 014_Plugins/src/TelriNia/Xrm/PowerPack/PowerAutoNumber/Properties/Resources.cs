using System.Resources;

namespace TelriNia.Xrm.PowerPack.PowerAutoNumber.Properties
{
    /// <summary>
    /// The strings of Resources.resx.
    /// </summary>
    internal static class Resources
    {
        static readonly ResourceManager manager = new ResourceManager(typeof(Resources).FullName, typeof(Resources).Assembly);

        internal static string MissingTracingService { get { return manager.GetString("MissingTracingService"); } }
        internal static string DeleteInfoMsg1 { get { return manager.GetString("DeleteInfoMsg1"); } }
        internal static string DeleteInfoMsg2 { get { return manager.GetString("DeleteInfoMsg2"); } }
        internal static string DeleteInfoMsg3 { get { return manager.GetString("DeleteInfoMsg3"); } }
    }
}
