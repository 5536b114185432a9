/*
 * Finds Firefox profile folders under the user's roaming app data and lists each
 * permissions.sqlite that exists in them. It also kills or detects FireFox processes by name.
 */
using System.IO;
using System.Linq;

namespace ElreRo.Hub.Browsers
{
    public class FirefoxBase : Base
    {
        /// <summary>
        /// One entry for each profile folder whose permissions.sqlite file exists. The array is
        /// empty when there are no profiles.
        /// </summary>
        protected string[] _permissionsPath => _userProfiles.Select(p => Path.Combine(p, "permissions.sqlite"))
                                                            .Where(p => File.Exists(p))
                                                            .ToArray();

        private string[] _userProfiles
        {
            get
            {
                string path = Path.Combine(Helper.GetUsersRoaming(_currentuser), @"Mozilla\Firefox\Profiles");
                // Every subdirectory of Profiles counts as a profile. A missing folder gives an
                // empty array instead of an exception.
                if (Directory.Exists(path)) return Directory.GetDirectories(path);
                return new string[0];
            }
        }

        public string GetPath()
        {
            return Path.Combine(Helper.GetUsersRoaming(_currentuser), @"Mozilla\Firefox");
        }

        protected void KillFireFox()
        {
            Kill("FireFox");
        }

        public static bool IsFireFoxOpened() => IsOpened("FireFox");
    }

}
