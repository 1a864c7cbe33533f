/*
 * Keeps string settings as named values under one fixed HKEY_LOCAL_MACHINE key, or under a
 * category subkey below it, and reads, lists, writes and deletes them. Reads and writes go through
 * Registry.GetValue and SetValue with the full path. Listing and deleting open the key from
 * Registry.LocalMachine instead, so the hive prefix is stripped first. Date values use the same
 * string storage, saved as file-time numbers.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace DomainService
{
    class LocalDataStore_OLD
    {

        /// <summary>
        /// Full path including the hive name, since Registry.GetValue and SetValue take it in that
        /// form.
        /// </summary>
        private static string RegistryLocation = "HKEY_LOCAL_MACHINE\\SOFTWARE\\MeldaBex\\TechIdentityManager";

        public static string GetStringValue(string name)
        {
            // GetValue returns the "" default when the value is missing and null when the key
            // itself is missing, so both cases end as "".
            object result = Registry.GetValue(RegistryLocation, name, "");
            if (result != null)
            {
                return result.ToString();
            }
            return "";
        }

        public static void SetStringValue(string name, string value)
        {
            // SetValue creates the key if it does not exist yet.
            Registry.SetValue(RegistryLocation, name, value, RegistryValueKind.String);
        }

        public static List<string> GetStringValueNames(string category)
        {
            List<string> returnlist = new List<string>();
            // A missing category key gives null here, and thus an empty list.
            using var localKey = Registry.LocalMachine.OpenSubKey(LocalDataStore_OLD.RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", "") + "\\" + category);
            if (localKey != null)
            {
                returnlist.AddRange(localKey.GetValueNames());
            }
            return returnlist;
        }

        public static List<Tuple<String,String>> GetStringNamesAndValues(string category)
        {
            List<Tuple<string, string>> returnlist = new List<Tuple<string, string>>();
            // An empty category lists the values of the root key itself.
            using var localKey = Registry.LocalMachine.OpenSubKey(LocalDataStore_OLD.RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", "") + (category != "" ? "\\" +category : ""));
            if (localKey != null)
            {
                List<string> names = new List<string>();
                names.AddRange(localKey.GetValueNames());
                foreach (string name in names)
                {
                    var value = GetStringValue(category, name);
                    returnlist.Add(new Tuple<string, string>(name, value));
                }    
            }
            return returnlist;
        }

        public static string GetStringValue(string category, string name)
        {
            object result = Registry.GetValue(RegistryLocation + "\\" + category, name, "");
            if (result != null)
            {
                return result.ToString();
            }
            return "";
        }

        public static void SetStringValue(string category, string name, string value)
        {
            Registry.SetValue(RegistryLocation + "\\" + category, name, value, RegistryValueKind.String);
        }

        public static void RemoveStringValue(string category, string name)
        {
            // Any failure, such as a missing key or value, is caught and ignored, so the call then
            // does nothing.
            try
            {
                // The second argument opens the key writable, which DeleteValue requires.
                using var localKey = Registry.LocalMachine.OpenSubKey(LocalDataStore_OLD.RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\","") + "\\" + category, true);
                localKey.DeleteValue(name);

            }
            catch(Exception)
            {

            }
        }

        public static void RemoveStringValue(string name)
        {
            try
            {
                using var localKey = Registry.LocalMachine.OpenSubKey(LocalDataStore_OLD.RegistryLocation.Replace("HKEY_LOCAL_MACHINE\\", ""), true);
                localKey.DeleteValue(name);

            }
            catch (Exception)
            {

            }
        }

        public static DateTime GetDateTimeValue(string name)
        {
            // A missing or non-numeric value, e.g. "abc", fails the parse and yields
            // DateTime.MinValue.
            string s = GetStringValue(name);
            long l;
            if (s != null && s != "" && Int64.TryParse(s, out l))
            {
                // FromFileTime returns the stored UTC instant converted to local time.
                return DateTime.FromFileTime(l);
            }
            else
            {
                return DateTime.MinValue;
            }
            
        }

        public static void SetDateTimeValue(string name, DateTime value)
        {
            // ToFileTime converts to UTC first and throws for times before the file-time epoch.
            SetStringValue(name, value.ToFileTime().ToString());
        }


    }
}
