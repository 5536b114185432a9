/*
 * Finds and removes malicious extensions in one user's Edge profile, in the same way as the Chrome
 * variant. The installed ids come from the Secure Preferences JSON and are matched by id against
 * the dictionary returned by Reader.GetChromeExtensions. RemoveMalicious stops Edge and runs a
 * retried cleanup for each extension. That cleanup clears the Edge registry MAC values, deletes
 * folders including the sync LevelDB folder, and strips the id from both preference files. Paths,
 * _currentuser, _userSid, KillEdge and GetJsonObject are used without being declared in this
 * class.
 */
using ElreRo.Common.CCDB;
using ElreRo.Common.Entities;
using ElreRo.Hub.Browsers.Notifications;
using ElreRo.Common.Helpers;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElreRo.Common;

namespace ElreRo.Hub.Browsers.Extensions
{
    public class EdgeExtensions : EdgeBase, INotifications<BrowserExtensionModel>
    {
        /// <summary>
        /// The user name is the only state set here. A null or empty name short-circuits
        /// FindMalicious.
        /// </summary>
        public EdgeExtensions(string currentUser)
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
            // Exceptions from reading or parsing are caught, and the handler turns them into an
            // empty result list.
            TryCatch.Exec(() =>
            {
                if (!Directory.Exists(_extensionsPath))
                {
                    result = new List<BrowserExtensionModel>();
                    return;
                }
                // The same malicious-extension dictionary used for Chrome is used here, keyed by
                // extension id.
                var maliciosExtensions = new Reader().GetChromeExtensions();
                var extensions = GetExtensions();
                // Keeps only the ids found in the dictionary, mapped to their models. Example:
                // installed [x, y] with only y listed gives [model of y].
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
        private List<string> GetExtensions()
        {
            var preferences = JsonConvert.DeserializeObject(File.ReadAllText(_securePreferencesPath)) as JObject;
            // Extension ids are the property names under extensions.settings in Secure
            // Preferences.
            return GetJsonObject(preferences, "extensions", "settings").Children<JProperty>().Select(e => e.Name).ToList();
        }
        public bool RemoveMalicious(IEnumerable<BrowserExtensionModel> extensions)
        {
            // Returns true when there is nothing to remove. The extensions argument must not be
            // null.
            if (!Directory.Exists(_extensionsPath) || !extensions.Any())
            {
                return true;
            }
            KillEdge();
            // The first ToList after Select makes every removal run before All is checked, so one
            // failure does not skip the rest.
            return extensions.ToList().Select(RemoveExtension).ToList().All(r => r);
        }
        private bool RemoveExtension(BrowserExtensionModel extension)
        {
            // True unless the Retryer failure handler runs, which marks this extension as not
            // removed.
            var removed = true;
            Retryer.Retry(() =>
            {
                // Edge is killed on every attempt so the profile files can be deleted and
                // rewritten.
                KillEdge();
                CleanRegistry(extension.Id);
                FileUtil.DeleteFolder(Path.Combine(_localExtensionsSettingsPath, extension.Id));
                FileUtil.DeleteFolder(Path.Combine(_syncExtensionSettingsPath, extension.Id));
                FileUtil.DeleteFolder(Path.Combine(_extensionsPath, extension.Id));
                // Deletes the entire sync LevelDB folder, not a per-extension entry.
                FileUtil.DeleteFolder(Path.Combine(_syncDataPath, "LevelDB"));
                CleanPreferences(extension.Id);
                CleanSecurePreferences(extension.Id);
            }, (ex) =>
            {
                removed = false;
                Common.AppCenterHelper.TrackError("EdgeExtensions.RemoveMalicious failed(retried)to clean Edge extension:" + extension.Id + " ", ex);
            }
            );
            return removed;
        }
        /// <summary>
        /// Removes the id from the new-tab overrides, both install-signature id lists, the toolbar
        /// and updateclientdata, and turns syncing off. The file is then rewritten unindented.
        /// </summary>
        private void CleanPreferences(string extensionId)
        {
            if (!File.Exists(_preferencesPath))
            {
                return;
            }
            var preferences = JsonConvert.DeserializeObject(File.ReadAllText(_preferencesPath)) as JObject;
            var urlOverrides = GetJsonObject(preferences, "extensions", "chrome_url_overrides", "newtab") as JArray;
            if (urlOverrides != null)
            {
                // Matches objects whose "entry" text contains the id. ToList copies the matches
                // before removal so the JArray is not changed during enumeration.
                urlOverrides.Where(i => i.Type == JTokenType.Object && string.Format("{0}", i["entry"]).Contains(extensionId)).ToList().ForEach(i => i.Remove());
            }
            var installIds = GetJsonObject(preferences, "extensions", "install_signature", "ids") as JArray;
            if (installIds != null)
            {
                installIds.Where(i => i.Type == JTokenType.String && (string)i == extensionId).ToList().ForEach(i => i.Remove());
            }
            // Edge keeps a second signature list alongside install_signature, and the id is
            // removed from it the same way.
            var microsoftInstallIds = GetJsonObject(preferences, "extensions", "microsoft_install_signature", "ids") as JArray;
            if (microsoftInstallIds != null)
            {
                microsoftInstallIds.Where(i => i.Type == JTokenType.String && (string)i == extensionId).ToList().ForEach(i => i.Remove());
            }
            var toolbar = GetJsonObject(preferences, "extensions", "toolbar") as JArray;
            if (toolbar != null)
            {
                toolbar.Where(i => i.Type == JTokenType.String && (string)i == extensionId).ToList().ForEach(i => i.Remove());
            }
            // The returned token is the value. Removing its Parent drops the whole "id": {...}
            // property from apps.
            var updateclientData = GetJsonObject(preferences, "updateclientdata", "apps", extensionId);
            if (updateclientData != null)
            {
                updateclientData.Parent.Remove();
            }
            // Sets the apps, extensions and keep_everything_synced flags to false when a sync
            // section exists.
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
        /// This is read without an existence check, so a missing file throws inside the retry block
        /// and counts as a failed attempt.
        /// </summary>
        private void CleanSecurePreferences(string extensionId)
        {
            var securePreferences = JsonConvert.DeserializeObject(File.ReadAllText(_securePreferencesPath)) as JObject;
            var spextensionsettings = GetJsonObject(securePreferences, "extensions", "settings", extensionId);
            if (spextensionsettings != null)
            {
                spextensionsettings.Parent.Remove();
            }
            // The settings MAC under protection.macs is removed along with the settings entry.
            var spmacs = GetJsonObject(securePreferences, "protection", "macs", "extensions", "settings", extensionId);
            if (spmacs != null)
            {
                spmacs.Parent.Remove();
            }
            File.WriteAllText(_securePreferencesPath, JsonConvert.SerializeObject(securePreferences));
        }
        /// <summary>
        /// The id-named value is removed from the Edge preference MAC key, both in the current hive
        /// and under HKEY_USERS for _userSid. Each step is wrapped separately, so one failure does
        /// not stop the other.
        /// </summary>
        private void CleanRegistry(string extensionId)
        {
            TryCatch.Exec(() =>
            {
                var key = @"SOFTWARE\MICROSOFT\EDGE\PREFERENCEMACS\Default\extensions.settings";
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
                var key = _userSid + @"\SOFTWARE\MICROSOFT\EDGE\PREFERENCEMACS\Default\extensions.settings";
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
        /// Adds the id as a new numbered value under the Edge ExtensionInstallBlacklist policy key
        /// in HKLM.
        /// </summary>
        private void AddExtensionToBlockList(string extensionId)
        {
            TryCatch.Exec(() =>
            {
                var key = @"SOFTWARE\Policies\Microsoft\Edge\ExtensionInstallBlacklist";
                using (var regKey = Registry.LocalMachine.OpenSubKey(key, true))
                {
                    if (regKey == null)
                    {
                        CreateRegistryKey(key);
                    }
                    using (var nestedRegKey = Registry.LocalMachine.OpenSubKey(key, true))
                    {
                        var valueNames = nestedRegKey.GetValueNames();
                        // Next name = max numeric name + 1, or 1 if there is none. Example: "2",
                        // "5" and "abc" give "6". An id already in the list is added again.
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
        /// Creates the key and any missing ancestors. It recurses on Path.GetDirectoryName, which
        /// splits on the backslash, then creates the last segment under the parent it opens.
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
