/*
 * Builds the same set of paths as for Chrome, but for Edge's Default profile under the user's
 * local app data, and kills or detects msedge processes by name.
 */
using System.IO;

namespace ElreRo.Hub.Browsers
{
    public class EdgeBase : Base
    {

        protected string _preferencesPath => Path.Combine(_userDataDefault, @"Preferences");
        protected string _securePreferencesPath => Path.Combine(_userDataDefault, @"Secure Preferences");
        protected string _syncDataPath => Path.Combine(_userDataDefault, "Sync Data");
        protected string _localExtensionsSettingsPath => Path.Combine(_userDataDefault, "Local Extension Settings");
        protected string _syncExtensionSettingsPath => Path.Combine(_userDataDefault, "Sync Extension Settings");

        protected string _extensionsPath => Path.Combine(_userDataDefault, "EXTENSIONS");

        /// <summary>
        /// Built again on every read. When the helper returns an empty string, the result is the
        /// relative path Microsoft\Edge\User Data\Default.
        /// </summary>
        private string _userDataDefault => Path.Combine(Helper.GetUsersLocalAppData(_currentuser), @"Microsoft\Edge\User Data\Default");

        public string GetPath() {
            return _userDataDefault;
        }
        /// <summary>
        /// Base.Kill ends every msedge process on the machine, not only the ones owned by
        /// _currentuser.
        /// </summary>
        protected void KillEdge()
        {
            Kill("msedge");
        }

        public static bool IsEdgeOpened() => IsOpened("msedge");
    }

}
