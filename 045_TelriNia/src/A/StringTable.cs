/*
 * Loads a byte table once from an embedded resource, then decodes length-prefixed UTF-16 strings
 * from it by byte offset.
 */
namespace A
{
    using System;
    internal class StringTable
    {
        internal static readonly byte[] Data;
        static StringTable()
        {
            if (Data == null)
            {
                // The resource name is kept Base64-encoded and turned back into UTF-8 text before
                // the lookup.
                string resourceName = "UG93ZXJPYmplY3RzLlhybS5Qb3dlclBhY2suUG93ZXJXZWJGb3JtLkV4dGVuc2lvbnMk";
                byte[] bufferFromString0 = Convert.FromBase64String(resourceName);
                resourceName = System.Text.Encoding.UTF8.GetString(bufferFromString0, 0, bufferFromString0.Length);
                System.IO.Stream manifestResource = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                Data = cbdfef5efb574db7ed77bb266f3b1a6f9.c737806cd97ce17a7a7b1b943855103ca(97L, manifestResource);
            }
        }
        /// <summary>
        /// The prefix is a byte count: below 0x80 it is one byte; top bits 10 give 14 bits over two
        /// bytes; top bits 11 give 30 bits over four bytes.
        /// </summary>
        internal static string Get(int offset)
        {
            int num = 0;
            if ((Data[offset] & 0x80) == 0)
            {
                num = Data[offset];
                offset++;
            }
            else if ((Data[offset] & 0x40) == 0)
            {
                num = (Data[offset] & 0x7f) << 8;
                // Bytes 0x81 0x02 give 258 bytes, so 129 chars.
                num |= Data[offset + 1];
                offset += 2;
            }
            else
            {
                num = (Data[offset] & 0x3f) << 24;
                num |= Data[offset + 1] << 0x10;
                num |= Data[offset + 2] << 8;
                num |= Data[offset + 3];
                offset += 4;
            }
            if (num < 1) return string.Empty;
            string text = System.Text.Encoding.Unicode.GetString(Data, offset, num);
            // Interning makes repeated lookups share one instance.
            return string.Intern(text);
        }
    }
}
