using Microsoft.Win32;

namespace BaUi
{
    public class Read64BitRegistry
    {
        public enum RegHive
        {
            HKEY_LOCAL_MACHINE
        }

        public static class RegistryWow6432
        {
            /// <summary>
            /// The string value from the 64-bit view of the hive; null when the key or value is absent.
            /// </summary>
            public static string GetRegKey64(RegHive hive, string keyName, string valueName)
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(keyName))
                {
                    return key == null ? null : key.GetValue(valueName) as string;
                }
            }
        }
    }
}
