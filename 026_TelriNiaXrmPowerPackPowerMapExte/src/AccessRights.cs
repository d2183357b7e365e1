/*
 * Bit-flag access-right values meant to be combined with bitwise OR; APPEND alone sets two bits.
 */
namespace TelriNia.Xrm.PowerPack.PowerMap.Extensions
{
    public static class AccessRights
    {
        public static int READ = 0x1;

        public static int WRITE = 0x2;

        public static int DELETE = 0x10000;

        public static int APPEND = 0x4 | 0x10;

        public static int ASSIGN = 0x80000;
    }
}
