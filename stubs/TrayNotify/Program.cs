// Stand-in for Windows Explorer, the host that writes the current user's "IconStreams" value and
// that cannot run here. Given application paths, it writes that value with every icon set to
// NotifyOnly, so the library has something to read and change. Nothing more.
using System;
using System.Text;
using Microsoft.Win32;

namespace TrayNotify
{
    /// <summary>
    /// Writes "IconStreams" the way Explorer keeps it: a 20-byte header, then one 1640-byte record
    /// per application.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Writes the value for the paths on the command line where Windows of this version keeps it
        /// </summary>
        /// <param name="args">The application paths</param>
        public static void Main(string[] args)
        {
            string keyName = Environment.OSVersion.Version.Major >= 6
                ? @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\TrayNotify"
                : @"Software\Microsoft\Windows\CurrentVersion\Explorer\TrayNotify";

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName))
            {
                key.SetValue("IconStreams", BuildIconStreams(args), RegistryValueKind.Binary);
            }
            Console.WriteLine("Wrote {0} icon(s) to HKCU\\{1}", args.Length, keyName);
        }

        /// <summary>
        /// Builds the value: each path as UTF-16 at its record's start (at most 528 bytes, rot13-encoded
        /// from major version 6 on) and the state byte at offset 528 left at 0 (NotifyOnly)
        /// </summary>
        /// <param name="paths">The application paths, one record each</param>
        /// <returns>The binary value</returns>
        public static byte[] BuildIconStreams(params string[] paths)
        {
            byte[] value = new byte[20 + 1640 * paths.Length];

            for (int i = 0; i < paths.Length; i++)
            {
                char[] path = paths[i].ToCharArray(0, Math.Min(paths[i].Length, 264));

                if (Environment.OSVersion.Version.Major >= 6)
                {
                    for (int j = 0; j < path.Length; j++)
                    {
                        char c = path[j];
                        char a = c >= 'a' && c <= 'z' ? 'a' : c >= 'A' && c <= 'Z' ? 'A' : '\0';
                        path[j] = a == '\0' ? c : (char)(a + (c - a + 13) % 26);
                    }
                }
                Encoding.Unicode.GetBytes(path, 0, path.Length, value, 20 + 1640 * i);
            }

            return value;
        }
    }
}
