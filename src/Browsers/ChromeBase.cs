/*
 * Builds paths into Chrome's Default profile for the user in _currentuser, and kills or detects
 * running chrome processes by name. Every path is built again on each read from the helper's
 * local-app-data lookup.
 */
using System.IO;

namespace ElreRo.Hub.Browsers
{
    public class ChromeBase : Base
    {

        protected string _preferencesPath => Path.Combine(_userDataDefault, @"Preferences");
        protected string _securePreferencesPath => Path.Combine(_userDataDefault, @"Secure Preferences");
        protected string _syncDataPath => Path.Combine(_userDataDefault, "Sync Data");

        protected string _localExtensionsSettingsPath => Path.Combine(_userDataDefault, "Local Extension Settings");
        protected string _syncExtensionSettingsPath => Path.Combine(_userDataDefault, "Sync Extension Settings");

        protected string _extensionsPath => Path.Combine(_userDataDefault, "EXTENSIONS");

        /// <summary>
        /// If that lookup fails and returns an empty string, Path.Combine gives the relative path
        /// Google\Chrome\User Data\Default.
        /// </summary>
        private string _userDataDefault => Path.Combine(Helper.GetUsersLocalAppData(_currentuser), @"Google\Chrome\User Data\Default");


        public string GetPath()
        {
            return _userDataDefault;
        }
        protected void KillChrome()
        {
            Kill("chrome");
        }
        /// <summary>
        /// Static, and matches by name only, so any chrome process on the machine counts, whatever
        /// its user.
        /// </summary>
        public static bool IsChromeOpened() => IsOpened("chrome");
    }
}
