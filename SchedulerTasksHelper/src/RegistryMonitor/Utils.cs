/*
 * Wraps Microsoft.Win32 registry access for the scheduler. Each public helper opens a key below a
 * base hive, does one read, write, create or delete, closes the key it opened, and logs failures
 * instead of passing them on. The private GetRegistryKey overloads and GetLocalMachineRegistry
 * open the base hive in the 64-bit view on a 64-bit OS and the 32-bit view otherwise, then open
 * the subkey with write access. Callers learn of failure only through return values such as null
 * keys, null values or false.
 */
using System;
using Microsoft.Win32;
using NLog;

namespace RegistryMonitor
{
    public class Utils
    {
        private static readonly Logger Log = LogManager.GetLogger("schedulerLog");

        /// <summary>
        /// Opens keyPath under HKEY_LOCAL_MACHINE with write access. It returns null when the key
        /// doesn't exist and also when opening fails, for example for lack of write rights. The
        /// caller owns the returned key and must close it.
        /// </summary>
        private static RegistryKey GetRegistryKey(string keyPath)
        {
            RegistryKey returnKey = null;
            try
            {
                RegistryKey localKey = GetLocalMachineRegistry();
                returnKey = localKey.OpenSubKey(keyPath, true);
            }
            catch (Exception ex)
            {
                Log.Error("GetRegistryKey Error. keyPath: " + keyPath + " - Details " + ex.Message);
            }
            return returnKey;
        }

        /// <summary>
        /// The 64-bit view on a 64-bit OS lets a 32-bit process read the native keys instead of the
        /// redirected 32-bit ones. Returns null if the hive can't be opened.
        /// </summary>
        private static RegistryKey GetLocalMachineRegistry()
        {
            RegistryKey returnKey = null;
            try
            {

                returnKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                    System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            }
            catch (Exception ex)
            {
                Log.Error("GetLocalMachineRegistry Error. Details " + ex.Message);
            }
            return returnKey;
        }

