/*
 * Loads an embedded manifest resource once, in the static constructor, into the shared data array;
 * GetString then decodes the length-prefixed UTF-16 entry that starts at a given byte offset in
 * it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace PluginSupport
{
    /// <summary>
    /// Reads the string entries stored in the embedded string resource.
    /// </summary>
    internal class StringTable
    {
        internal static readonly byte[] data;

        static StringTable()
        {
            if (data == null)
            {
                string resourceName = "UG93ZXJPYmplY3RzLlhybS5Qb3dlclBhY2suUG93ZXJXZWJUcmFmZmljMjAxMy5QbHVnaW5zLlByZVVwZGF0ZVdlYlRyYWZmaWMk";
                // The resource name is kept as Base64 and turned back into UTF-8 text before the
                // manifest lookup.
                byte[] nameBytes = Convert.FromBase64String(resourceName);
                resourceName = Encoding.UTF8.GetString(nameBytes, 0, nameBytes.Length);
                Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                data = ResourceStreamReader.Read(97L, stream);
            }
        }

        // Each entry starts with a 1, 2 or 4 byte length prefix followed by UTF-16 text.
        internal static string GetString(int index)
        {
            int length;
            byte lead = data[index];

            // The top bits of the lead byte pick the prefix size: 0x05 gives a length of 5 after
            // one byte; 0x81 0x02 gives (0x01 << 8) | 0x02 = 258 after two; both top bits set
            // means four bytes. The length counts bytes, not characters.
            if ((lead & 0x80) == 0)
            {
                length = lead;
                index += 1;
            }
            else if ((lead & 0x40) == 0)
            {
                length = ((lead & 0x7F) << 8) | data[index + 1];
                index += 2;
            }
            else
            {
                length = ((lead & 0x3F) << 24) | (data[index + 1] << 16) | (data[index + 2] << 8) | data[index + 3];
                index += 4;
            }

            if (length < 1) return string.Empty;

            // Interning returns the pooled instance, so repeated lookups of one entry share a
            // single string object.
            return string.Intern(Encoding.Unicode.GetString(data, index, length));
        }
    }
}
