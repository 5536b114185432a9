/*
 * Finds and removes Edge notification permissions for blocklisted domains by editing the
 * Preferences JSON, in the same way as the Chrome class. It reads only the profile's notification
 * content-setting exceptions. GetMaliciosEntries parses the file into _JsonDoc and groups the
 * matching properties by host, and FindMalicious returns those hosts. RemoveMalicious closes Edge,
 * parses the file again, detaches the grouped properties from _JsonDoc and writes the document
 * back.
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
    public class EdgeNotifications : EdgeBase, INotifications<string>
    {
        /// <summary>
        /// Holds the last parsed document. It is null after a failed parse, and RemoveMalicious
        /// then declines to write.
        /// </summary>
        private JObject _JsonDoc;
        private ParallelQuery<string> _maliciousDomains;

        public EdgeNotifications(string currentUser)
        {
            _currentuser = currentUser;
            _maliciousDomains = new Reader().GetBrowserNotifications();
            FileLogger.Log(LogType.INF, $"EdgeNotifications  _maliciousDomains.count:{_maliciousDomains.LongCount()}");
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public IEnumerable<string> FindMalicious()
        {
            if (string.IsNullOrEmpty(_currentuser))
                return new List<string>();
            return GetMaliciosEntries().Select(m => m.Host);
        }

        public bool RemoveMalicious(IEnumerable<string> maliciousDomains)
        {
            // Returns true without touching Edge when the file is missing or no domains are given.
            if (!File.Exists(_preferencesPath) || !maliciousDomains.Any())
                return true;
            KillEdge();

            // The file is parsed fresh after the kill. The JProperty nodes in the returned entries
            // belong to this _JsonDoc, and that is the document that gets saved.
            var entries = GetMaliciosEntries();
            // A preferences file that could not be read is left as it is.
            if (_JsonDoc == null)
                return false;
            maliciousDomains.ForEach(d =>
            {
                // Hosts are matched ignoring case; Remove detaches each node from its parent in
                // _JsonDoc.
                entries.Where(e => e.Host.Equals(d, StringComparison.InvariantCultureIgnoreCase)).ForEach(e =>
                {
                    e.JsonItems.ForEach(j => j.Remove());
                });
            });

            // Edge is closed again before writing, so it cannot replace the cleaned file. A failed
            // save is tracked, and false is returned.
            var saved = true;
            Retryer.Retry(() =>
            {
                KillEdge();
                File.WriteAllText(_preferencesPath, JsonConvert.SerializeObject(_JsonDoc));
            }, ex =>
            {
                saved = false;
                AppCenterHelper.TrackError("EdgeNotifications.RemoveMalicious failed(retried) to save cleaned json file ", ex);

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
                // A top-level value that is not a JSON object gives null here rather than an
                // exception.
                _JsonDoc = JsonConvert.DeserializeObject(File.ReadAllText(_preferencesPath)) as JObject;
            }
            catch (Exception ex)
            {
                AppCenterHelper.TrackError("EdgeNotifications.GetMaliciosEntries failed to parse preferences", ex);
                _JsonDoc = null;
                return result;
            }
            var exceptions = GetJsonObject(_JsonDoc, "profile", "content_settings", "exceptions", "notifications");
            if (exceptions != null)
            {
                foreach (JToken notification in exceptions)
                {
                    // Each item runs in its own TryCatch.Exec, so one failing item, such as a
                    // child that cannot be cast to JProperty, is logged without stopping the scan.
                    TryCatch.Exec(() =>
                    {
                        string name = ((JProperty)notification).Name;
                        name = name.Split(new char[] { ',' })[0];
                        var host = GetMaliciousHost(name);
                        FileLogger.Log(LogType.INF, "EdgeNotifications  GetMaliciosEntries!:" + name);
                        if (!String.IsNullOrEmpty(host))
                        {
                            AddMaliciousEntry(result, host, (JProperty)notification);
                        }
                    }, ex =>
                    {
                        FileLogger.Log(LogType.CCC, $"EdgeNotifications  GetMaliciosEntries! exception:{ex}");
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Merges properties for the same host, ignoring case, into one entry.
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
        /// For an absolute URI the Host is matched and returned. Text that the Uri constructor
        /// rejects, like "a.example", is matched whole and returned as it is. No match, or any
        /// error, gives an empty string.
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
        /// Suffix match on the host at a dot: "push.a.example" matches "a.example", "pusha.example" does not.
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
}
