using System;

namespace EmbeddedResources
{
    /// <summary>
    /// Lookup of the string table that the shipped assembly embedded. The table is not in the source, so no string can
    /// be read from it.
    /// </summary>
    internal static class StringTable
    {
        public static string GetString(int id)
        {
            throw new NotSupportedException("The embedded string table is not in the source; string " + id + " cannot be read.");
        }
    }
}
