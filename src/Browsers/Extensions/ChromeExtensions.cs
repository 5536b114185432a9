/*
 * Finds Chrome extensions installed for one user that appear in a known-malicious list, and
 * removes them. FindMalicious reads the installed extension ids from the Secure Preferences JSON
 * and looks each one up in a dictionary from Reader. RemoveMalicious stops the browser and then,
 * for each extension, retries a cleanup inside Retryer. That cleanup clears registry MAC values,
 * deletes the extension's folders and the sync LevelDB folder, and strips the id from both
 * preference files. Paths, _currentuser, _userSid, KillChrome and GetJsonObject are used here
 * without being declared in this class.
 */
using ElreRo.Common;
using ElreRo.Common.CCDB;
using ElreRo.Common.Entities;
using ElreRo.Common.Helpers;
using ElreRo.Hub.Browsers.Notifications;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElreRo.Hub.Browsers.Extensions
{
    public class ChromeExtensions : ChromeBase, INotifications<BrowserExtensionModel>
    {
        /// <summary>
        /// Only the user name is stored. If it is null or empty, FindMalicious returns an empty
        /// list without touching the disk.
        /// </summary>
        public ChromeExtensions(string currentUser)
        {
            _currentuser = currentUser;
        }
        public IEnumerable<BrowserExtensionModel> FindMalicious()
        {
            IEnumerable<BrowserExtensionModel> result = null;
            if (string.IsNullOrEmpty(_currentuser))
            {
                return new List<BrowserExtensionModel>();
            }
            // Any exception goes to the handler and becomes an empty list. A missing Secure
            // Preferences file or JSON without extensions.settings therefore reads as no findings.
            TryCatch.Exec(() =>
            {
                if (!Directory.Exists(_extensionsPath))
                {
                    result = new List<BrowserExtensionModel>();
                    return;
                }
                // The dictionary is keyed by extension id, so ContainsKey and the indexer turn an
                // installed id into its model.
                var maliciosExtensions = new Reader().GetChromeExtensions();
                FileLogger.Log(Common.LogType.FILE, string.Format("ChromeExtensions  maliciosExtensions.count:{0}", maliciosExtensions.Count));
                var extensions = GetExtensions();
                // Example: installed ids [a, b, c] with only b in the dictionary give [model of
                // b]. The order follows Secure Preferences.
                result = extensions
                            .Where(e => maliciosExtensions.ContainsKey(e))
                            .Select(e => maliciosExtensions[e])
                            .ToList();
            }, (ex) =>
            {
                result = new List<BrowserExtensionModel>();
                return;
            });
            return result;
        }
        public bool RemoveMalicious(IEnumerable<BrowserExtensionModel> extensions)
        {
            // An empty request counts as success. The extensions argument must not be null,
            // because Any() would throw.
            if (!Directory.Exists(_extensionsPath) || !extensions.Any())
            {
                return true;
            }
            // Chrome is stopped before the first removal so its profile files are not in use by a
            // running browser.
            KillChrome();
            // The inner ToList runs RemoveExtension for every extension before All is evaluated.
            // Without it, All would stop at the first false and skip the remaining extensions.
            return extensions.ToList().Select(RemoveExtension).ToList().All(r => r);
        }
        private bool RemoveExtension(BrowserExtensionModel extension)
        {
            // Starts true and is set false only by the failure handler, which also reports the
            // extension id and the exception.
            var removed = true;
            Retryer.Retry(() =>
            {
                // Chrome is killed again on each attempt, in case it restarted between retries.
                KillChrome();
                CleanRegistry(extension.Id);
                FileUtil.DeleteFolder(Path.Combine(_localExtensionsSettingsPath, extension.Id));
                FileUtil.DeleteFolder(Path.Combine(_syncExtensionSettingsPath, extension.Id));
                FileUtil.DeleteFolder(Path.Combine(_extensionsPath, extension.Id));
                // This removes the whole LevelDB folder under the sync data path, not just an
                // entry for this extension.
                FileUtil.DeleteFolder(Path.Combine(_syncDataPath, "LevelDB"));
                CleanPreferences(extension.Id);
                CleanSecurePreferences(extension.Id);
            }, (ex) =>
            {
                removed = false;
                Common.AppCenterHelper.TrackError("ChromeExtensions.RemoveMalicious failed(retried)to clean chrome extension:" + extension.Id + " ", ex);
            }
            );
            return removed;
        }
        private List<string> GetExtensions()
        {
            // Secure Preferences is read and parsed. If the file is missing, ReadAllText throws
            // into the caller's handler.
            var preferences = JsonConvert.DeserializeObject(File.ReadAllText(_securePreferencesPath)) as JObject;
            // Each property name under extensions.settings is an extension id. For example,
            // {"extensions":{"settings":{"abc":{},"def":{}}}} yields ["abc","def"].
            return GetJsonObject(preferences, "extensions", "settings").Children<JProperty>().Select(e => e.Name).ToList();
        }
        /// <summary>
        /// If the file is missing or does not parse to an object, it is left untouched. Otherwise,
        /// references to the id are removed and the whole file is rewritten with Json.NET's
        /// default, unindented formatting.
        /// </summary>
        private void CleanPreferences(string extensionId)
        {
            if (!File.Exists(_preferencesPath))
            {
                return;
            }
            var preferences = JsonConvert.DeserializeObject(File.ReadAllText(_preferencesPath)) as JObject;
            if (preferences == null)
            {
                return;
            }
            var urlOverrides = GetJsonObject(preferences, "extensions", "chrome_url_overrides", "newtab") as JArray;
            if (urlOverrides != null)
            {
                // A new-tab override is matched when the text of its "entry" contains the id as a
                // substring. ToList copies the matches first, so removing them does not change the
                // array being enumerated.
                urlOverrides.Where(i => i.Type == JTokenType.Object && string.Format("{0}", i["entry"]).Contains(extensionId)).ToList().ForEach(i => i.Remove());
            }
            var installIds = GetJsonObject(preferences, "extensions", "install_signature", "ids") as JArray;
            if (installIds != null)
            {
                installIds.Where(i => i.Type == JTokenType.String && (string)i == extensionId).ToList().ForEach(i => i.Remove());
            }
            var toolbar = GetJsonObject(preferences, "extensions", "toolbar") as JArray;
            if (toolbar != null)
            {
                toolbar.Where(i => i.Type == JTokenType.String && (string)i == extensionId).ToList().ForEach(i => i.Remove());
            }
            // This returns the value stored under the id. Its Parent is the JProperty, so removing
            // the parent deletes the key itself.
            var updateclientData = GetJsonObject(preferences, "updateclientdata", "apps", extensionId);
            if (updateclientData != null)
            {
                updateclientData.Parent.Remove();
            }
            // Turns off app, extension and keep-everything syncing in this profile.
            var syncSetting = preferences["sync"];
            if (syncSetting != null)
            {
                syncSetting["apps"] = false;
                syncSetting["extensions"] = false;
                syncSetting["keep_everything_synced"] = false;
            }
            File.WriteAllText(_preferencesPath, JsonConvert.SerializeObject(preferences));
        }
        /// <summary>
        /// Unlike CleanPreferences, there is no existence check here. A missing file throws inside
        /// the retry block.
        /// </summary>
        private void CleanSecurePreferences(string extensionId)
        {
            var securePreferences = JsonConvert.DeserializeObject(File.ReadAllText(_securePreferencesPath)) as JObject;
            var spextensionsettings = GetJsonObject(securePreferences, "extensions", "settings", extensionId);
            if (spextensionsettings != null)
            {
                spextensionsettings.Parent.Remove();
            }
            // The MAC stored for the extension's settings entry is removed together with the
            // settings entry itself.
            var spmacs = GetJsonObject(securePreferences, "protection", "macs", "extensions", "settings", extensionId);
            if (spmacs != null)
            {
                spmacs.Parent.Remove();
            }
            File.WriteAllText(_securePreferencesPath, JsonConvert.SerializeObject(securePreferences));
        }
        /// <summary>
        /// The value named by the id is deleted under two keys. The first is the current process's
        /// user hive; the second is HKEY_USERS under _userSid. Each attempt swallows its own
        /// exceptions, so one failing does not stop the other.
        /// </summary>
        private void CleanRegistry(string extensionId)
        {
            TryCatch.Exec(() =>
            {
                var key = @"SOFTWARE\GOOGLE\CHROME\PREFERENCEMACS\Default\extensions.settings";
                using (var regKey = Registry.CurrentUser.OpenSubKey(key, true))
                {
                    if (regKey != null && regKey.GetValueNames().Contains(extensionId))
                    {
                        regKey.DeleteValue(extensionId);
                    }
                }
            });
            TryCatch.Exec(() =>
            {
                var key = _userSid + @"\SOFTWARE\GOOGLE\CHROME\PREFERENCEMACS\Default\extensions.settings";
                using (var regKey = Registry.Users.OpenSubKey(key, true))
                {
                    if (regKey != null && regKey.GetValueNames().Contains(extensionId))
                    {
                        regKey.DeleteValue(extensionId);
                    }
                }
            });
        }
        /// <summary>
        /// Appends the id to the ExtensionInstallBlacklist policy key under HKLM, creating the key
        /// if needed. Values are named by number.
        /// </summary>
        private void AddExtensionToBlockList(string extensionId)
        {
            TryCatch.Exec(() =>
            {
                var key = @"SOFTWARE\Policies\Google\Chrome\ExtensionInstallBlacklist";
                using (var regKey = Registry.LocalMachine.OpenSubKey(key, true))
                {
                    if (regKey == null)
                    {
                        CreateRegistryKey(key);
                    }
                    using (var nestedRegKey = Registry.LocalMachine.OpenSubKey(key, true))
                    {
                        var valueNames = nestedRegKey.GetValueNames();
                        // The new name is the highest numeric value name plus one, and non-numeric
                        // names are ignored. Example: names "1", "3" and "x" give "4", while an
                        // empty key gives "1". Existing entries are not checked, so adding the
                        // same id twice makes two entries.
                        var index = 1;
                        foreach (var valueName in valueNames)
                        {
                            if (int.TryParse(valueName, out int usedIndex))
                            {
                                if (usedIndex >= index)
                                {
                                    index = usedIndex + 1;
                                }
                            }
                        }
                        nestedRegKey.SetValue(string.Format("{0}", index), extensionId);
                    }
                }
            });
        }
        /// <summary>
        /// Recursively creates the parent path first and then the last segment. Example: for A\B\C
        /// with only A present, A\B is created, then A\B\C. The recursion stops at the first
        /// ancestor that already opens.
        /// </summary>
        private void CreateRegistryKey(string path)
        {
            using (var regKey = Registry.LocalMachine.OpenSubKey(path, true))
            {
                if (regKey != null)
                {
                    return;
                }
                CreateRegistryKey(Path.GetDirectoryName(path));
                using (var parentRegKey = Registry.LocalMachine.OpenSubKey(Path.GetDirectoryName(path), true))
                {
                    parentRegKey.CreateSubKey(Path.GetFileName(path));
                }
            }
        }
    }
}
