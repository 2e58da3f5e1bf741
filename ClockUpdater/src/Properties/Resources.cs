/*
 * Reads files embedded in the assembly under the ClockUpdater.Resources prefix and returns each
 * one as a byte array, with one property per file. Every property goes through Get on each access,
 * so every read builds a new array.
 */
using System.IO;

namespace ClockUpdater.Properties
{
    /// <summary>
    /// The upgrade tool's files and the firmware images, embedded from the Resources folder. The
    /// files there are blank placeholders for the real images.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The manifest name is the prefix plus the file name, so "ZLM60.tgz" is read as
        /// "ClockUpdater.Resources.ZLM60.tgz". A name that is not embedded gives a null stream, and
        /// CopyTo then throws.
        /// </summary>
        private static byte[] Get(string fileName)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("ClockUpdater.Resources." + fileName))
            using (var bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        internal static byte[] InitSet_M61_fwupgrade => Get("InitSet_M61_fwupgrade.exe");

        internal static byte[] mfc120u => Get("mfc120u.dll");

        internal static byte[] m61_face300_multi_lang_std => Get("m61_face300_multi_lang_std.bin");

        internal static byte[] m61b_multi_lang_std_10Digit => Get("m61b_multi_lang_std_10Digit.bin");

        internal static byte[] m61b_multi_lang_std_8Digit => Get("m61b_multi_lang_std_8Digit.bin");

        internal static byte[] mfc140u => Get("mfc140u.dll");

        internal static byte[] msvcp120 => Get("msvcp120.dll");

        internal static byte[] msvcp140 => Get("msvcp140.dll");

        internal static byte[] msvcr120 => Get("msvcr120.dll");

        internal static byte[] SBPCCOMM => Get("SBPCCOMM.dll");

        /// <summary>
        /// Returns the .lib file, while SBPCCOMM returns the .dll with the same base name.
        /// </summary>
        internal static byte[] SBPCCOMM1 => Get("SBPCCOMM.lib");

        internal static byte[] vcruntime140 => Get("vcruntime140.dll");

        internal static byte[] ZLM60 => Get("ZLM60.tgz");

        internal static byte[] ZMM220 => Get("ZMM220.tgz");

        internal static byte[] ZMM720 => Get("ZMM720.tgz");
    }
}
