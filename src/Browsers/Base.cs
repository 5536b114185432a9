/*
 * Shared base for the browser classes. A subclass sets _currentuser, and the user's SID and
 * per-user paths are worked out from it on each read. Processes are found by name so they can be
 * killed or tested, and JSON settings are walked one key at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;
using ElreRo.Common;
using ElreRo.Common.Extensions;
using ElreRo.Common.Helpers;
using System.Security.Principal;

namespace ElreRo.Hub.Browsers
{
    public abstract class Base
    {
        protected string _currentuser;
        /// <summary>
        /// Worked out again on every read by translating the account name into a
        /// SecurityIdentifier. NTAccount.Translate throws when the account can't be mapped.
        /// </summary>
        protected string _userSid => new NTAccount(_currentuser).Translate(typeof(SecurityIdentifier)).Value;

        protected void Kill(string appName)
        {
            // Kills every process with that name inside Retryer.Retry. The second lambda gets the
            // error and throws it again, wrapped in an ApplicationException that names the app.
            Retryer.Retry(() => {
                Process.GetProcessesByName(appName).ForEach(p =>
                {
                    p.Kill();
                });
            },
            (ex) => {
                    throw new ApplicationException($"Base(browser).Kill Can't kill {appName} tryed", ex);
            });
        }
        protected static bool IsOpened(string appName) {
            return Process.GetProcessesByName(appName).Any();
        }

        /// <summary>
        /// Goes down path one key at a time and stops at the first missing key, so the result is
        /// null. An empty path returns jToken itself. Any indexing error also gives null. Example:
        /// path "a","b" on {"a":{"c":1}} gives null.
        /// </summary>
        protected JToken GetJsonObject(JObject jToken, params string[] path)
        {
            try
            {
                if (jToken == null) return null;
                JToken result = jToken;
                foreach (var item in path)
                {
                    result = result[item];
                    if (result == null) break;
                }
                return result;
            }
            catch { return null; }
        }

    }
}
