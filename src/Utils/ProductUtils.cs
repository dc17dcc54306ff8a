/*
 * Reads the machine's product name from the BIOS key under HKEY_LOCAL_MACHINE, or null when the
 * key or value is missing.
 */
using Microsoft.Win32;

namespace CALTETIXDataCollectionLib.Utils
{
    public static class ProductUtils
    {
        private const string BIOS_REG_PATH = @"HARDWARE\DESCRIPTION\System\BIOS";
        private const string SYSTEMPRODUCTNAME_REG_VALUE_NAME = "SystemProductName";

        public static string GetProductName()
        {
            // GetRegKeyValue yields null for a missing key or value, and ?. turns that into a null
            // name instead of an exception.
            return RegistryUtils.GetRegKeyValue(RegistryHive.LocalMachine, BIOS_REG_PATH, SYSTEMPRODUCTNAME_REG_VALUE_NAME)?.ToString();
        }
    }
}
