/*
 * Finds and removes Chrome notification permissions for sites on a blocklist of domains that the
 * constructor loads once. GetMaliciosEntries parses the Preferences JSON into _JsonDoc. It then
 * collects, per matching host, the JSON properties from the push-messaging app map and from the
 * notification content-setting exceptions. FindMalicious reports those hosts. RemoveMalicious
 * closes Chrome, parses the file again, detaches the selected properties from _JsonDoc and writes
 * the whole document back, so the parse has to happen after the kill and before the write.
 */
using ElreRo.Common;
using ElreRo.Common.CCDB;
using ElreRo.Common.Extensions;
using ElreRo.Common.Helpers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Permissions;

namespace ElreRo.Hub.Browsers.Notifications
{
    public class ChromeNotifications : ChromeBase, INotifications<string>
    {
        /// <summary>
        /// Holds the parsed Preferences document. Every GetMaliciosEntries call replaces it, and a
        /// failed parse sets it to null. RemoveMalicious edits and saves it.
        /// </summary>
        private JObject _JsonDoc;
        /// <summary>
        /// Holds the blocklisted domains; LongCount in the constructor enumerates the whole query
        /// only to log its size.
        /// </summary>
        private ParallelQuery<string> _maliciousDomains;

        public ChromeNotifications(string currentUser)
        {
            _currentuser = currentUser;
            _maliciousDomains = new Reader().GetBrowserNotifications();
            FileLogger.Log(LogType.INF, $"ChromeNotifications  _maliciousDomains.count:{_maliciousDomains.LongCount()}");
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public IEnumerable<string> FindMalicious()
        {
            if (string.IsNullOrEmpty(_currentuser))
                return new List<string>();
            return GetMaliciosEntries().Select(m => m.Host);
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public bool RemoveMalicious(IEnumerable<string> maliciousDomains)
        {
            // Having nothing to do counts as success: a missing file or an empty domain list
            // returns true without closing Chrome.
            if (!File.Exists(_preferencesPath) || !maliciousDomains.Any())
                return true;
            KillChrome();

            // The file is parsed fresh here because the JProperty nodes in these entries must
            // belong to the same _JsonDoc that is serialized below.
            var entries = GetMaliciosEntries();
            // A preferences file that could not be read is left as it is.
            if (_JsonDoc == null)
                return false;
            maliciousDomains.ForEach(d =>
            {
                // Domains are matched to entry hosts ignoring case. Each JProperty.Remove detaches
                // that setting from its parent object in _JsonDoc, so the serialized output leaves
                // it out. A domain with no entry removes nothing.
                entries.Where(e => e.Host.Equals(d, StringComparison.InvariantCultureIgnoreCase)).ForEach(e =>
                {
                    e.JsonItems.ForEach(j => j.Remove());
                });
            });

            // Chrome is closed again right before the write, so a browser started since the first
            // kill cannot overwrite the cleaned file. A failed save is tracked, and the method
            // returns false.
            var saved = true;
            Retryer.Retry(() =>
            {
                KillChrome();
                File.WriteAllText(_preferencesPath, JsonConvert.SerializeObject(_JsonDoc));
            }, ex =>
            {
                saved = false;
                AppCenterHelper.TrackError("ChromeNotifications.RemoveMalicious failed(retried) to save cleaned json file ", ex);

            }, 0);

            return saved;
        }

        private IEnumerable<MaliciosEntryChrome> GetMaliciosEntries()
        {
            var result = new List<MaliciosEntryChrome>();
            if (!File.Exists(_preferencesPath))
            {
                return result;
            }
            try
            {
                // The as-cast leaves _JsonDoc null, without throwing, when the top-level JSON
                // value is not an object.
                _JsonDoc = JsonConvert.DeserializeObject(File.ReadAllText(_preferencesPath)) as JObject;
            }
            catch (Exception ex)
            {
                AppCenterHelper.TrackError("ChromeNotifications.GetMaliciosEntries failed to parse preferences", ex);
                _JsonDoc = null;
                return result;
            }
            // In the push-messaging app map the property's value, not its key, is checked against
            // the blocklist.
            var gcm = GetJsonObject(_JsonDoc, "gcm", "push_messaging_application_id_map");
            if (gcm != null)
            {
                foreach (JToken msgApp in gcm)
                {

                    // Each property is checked inside its own TryCatch.Exec, so one failing item,
                    // such as a child that cannot be cast to JProperty, is logged and the loop
                    // goes on.
                    TryCatch.Exec(() =>
                   {
                       var host = GetMaliciousHost(((JProperty)msgApp).Value.ToString());
                       FileLogger.Log(LogType.INF, "ChromeNotifications  GetMaliciosEntries:" + ((JProperty)msgApp).Value.ToString());
                       if (!String.IsNullOrEmpty(host))
                       {
                           AddMaliciousEntry(result, host, (JProperty)msgApp);
                       }
                   }, ex =>
                   {
                       FileLogger.Log(LogType.CCC, $"ChromeNotifications  GetMaliciosEntries exception:{ex}");
                   });
                }
            }
            var exceptions = GetJsonObject(_JsonDoc, "profile", "content_settings", "exceptions", "notifications");
            if (exceptions != null)
            {
                foreach (JToken notification in exceptions)
                {
                    TryCatch.Exec(() =>
                    {
                        string name = ((JProperty)notification).Name;
                        name = name.Split(new char[] { ',' })[0];
                        var host = GetMaliciousHost(name);
                        FileLogger.Log(LogType.INF, "ChromeNotifications  GetMaliciosEntries!:" + name);
                        if (!String.IsNullOrEmpty(host))
                        {
                            AddMaliciousEntry(result, host, (JProperty)notification);
                        }
                    }, ex =>
                   {
                       FileLogger.Log(LogType.CCC, $"ChromeNotifications  GetMaliciosEntries! exception:{ex}");
                   });
                }
            }
            return result;
        }

        /// <summary>
        /// Groups properties by host, ignoring case. A property for "PUSH.a.example" that follows
        /// one for "push.a.example" joins the existing entry, so one host holds every node that
        /// must go for it.
        /// </summary>
        private void AddMaliciousEntry(List<MaliciosEntryChrome> entries, string host, JProperty jProperty)
        {
            var entry = entries.FirstOrDefault(e => e.Host.Equals(host, StringComparison.InvariantCultureIgnoreCase));
            if (entry == null)
            {
                entries.Add(new MaliciosEntryChrome() { Host = host, JsonItems = new List<JProperty>() { jProperty } });
                return;
            }
            entry.JsonItems.Add(jProperty);
        }

        /// <summary>
        /// Returns the matching Host for an absolute URI, or the whole text when the Uri
        /// constructor rejects it (as with "a.example") but the text still matches. No match, or
        /// any error, gives an empty string.
        /// </summary>
        private string GetMaliciousHost(string text)
        {
            return TryCatch.Exec<string>(() =>
            {
                try
                {
                    var uri = new Uri(text);
                    return IsUrlMalicious(uri) ? uri.Host : string.Empty;
                }
                catch
                {
                    return IsUrlMalicious(text) ? text : string.Empty;
                }
            }, ex => string.Empty);
        }
        /// <summary>
        /// This is a suffix match at a dot. The host "push.a.example" matches the listed domain
        /// "a.example", and "pusha.example" does not.
        /// </summary>
        private bool IsUrlMalicious(Uri uri)
        {
            return (_maliciousDomains.FirstOrDefault(d => uri.Host.Equals(d) || uri.Host.EndsWith("." + d)) != null);
        }
        private bool IsUrlMalicious(string uri)
        {
            return (_maliciousDomains.FirstOrDefault(d => uri.Equals(d) || uri.EndsWith("." + d)) != null);
        }
    }
    class MaliciosEntryBase
    {
        public string Host { get; set; }
    }

    /// <summary>
    /// Pairs a blocklisted host with the Preferences JSON properties that refer to it; removing
    /// those properties edits _JsonDoc directly.
    /// </summary>
    class MaliciosEntryChrome : MaliciosEntryBase
    {
        public List<JProperty> JsonItems { get; set; }
    }
}
