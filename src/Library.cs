/*
 * Reads, writes and deletes per-user registry values under HKEY_CURRENT_USER\SOFTWARE\<company>.
 * The launcher's language sits under a LancherSet subkey and game values under a subkey named
 * after the game, with both names taken from DefineConfig. Writers create the key if needed and
 * return (true, "success") or (false, message) instead of throwing. Readers return (false, "")
 * when the key is missing, and deletion removes a whole subtree.
 */
using System;
using Microsoft.Win32;

namespace PcLancher
{
    class Library
    {
        /// <summary>
        /// Used only in the display string built by GetRegistryPath; the actual reads and writes
        /// open Registry.CurrentUser directly.
        /// </summary>
        public string RegistryRootKey = "HKEY_CURRENT_USER";

        public string GetLancherPath()
        {
            string compantName = DefineConfig.GetCompantName();
            string exeLangPath = "LancherSet";
            // For example, a company name X gives SOFTWARE\X\LancherSet.
            return "SOFTWARE\\"+compantName+"\\"+ exeLangPath;
        }

        public (bool, string) GetLancherLanguageValue()
        {
            string keyName = "language";
            RegistryKey myKey = Registry.CurrentUser;
            string subPath = GetLancherPath();
            using (RegistryKey subkey = myKey.OpenSubKey(subPath))
            {
                if (subkey is not null)
                {
                    var keyVal = subkey.GetValue(keyName);
                    // A key that exists without this value still returns true, with a null string
                    // as the second item.
                    return (true, keyVal?.ToString());
                }
            }
            return (false,"");
        }

        public (bool, string) SetLancherLangRegistry(string language)
        {
            try
            {
                // CreateSubKey on the next line opens the key, or creates it with any missing
                // parents, so the first save needs no setup.
                string subPath = GetLancherPath();
                // 註冊表實現      
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subPath))
                {
                    key.SetValue("language", language, RegistryValueKind.String);
                    Console.WriteLine("getregpath:" + subPath + " set lancher language: " + language);
                    Console.WriteLine("Registry write successful.");
                    return (true, "success");
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                // Write failures are reported in the tuple and never rethrown; the callers shown
                // here ignore the result.
                Console.WriteLine("权限不足: " + ex.Message);
                return (false, ex.Message);
            }
            catch (IOException ex)
            {
                Console.WriteLine("IO错误: " + ex.Message);
                return (false, ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("其它错误: " + ex.Message);
                return (false, ex.Message);
            }
        }

        public string GetSubPath()
        {
            string compantName = DefineConfig.GetCompantName();
            string gameName = DefineConfig.GetGameName();
            return "SOFTWARE\\" + compantName + "\\"+ gameName;
        }

        /// <summary>
        /// Builds the path from the names passed in rather than from DefineConfig, so it can target
        /// another company's or product's key.
        /// </summary>
        public string GetGameDeleteSubPath(string gameCompany, string gameProductName)
        {
            return "SOFTWARE\\" + gameCompany + "\\" + gameProductName;
        }

        public (bool, string) RemoveGameCacheDataRegistryDir(string gameCompany , string gameProductName)
        {
            RegistryKey rootKey = Registry.CurrentUser;
            string subKeyPath = GetGameDeleteSubPath(gameCompany, gameProductName);
            return DeleteRegistryKey(rootKey, subKeyPath);
        }

        public string GetRegistryPath()
        {
            string subPath = GetSubPath();
            // Joins with two backslash characters; the result is only logged and returned, never
            // opened.
            string regPath = RegistryRootKey + "\\\\" + subPath;
            Console.WriteLine("getregpath:" + regPath);
            return regPath;
        }

        /// <summary>
        /// Stores regKey as a string value in the game subkey; LanguageManager uses it for the
        /// language setting.
        /// </summary>
        public (bool ,string) SetRegistry(string regKey , string regValue)
        {
            try
            {
                string subPath = GetSubPath();               
                // 註冊表實現      
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subPath))
                {
                    key.SetValue(regKey, regValue, RegistryValueKind.String);
                    Console.WriteLine("setregpath:" + subPath + " " + regKey + " " + regValue);
                    Console.WriteLine("Registry write successful.");
                    return (true,"success");
                }
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine("权限不足: " + ex.Message);
                return (false, ex.Message);
            }
            catch (IOException ex)
            {
                Console.WriteLine("IO错误: " + ex.Message);
                return (false, ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("其它错误: " + ex.Message);
                return (false, ex.Message);
            }
        }

        public (bool, string) GetRegistryValue(string regKey)
        {
            RegistryKey myKey = Registry.CurrentUser;
            string subPath = GetSubPath();
            using (RegistryKey subkey = myKey.OpenSubKey(subPath))
            {
                if (subkey is not null)
                {
                    var keyVal = subkey.GetValue(regKey);
                    Console.WriteLine($"获取注册表{subPath} {regKey} 值:{keyVal?.ToString()}");
                    // As with GetLancherLanguageValue, true means only that the key exists; a
                    // missing value comes back as null.
                    return (true, keyVal?.ToString());
                }
            }
            return (false,"");
        }

        public (bool, string) RemoveRegistryDir()
        {
            RegistryKey rootKey = Registry.CurrentUser;
            string subKeyPath = GetSubPath();
            return DeleteRegistryKey(rootKey, subKeyPath);
        }

        /// <summary>
        /// Opens the key writable, deletes each child subtree, closes the handle, then deletes the
        /// key itself through rootKey. A key that does not open gives (false, "OpenSubKey error");
        /// missing rights give an admin message; any other failure gives (false, "").
        /// </summary>
        public (bool, string) DeleteRegistryKey(RegistryKey rootKey, string subKeyPath)
        {
            try
            {
                // 首先尝试以可写权限打开键
                using (RegistryKey key = rootKey.OpenSubKey(subKeyPath, true))
                {
                    if (key != null)
                    {
                        // 递归删除所有子键
                        foreach (string subkey in key.GetSubKeyNames())
                        {
                            // DeleteSubKeyTree removes a child and everything below it, so nested
                            // keys need no recursion here.
                            key.DeleteSubKeyTree(subkey);
                        }

                        // 关闭键句柄
                        key.Close();

                        // 删除主键本身
                        rootKey.DeleteSubKeyTree(subKeyPath);

                        return (true, "");
                    }
                }


                return (false,"OpenSubKey error");
            }
            catch (UnauthorizedAccessException)
            {
                Console.WriteLine("需要管理员权限");
                return (false, "需要管理员权限");
            }
            catch (Exception ex)
            {
                Console.WriteLine("错误: " + ex.Message);
                return (false, "");
            }
        }
    }
}
