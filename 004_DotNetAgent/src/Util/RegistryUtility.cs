/*
 * Wraps a root registry key, by default HKEY_LOCAL_MACHINE, and reads, writes and deletes named
 * values under subkey paths relative to it. Reads and writes go through the generic
 * GetRegistryValue and SetRegistryValue, which open the subkey, act on it and close it within each
 * call. An empty key or name does nothing, missing subkeys are never created, and Dispose closes
 * the root key itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace DotNetAgent.Util
{
    public class RegistryUtility : IDisposable
    {
        /// <summary>
        /// Shared by all calls; it is null after CloseRegistry, so any later read or write that
        /// reaches OpenSubKey throws NullReferenceException.
        /// </summary>
        private RegistryKey registryRoot;

        public RegistryUtility()
        {
            SetRegistryRoot(Registry.LocalMachine);
        }

        public RegistryUtility(RegistryKey root)
        {
            SetRegistryRoot(root);
        }

        public void SetRegistryRoot(RegistryKey root)
        {
            registryRoot = root;
        }

        /// <summary>
        /// Closes whichever root was supplied, even one the caller passed in and may still use. A
        /// second call does nothing because the field is set to null.
        /// </summary>
        public void CloseRegistry()
        {
            if (registryRoot != null)
            {
                registryRoot.Close();
            }
            registryRoot = null;
        }

        /// <summary>
        /// Deletes a single value, not the subkey. A missing subkey or missing value is ignored,
        /// because DeleteValue is called with its throw flag set to false.
        /// </summary>
        public void RemoveRegistryKey(String key, String name)
        {
            if (String.IsNullOrEmpty(key))
            {
                return;
            }
            try
            {
                if (!String.IsNullOrEmpty(key) && !String.IsNullOrEmpty(name))
                {
                    RegistryKey subKey = registryRoot.OpenSubKey(key, true);
                    if (subKey != null)
                    {
                        subKey.DeleteValue(name, false);
                        subKey.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
        }


        public List<String> GetMultiSzString(String key, String name)
        {
            // A stored value of another kind, such as a plain string, makes the cast in
            // GetRegistryValue throw InvalidCastException. A missing value and an empty array both
            // return null, not an empty list.
            String[] strings = GetRegistryValue<String[]>(key, name);

            List<String> stringList;
            if (strings != null && strings.Length > 0)
            {
                try
                {
                    stringList = new List<String>(strings);
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
            else
            {
                return null;
            }
            return stringList;
        }

        public void SetMultiszString(String key, String name, List<String> stringList)
        {
            if (stringList != null && stringList.Count > 0)
            {
                try
                {
                    // A string array is stored as REG_MULTI_SZ. A null or empty list writes
                    // nothing and leaves any old value in place.
                    SetRegistryValue<String[]>(key, name, stringList.ToArray());
                }
                catch (Exception ex)
                {
                    throw;
                }
            }
        }

        public String GetString(String key, String name)
        {
            String value = null;
            if (String.IsNullOrEmpty(key))
            {
                return value;
            }
            try
            {
                value = GetRegistryValue<String>(key, name);
            }
            catch (Exception ex)
            {
                throw;
            }
            return value;
        }

        public void SetString(String key, String name, String value)
        {
            String tmpValue = value;
            if (String.IsNullOrEmpty(key))
            {
                return;
            }
            try
            {
                // A null value is passed on to RegistryKey.SetValue, which throws
                // ArgumentNullException.
                SetRegistryValue<String>(key, name, tmpValue);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public Object GetValue(String key, String name)
        {
            if (String.IsNullOrEmpty(key))
            {
                return null;
            }
            return GetRegistryValue<Object>(key, name);
        }

        public void SetValue(String key, String name, Object value)
        {
            if (String.IsNullOrEmpty(key))
            {
                return;
            }
            // RegistryKey.SetValue chooses the registry kind from the runtime type: an int becomes
            // REG_DWORD and a string becomes REG_SZ.
            SetRegistryValue<Object>(key, name, value);
        }

        private T GetRegistryValue<T>(String key, String name)
        {
            T value = default(T);
            if (String.IsNullOrEmpty(key))
            {
                return value;
            }
            try
            {
                // An empty name returns default(T), so a key's unnamed default value can't be read
                // or written through this class.
                if (!String.IsNullOrEmpty(key) && !String.IsNullOrEmpty(name))
                {
                    // The subkey is opened read-only. A missing subkey or value leaves default(T),
                    // which is null for the String, String[] and Object uses here.
                    RegistryKey subKey = registryRoot.OpenSubKey(key);
                    if (subKey != null)
                    {
                        value = (T)subKey.GetValue(name);
                        subKey.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                value = default(T);
                throw;
            }
            return value;
        }
        private void SetRegistryValue<T>(String key, String name, T value)
        {
            if (String.IsNullOrEmpty(key))
            {
                return;
            }
            try
            {
                if (!String.IsNullOrEmpty(key) && !String.IsNullOrEmpty(name))
                {
                    // The subkey is opened writable. A missing subkey is not created, so the write
                    // is skipped without an error.
                    RegistryKey subKey = registryRoot.OpenSubKey(key, true);
                    if (subKey != null)
                    {
                        subKey.SetValue(name, value);
                        subKey.Close();
                    }
                }

            }
            catch (Exception ex)
            {
                throw;
            }
        }
        #region IDisposable Members

        public void Dispose()
        {
            CloseRegistry();
        }

        #endregion
    }
}
