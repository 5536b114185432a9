/*
 * Maps another user's account name to that user's local and roaming app-data folders. It takes the
 * folder layout of the user running this process and moves it under the profiles root, with the
 * target user's name in place. Both lookups report errors through AppCenterHelper and return an
 * empty string instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using ElreRo.Common;
using ElreRo.Common.Extensions;
using ElreRo.Common.Helpers;

namespace ElreRo.Hub.Browsers
{
    static class Helper
    {
        /// <summary>
        /// Two levels above Public\Pictures, the folder holding the users' profiles. Mono has no
        /// CommonPictures (empty); there it is the folder holding this user's home (/home, or / for /root).
        /// </summary>
        static string ProfilesRoot => Environment.GetFolderPath(Environment.SpecialFolder.CommonPictures) is var pictures && pictures.Length > 0
            ? Path.GetDirectoryName(Path.GetDirectoryName(pictures))
            : Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

        /// <summary>
        /// Example: for "DOMAIN\bob", with LocalApplicationData C:\Users\svc\AppData\Local,
        /// UserProfile C:\Users\svc and ProfilesRoot C:\Users, subPath becomes AppData\Local and
        /// the result is C:\Users\bob\AppData\Local.
        /// </summary>
        public static string GetUsersLocalAppData(string currentUser)
        {
            try
            {
                // Keeps only the text after the last backslash. A name with no backslash is used
                // whole, and a null name throws into the catch.
                string username = currentUser.Split('\\').Last();
                string profilesRoot = ProfilesRoot;
                string localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string envPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // Removes the running user's profile prefix and the separators around it. If the
                // app-data folder is not under the profile, nothing is removed, and Path.Combine
                // returns that rooted path unchanged.
                var subPath = localAppDataPath.Replace(envPath, "").Trim(Path.DirectorySeparatorChar);
                return Path.Combine(profilesRoot, username, subPath);
            }
            catch(Exception ex)
            {
                AppCenterHelper.TrackError("Helper.GetUsersLocalAppData failed for :" + currentUser, ex);
                return String.Empty;
            }
        }
        /// <summary>
        /// Does the same as GetUsersLocalAppData, but for roaming ApplicationData. For example,
        /// AppData\Roaming is placed under the target user's folder.
        /// </summary>
        public static string GetUsersRoaming(string currentUser)
        {
            try
            {
                string username = currentUser.Split('\\').Last();
                string profilesRoot = ProfilesRoot;
                string roamingPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string envPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var subPath = roamingPath.Replace(envPath, "").Trim(Path.DirectorySeparatorChar);
                return Path.Combine(profilesRoot, username, subPath);
            }
            catch(Exception ex)
            {
                AppCenterHelper.TrackError("Helper.GetUsersRoaming failed for :" + currentUser, ex);
                return String.Empty;
            }
        }
    }
}
