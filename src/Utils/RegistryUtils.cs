/*
 * Read-only registry queries in the default view. Each helper opens its own key handle and
 * disposes it before returning, so callers never hold a handle.
 */
using Microsoft.Win32;

namespace CALTETIXDataCollectionLib.Utils
{
    public static class RegistryUtils
    {
        public static bool IsRegKeyExisting(RegistryHive hive, string path, string keyName)
        {
            // keyName is joined to path with a backslash, and the subkey exists exactly when that
            // combined path opens.
            using (RegistryKey key = OpenKey(hive, path + "\\" + keyName))
            {
                return key != null;
            }
        }

        public static bool IsRegValueExisting(RegistryHive hive, string path, string valueName)
        {
            // A missing key and a missing value both come back as null, so either one reads as not
            // existing.
            return GetRegKeyValue(hive, path, valueName) != null;
        }

        public static object GetRegKeyValue(RegistryHive hive, string path, string valueName)
        {
            using (RegistryKey key = OpenKey(hive, path))
            {
                return key?.GetValue(valueName);
            }
        }

        private static RegistryKey OpenKey(RegistryHive hive, string path)
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            {
                // Disposing the base key leaves the returned subkey open, and the callers' using
                // blocks close it.
                return baseKey.OpenSubKey(path);
            }
        }
    }
}
