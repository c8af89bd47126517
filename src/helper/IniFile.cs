/*
 * Wraps the kernel32 profile functions around one path fixed at construction; every read and write
 * opens that file afresh, so nothing is cached between calls.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ValleTo.helper
{
    /// <summary>
    /// Reads and writes an ini file through Windows' own profile functions.
    /// </summary>
    public class IniFile
    {
        private readonly string path;

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string filePath);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string section, string key, string defaultValue,
            StringBuilder value, int size, string filePath);

        /// <summary>
        /// A path without a directory part is looked up in the Windows directory, so pass a full
        /// path.
        /// </summary>
        public IniFile(string path)
        {
            this.path = path;
        }

        public void WriteIni(string section, string key, string value)
        {
            WritePrivateProfileString(section, key, value, path);
        }

        public string ReadIni(string section, string key)
        {
            StringBuilder value = new StringBuilder(1024);
            // Up to 1023 characters come back and longer values are cut; a missing key, section or
            // file yields the empty default.
            GetPrivateProfileString(section, key, string.Empty, value, value.Capacity, path);
            return value.ToString();
        }
    }
}
