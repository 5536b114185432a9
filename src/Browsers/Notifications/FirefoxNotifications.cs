/*
 * Finds and removes Firefox site permissions whose origin is on a blocklist that the constructor
 * loads once, working on the SQLite databases listed in _permissionsPath. Each database is scanned
 * by reading origin and id from its moz_perms table, and the matching rows are grouped by host
 * with their ids. FindMalicious merges the hosts from all databases. RemoveMalicious closes
 * Firefox and then cleans each database separately, deleting the matching rows by id.
 */
using ElreRo.Common;
using ElreRo.Common.CCDB;
using ElreRo.Common.Extensions;
using ElreRo.Common.Helpers;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Security.Permissions;

namespace ElreRo.Hub.Browsers.Notifications
{
    public class FirefoxNotifications : FirefoxBase, INotifications<string>
    {
        /// <summary>
        /// Holds the blocklisted domains; LongCount enumerates them in full only to log the count.
        /// </summary>
        private ParallelQuery<string> _maliciousDomains;

        public FirefoxNotifications(string currentUser)
        {
            _currentuser = currentUser;
            _maliciousDomains = new Reader().GetBrowserNotifications();
            FileLogger.Log(LogType.INF, $"FirefoxNotifications  _maliciousDomains.count:{_maliciousDomains.LongCount()}");
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public IEnumerable<string> FindMalicious()
        {
            return TryCatch.Exec<IEnumerable<string>>(() =>
            {
                if (string.IsNullOrEmpty(_currentuser))
                    return new List<string>();
                return GetMaliciosEntries().Select(m => m.Host);
            });
        }

        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public bool RemoveMalicious(IEnumerable<string> maliciousDomains)
        {
            // Returns true without doing anything when there is no user, no permission database or
            // no domain to remove.
            if (string.IsNullOrEmpty(_currentuser)
                || !_permissionsPath.Any()
                || !maliciousDomains.Any())
                return true;

            // The empty handler ignores a failure to close Firefox, and cleaning goes ahead
            // anyway.
            Retryer.Retry(() =>
            {
                KillFireFox();
            }, ex =>
            {
            }, 0);

            _permissionsPath.ForEach(p =>
            {
                CleanProfile(p, maliciousDomains);
            });
            // Returns true on every path that returns, whether or not any rows were deleted.
            return true;
        }

        private void CleanProfile(string dbPath, IEnumerable<string> maliciousDomains)
        {
            // Entries are built from this database alone because moz_perms ids identify rows only
            // within one file. The merged list from GetMaliciosEntries() would mix ids from
            // different profiles.
            var entries = new List<MaliciosEntryFirefox>();
            GetMaliciosEntries(entries, dbPath);
            // Keeps only the hosts named in maliciousDomains, ignoring case; if none match, the
            // database is not opened for deleting.
            var selected = entries.Where(m => maliciousDomains.Contains(m.Host, StringComparer.InvariantCultureIgnoreCase)).ToList();
            if (!selected.Any())
                return;

            const string tableName = "moz_perms";
            if (!CheckDbTableExists(dbPath, tableName))
                return;

            // Enlist=False here and below: under Mono the WCF transport leaves an ambient
            // transaction on its threads, which would keep these changes uncommitted.
            using (var sqLiteConn = new SQLiteConnection("URI=file:" + dbPath + ";Enlist=False"))
            {
                sqLiteConn.Open();
                // For a host with ids 3 and 7 the command becomes DELETE FROM moz_perms WHERE id
                // in (3,7);
                var ids = selected.SelectMany(m => m.Ids);
                using (var sqLiteCommand = new SQLiteCommand($"DELETE FROM {tableName} WHERE id in ({String.Join(",", ids)});", sqLiteConn))
                {
                    sqLiteCommand.ExecuteNonQuery();
                }
            }

        }

        /// <summary>
        /// Scans every database into one list, so a host found in two profiles becomes a single
        /// entry. Any exception ends the scan and returns what was gathered so far.
        /// </summary>
        private IEnumerable<MaliciosEntryFirefox> GetMaliciosEntries()
        {
            var result = new List<MaliciosEntryFirefox>();
            try
            {
                if (!_permissionsPath.Any())
                {
                    return result;
                }
                _permissionsPath.ForEach(p =>
                {
                    GetMaliciosEntries(result, p);
                });
            }
            catch
            { }


            return result;
        }

        /// <summary>
        /// Adds the matches from one database to the caller's list. The table check, connection and
        /// read all run inside TryCatch.Exec, whose handler logs the error, so an unreadable
        /// database adds only the rows read before the failure.
        /// </summary>
        private void GetMaliciosEntries(List<MaliciosEntryFirefox> entries, string dbPath)
        {
            TryCatch.Exec(() =>
            {
                const string tableName = "moz_perms";
                if (!CheckDbTableExists(dbPath, tableName))
                    return;
                using (var sqLiteConn = new SQLiteConnection("URI=file:" + dbPath + ";Enlist=False"))
                {
                    sqLiteConn.Open();
                    using (var command = new SQLiteCommand($"SELECT origin, id FROM {tableName}; ", sqLiteConn))
                    {
                        using (var dataReader = command.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                var origin = dataReader.GetString(0);
                                var host = GetMaliciousHost(origin);
                                if (!String.IsNullOrEmpty(host))
                                {
                                    var id = dataReader.GetInt64(1);
                                    AddMaliciousEntry(entries, host, id);
                                }
                            }
                            return;
                        }
                    }
                }
            }, ex =>
            {
                FileLogger.Log(LogType.INF, $"FirefoxNotifications  GetMaliciosEntries! error:{ex}");
            });
        }


        /// <summary>
        /// Looks the table up in sqlite_master with a bound parameter; any failure to open or query
        /// the file gives false.
        /// </summary>
        private bool CheckDbTableExists(string dbPath, string tableName)
        {
            return TryCatch.Exec(() =>
            {
                using (var sqLiteConn = new SQLiteConnection("URI=file:" + dbPath + ";Enlist=False"))
                {
                    sqLiteConn.Open();
                    using (var command = new SQLiteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name=@name; ", sqLiteConn))
                    {
                        command.Parameters.AddWithValue("@name", tableName);
                        using (var dataReader = command.ExecuteReader())
                        {
                            return dataReader.HasRows;
                        }
                    }
                }
            }, ex => false);
        }

        /// <summary>
        /// Groups row ids by host, ignoring case, so all the rows for one host are deleted
        /// together.
        /// </summary>
        private void AddMaliciousEntry(List<MaliciosEntryFirefox> entries, string host, long id)
        {
            var entry = entries.FirstOrDefault(e => e.Host.Equals(host, StringComparison.InvariantCultureIgnoreCase));
            if (entry == null)
            {
                entries.Add(new MaliciosEntryFirefox() { Host = host, Ids = new List<long>() { id } });
                return;
            }
            entry.Ids.Add(id);
        }

        /// <summary>
        /// For an absolute URI the Host is matched and returned. Other text, like "a.example", is
        /// matched whole. No match, or any error, gives an empty string.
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
        /// Suffix match at a dot: "push.a.example" matches "a.example", "pusha.example" does not.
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


    /// <summary>
    /// Pairs a blocklisted host with the moz_perms row ids found for it.
    /// </summary>
    class MaliciosEntryFirefox : MaliciosEntryBase
    {
        public List<long> Ids { get; set; }
    }

}