        /// <summary>
        /// True only when the key opens and the named value is present. A missing key, a missing
        /// value or a read error all give false.
        /// </summary>
        public static bool RegistryValueExist(string keyPath, string keyName)
        {
            bool returnValue = false;
            RegistryKey key = GetRegistryKey(keyPath);
            try
            {
                if (key != null)
                {
                    if (key.GetValue(keyName) != null)
                    {
                        returnValue = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("RegistryValueExist Error. Details " + ex.Message);
            }
            finally
            {
                if (key != null) { key.Close(); }
            }
            return returnValue;
        }

        /// <summary>
        /// There are three outcomes: the stored value when both key and value exist, defaultValue
        /// when the key exists but the value doesn't, and null when the key can't be opened or the
        /// read fails. OOBEWait folds the null case back into its default with ??.
        /// </summary>
        public static object GetRegistryValue(string keyPath, string keyName, object defaultValue)
        {
            RegistryKey key = GetRegistryKey(keyPath);
            try
            {
                if (key != null) { return key.GetValue(keyName, defaultValue); }
                return null;
            }
            catch (Exception ex)
            {
                Log.Error("GetRegistryValue Error. Details " + ex.Message);
                return null;
            }
            finally
            {
                if (key != null) { key.Close(); }
            }
        }

        /// <summary>
        /// The key is opened without write access only to test whether it exists. When it is absent
        /// it is created, along with any missing parents, and an existing key is left as it is.
        /// </summary>
        public static void CreateRegistryKey(string keyPath)
        {
            try
            {
                RegistryKey localKey = GetLocalMachineRegistry();
                RegistryKey key = localKey.OpenSubKey(keyPath);
                if (key == null)
                {
                    key = localKey.CreateSubKey(keyPath);
                }

                if (key != null)
                {
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                Log.Error("AddRegistryKey Error. Details " + ex.Message);
            }
        }

        /// <summary>
        /// Creates or overwrites keyName under a keyPath that must already exist; this method
        /// doesn't create the key, so a new path needs CreateRegistryKey first. Any failure,
        /// including a path that can't be opened, is only logged.
        /// </summary>
        public static void SetRegistryValue(string keyPath, string keyName, object keyValue, RegistryValueKind keyValueType)
        {
            RegistryKey key = GetRegistryKey(keyPath);
            try
            {
                key.SetValue(keyName, keyValue, keyValueType);
                key.Close();
            }
            catch (Exception ex)
            {
                Log.Error("SetRegistryValue Error. keyPath: " + keyPath + " keyName: " + keyName + " - Details " + ex.Message);
            }
        }

        /// <summary>
        /// Gets the subkey names of a key in the given hive.  The 64bit view is used on a 64bit OS.
        /// </summary>
        public static string[] GetRegistrySubKeys(string keyPath, RegistryHive registryHive = RegistryHive.LocalMachine)
        {

            // Unlike the other helpers, this uses the hive-aware overload, so keys outside
            // HKEY_LOCAL_MACHINE can be listed. Null means the key couldn't be opened or read,
            // while an empty array means it has no subkeys.
            RegistryKey key = GetRegistryKey(keyPath, registryHive);
            try
            {
                if (key != null) { return key.GetSubKeyNames(); }
                return null;
            }
            catch (Exception ex)
            {
                Log.Error("GetRegistrySubKeys Error. Details: " + ex.Message);
                return null;
            }
            finally
            {
                if (key != null) { key.Close(); }
            }
        }

        /// <summary>
        ///  remove a subkey from some path in the windows registry
        /// </summary>
        public static void RemoveRegistrySubKey(string keyPath)
        {
            string subKeyName;
            string subKeyPath;

            try
            {
                // Splits at the last backslash, so SOFTWARE\A\Tasks\job1 gives the parent
                // SOFTWARE\A\Tasks and the name job1. With no backslash, LastIndexOf gives -1 and
                // Substring(0, -1) throws, so the method logs and returns without deleting
                // anything.
                var len = keyPath.LastIndexOf("\\");
                subKeyName = keyPath.Substring(len + 1);
                subKeyPath = keyPath.Substring(0, len);
            }
            catch (Exception ex)
            {
                Log.Error("RemoveRegistrySubKey Error getting subkey path from" + "{0}. Details:{1}", keyPath, ex.Message);
                return;
            }

            RegistryKey key = GetRegistryKey(subKeyPath, Microsoft.Win32.RegistryHive.LocalMachine);
            try
            {
                if (key != null)
                {
                    // DeleteSubKey throws if the subkey has subkeys of its own or doesn't exist.
                    // Both cases land in the catch and are only logged.
                    key.DeleteSubKey(subKeyName);
                }
            }
            catch (Exception ex)
            {
                Log.Error("RemoveRegistrySubKey Error. Details: " + ex.Message);
            }
            finally
            {
                if (key != null) { key.Close(); }
            }
        }

        /// <summary>
        /// Same as GetRegistryKey(keyPath) but for any hive; returns a writable key or null.
        /// </summary>
        private static RegistryKey GetRegistryKey(string keyPath, RegistryHive registryHive)
        {
            RegistryKey returnKey = null;
            try
            {
                RegistryKey localKey = GetRegistryKey(registryHive);
                returnKey = localKey.OpenSubKey(keyPath, true);
            }
            catch (Exception ex)
            {
                Log.Error("GetRegistryKey path Error. Details: " + ex.Message);
            }
            return returnKey;
        }

        private static RegistryKey GetRegistryKey(RegistryHive regHive)
        {
            RegistryKey returnKey = null;
            try
            {
                returnKey = RegistryKey.OpenBaseKey(regHive,
                    System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            }
            catch (Exception ex)
            {
                Log.Error("GetRegistryKey Hive Error. Details: " + ex.Message);
            }
            return returnKey;
        }

        /// <summary>
        /// return the TrueKey install path
        /// </summary>
        public static string GetTKInstallPath()
        {

            const string keyPath = "Software\\TrueKey\\InstallInfo";
            const string keyName = "InstallDir";
            string defaultValue = string.Empty;

            try
            {
                // The as string cast turns a non-string value into null. Every failure case
                // therefore ends as an empty string below, and callers never get null.
                defaultValue = GetRegistryValue(keyPath, keyName, defaultValue) as string;
            }
            catch { }

            if (string.IsNullOrEmpty(defaultValue))
                return string.Empty;

            return defaultValue;
        }
    }
}
