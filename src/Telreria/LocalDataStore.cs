/*
 * Stores settings as values under a base key in the local machine registry, optionally extended by
 * a base category and then by per-call sub-category keys. RegistryLocation is static state read by
 * nearly every method, so after SetBaseCategory all later reads, writes and removals go to the new
 * subtree. Strings, ints (as DWORD) and DateTimes (as FILETIME text) are supported. GetStringValue
 * can walk up to parent keys to find defaults. Remaining methods enumerate, remove or copy values
 * and subkeys, and the Remove methods swallow every exception.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Telreria
{
    class LocalDataStore
    {
        /// <summary>
        /// The trailing backslash lets a base category be appended directly.
        /// </summary>
        private const string TopRegistryLocation = "HKEY_LOCAL_MACHINE\\SOFTWARE\\TelreriaSoftware\\TechIdentityManager\\";
        private static string RegistryLocation = "HKEY_LOCAL_MACHINE\\SOFTWARE\\TelreriaSoftware\\TechIdentityManager";


        public static void ResetBaseCategory()
        {
            SetBaseCategory("");
        }
        public static void SetBaseCategory(string name)
        {
            // For example, "Site1" gives ...TechIdentityManager\Site1, while an empty name leaves
            // a trailing backslash that TrimEnd strips, restoring the plain base path.
            RegistryLocation = (TopRegistryLocation + name).TrimEnd('\\');
        }
        public static string GetBaseCategory()
        {
            // Returns the part after the top path, such as "Site1", and returns "" when no base
            // category is set.
            if (TopRegistryLocation.Length < RegistryLocation.Length)
                return RegistryLocation.Substring(TopRegistryLocation.Length);
            return "";
        }


        public static string GetStringValue(string name)
        {
            return GetStringValue("", name);
        }


        public static void SetStringValue(string name, string value)
        {
            Registry.SetValue(RegistryLocation, name, value, RegistryValueKind.String);
        }
        public static int GetIntValue(string name)
        {
            // Registry.GetValue returns null for a missing key and the -1 default for a missing
            // value; a non-integer kind also ends as -1.
            object value = Registry.GetValue(RegistryLocation, name, -1);
            return value is int intValue ? intValue : -1;
        }

        public static void SetIntValue(string name, int value)
        {
            Registry.SetValue(RegistryLocation, name, value, RegistryValueKind.DWord);
        }
        public static void RemoveCategoryValues(string category)
        {
            var entries = GetStringValueNames(category);
            foreach (var entry in entries)
                RemoveStringValue(category, entry);
        }
        public static List<string> GetStringValueNames(string category)
        {
            List<string> result = new List<string>();
            // Registry.LocalMachine.OpenSubKey wants a path relative to the hive, so the root name
            // is stripped. A missing key gives null, which leads to an empty list.
            using var registry = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", "") + (category != "" ? "\\" + category : ""));
            if (registry != null)
                result.AddRange(registry.GetValueNames());
            return result;
        }
        public static List<Tuple<string,string>> GetStringNamesAndValues(string category)
        {
            List<Tuple<string, string>> result = new List<Tuple<string, string>>();
            using var registry = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", "") + (category != ""?"\\" + category:"") );
            if (registry != null)
            {
                List<string> keys = new List<string>();
                keys.AddRange(registry.GetValueNames());
                foreach (var key in keys)
                {
                    // Each value is re-read through GetStringValue, which turns non-string kinds
                    // into text (a DWORD 5 becomes "5") and a missing value into "".
                    string value = GetStringValue(category, key);
                    result.Add(new Tuple<string, string>(key,value));
                }
            }
            return result;
        }
        public static List<string> GetCategories(string category = "")
        {
            List<string> result = new List<string>();
            using var registry = Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", "") +  (category != "" ? "\\" + category : ""));
            if (registry != null)
                result.AddRange(registry.GetSubKeyNames());
            return result;
        }
        public static string GetStringValue(string category, string name, bool search_defaults = false)
        {
            // The lowest path allowed during the walk-back is the top path without its trailing
            // backslash.
            int safety = TopRegistryLocation.Length;
            if (TopRegistryLocation.EndsWith("\\"))
                safety--;

            string location = RegistryLocation + (category != "" ? "\\" + category : ""); // can read from default section

            object obj = Registry.GetValue(location, name, null);

            // Example: name missing at base\Site1\Cat. The walk tries base\Site1, then base; the
            // next cut would be shorter than safety, so it stops. At most 10 parent levels are
            // tried, and only when search_defaults is set.
            int walkback = 0;
            while(walkback < 10 && obj == null && search_defaults)
            {
                location = location.Substring(0, location.LastIndexOf("\\"));
                if (location.Length < safety)
                    break;
                obj = Registry.GetValue(location, name, null);
                walkback++;
            }
            // A value found nowhere reads as "" rather than null.
            if (obj == null)
                return "";

            return obj.ToString();
        }

        public static void SetStringValue(string category, string name, string value)
        {
            // Registry.SetValue creates the category key if it does not exist yet.
            Registry.SetValue(RegistryLocation + "\\" + category, name, value, RegistryValueKind.String);
        }
        public static void RemoveStringValue(string category, string name)
        {
            try
            {
                using Microsoft.Win32.RegistryKey parent = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", "") + (category != "" ? "\\" + category : ""), true);
                // A missing key leaves parent null and a missing value makes DeleteValue throw;
                // both land in the catch, so removing something absent is silent.
                parent.DeleteValue(name);
            }
            catch(Exception)
            {
            }
        }

        public static void RemoveStringValue(string name)
        {
            try
            {
                using Microsoft.Win32.RegistryKey parent = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", ""), true);
                parent.DeleteValue(name);
            }
            catch (Exception)
            {
            }
        }
        public static void RemoveCategory(string name)
        {
            try
            {
                using Microsoft.Win32.RegistryKey parent = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", ""), true);
                // Deletes the whole subtree, including nested keys and their values.
                parent.DeleteSubKeyTree(name);
            }
            catch (Exception)
            {
            }
        }

        public static void RemoveDateTimeValue(string name)
        {
            RemoveStringValue(name);
        }

        public static DateTime GetDateTimeValue(string name)
        {
            string strValue = GetStringValue(name);
            
            // Values are stored as decimal FILETIME text. Empty or unparsable text returns
            // DateTime.MinValue, and FromFileTime gives local time.
            if (strValue != null && strValue != "" && long.TryParse(strValue, out long fileTime))
                return DateTime.FromFileTime(fileTime);

            return DateTime.MinValue;
        }
        public static string ConvertStringToDateTimeString(string value)
        {
            if (value != null && value != "" && long.TryParse(value, out long fileTime))
                if (fileTime > 1000000000000000L) // ~2000 A.D. FILETIME
                    return DateTime.FromFileTime(fileTime).ToString();
            return "";
        }

        public static void SetDateTimeValue(string name, DateTime value)
        {
            // ToFileTime stores UTC ticks counted from 1601, which GetDateTimeValue turns back
            // into local time.
            SetStringValue(name, value.ToFileTime().ToString());
        }

        public static void FixSpacingInNames(string category)
        {
            string registryPath = RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", "") + "\\" + category;

            using RegistryKey parentKey = Registry.LocalMachine.OpenSubKey(registryPath, true);
            if (parentKey == null) return;

            string[] subKeys = parentKey.GetSubKeyNames();
            // The names are taken as an array first, so deleting subkeys inside the loop does not
            // disturb the enumeration.
            foreach (string subKeyName in subKeys)
            {
                // Example: " Site1 " is copied to "Site1" and then the original is deleted. If
                // "Site1" already exists, the copy merges into it, and same-named values take the
                // copied value.
                if (subKeyName != subKeyName.Trim())
                {
                    CopyRegistryKey(registryPath + "\\" + subKeyName, registryPath + "\\" + subKeyName.Trim(), RegistryHive.LocalMachine);
                    parentKey.DeleteSubKeyTree(subKeyName);
                }
            }
        }
        public static void CopyRegistryKey(RegistryKey sourceKey, RegistryKey destinationKey)
        {
            // Each value is written with its original kind, so DWORD stays DWORD and string stays
            // string.
            foreach (string name in sourceKey.GetValueNames())
            {
                object value = sourceKey.GetValue(name);
                RegistryValueKind kind = sourceKey.GetValueKind(name);
                destinationKey.SetValue(name, value, kind);
            }

            // Recurses depth-first. CreateSubKey opens a destination subkey that already exists
            // instead of failing.
            foreach (string subKeyName in sourceKey.GetSubKeyNames())
            {
                using RegistryKey sourceSubKey = sourceKey.OpenSubKey(subKeyName);
                using RegistryKey destinationSubKey = destinationKey.CreateSubKey(subKeyName);
                CopyRegistryKey(sourceSubKey, destinationSubKey);
            }
        }

        public static void CopyRegistryKey(string sourcePath, string destPath, 
            RegistryHive hive = RegistryHive.LocalMachine)
        {
            using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Default);
            using RegistryKey sourceKey = baseKey.OpenSubKey(sourcePath);
            using RegistryKey destKey = baseKey.CreateSubKey(destPath);
            if (sourceKey == null)
                throw new InvalidOperationException("Source key does not exist.");
            if (destKey == null)
                throw new InvalidOperationException("Failed to create destination key.");
            CopyRegistryKey(sourceKey, destKey);
        }


    }
}
