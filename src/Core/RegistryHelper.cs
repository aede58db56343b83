using System;
using System.Linq;
using Microsoft.Win32;

namespace ToolBox.Core
{
    public static class RegistryHelper
    {
        /// <summary>
        /// Whether key name exists under subKey.
        /// </summary>
        public static bool IsRegistryExist(RegistryKey root, string subKey, string name)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                return key != null && key.GetSubKeyNames().Contains(name, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The value valueName of key subKey as a string, "" when absent.
        /// </summary>
        public static string GetRegistryData(RegistryKey root, string subKey, string valueName)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                object value = key == null ? null : key.GetValue(valueName);
                return value == null ? string.Empty : value.ToString();
            }
        }
    }
}
