using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using ElreRo.Common.Entities;

namespace ElreRo.Common.Database
{
    /// <summary>
    /// The hub's SQLite database (hub.db in the data folder): settings, scan history and the
    /// local and remote whitelist. Settings and history rows hold their model as JSON.
    /// </summary>
    public class DbClient
    {
        static readonly Lazy<DbClient> _instance = new Lazy<DbClient>(() => new DbClient());
        public static DbClient Instance => _instance.Value;

        readonly object _lock = new object();
        readonly string _connectionString;
        Action _settingsChangedAction;
        List<WhiteListItem> _localWhiteList;
        List<string> _remoteWhiteList;

        DbClient()
        {
            Directory.CreateDirectory(Constants.DataPath);
            _connectionString = $"Data Source={Path.Combine(Constants.DataPath, "hub.db")};Enlist=False";
            Execute(@"CREATE TABLE IF NOT EXISTS Settings (Id INTEGER PRIMARY KEY, Json TEXT NOT NULL);
                      CREATE TABLE IF NOT EXISTS History (Id INTEGER PRIMARY KEY AUTOINCREMENT, ScanDate TEXT, Json TEXT NOT NULL);
                      CREATE TABLE IF NOT EXISTS WhiteList (Id TEXT PRIMARY KEY, Path TEXT NOT NULL, Remote INTEGER NOT NULL);");
        }

        T Use<T>(Func<SQLiteConnection, T> work)
        {
            lock (_lock)
            {
                using (var connection = new SQLiteConnection(_connectionString))
                {
                    connection.Open();
                    return work(connection);
                }
            }
        }

        int Execute(string sql, params object[] values)
        {
            return Use(c => Command(c, sql, values).ExecuteNonQuery());
        }

        static SQLiteCommand Command(SQLiteConnection connection, string sql, object[] values)
        {
            var command = new SQLiteCommand(sql, connection);
            for (var i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            return command;
        }

        List<string[]> Query(string sql, params object[] values)
        {
            return Use(c =>
            {
                var rows = new List<string[]>();
                using (var reader = Command(c, sql, values).ExecuteReader())
                    while (reader.Read())
                        rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i))).ToArray());
                return rows;
            });
        }

        public void SetSettingsChangedAction(Action action)
        {
            _settingsChangedAction = action;
        }

        public SettingsModel GetSettings()
        {
            var json = Query("SELECT Json FROM Settings WHERE Id = 1").FirstOrDefault()?[0];
            return json == null ? new SettingsModel() : Serializer.JsonDeserialize<SettingsModel>(json);
        }

        /// <summary>
        /// Stores the settings and then runs the settings-changed action; false when nothing was
        /// stored.
        /// </summary>
        public bool SaveSettings(SettingsModel settings)
        {
            if (settings == null)
                return false;
            var saved = Execute("INSERT OR REPLACE INTO Settings (Id, Json) VALUES (1, @p0)", Serializer.JsonSerialize(settings)) > 0;
            if (saved)
                _settingsChangedAction?.Invoke();
            return saved;
        }

        /// <summary>
        /// The latest history entry, or an empty one before the first scan.
        /// </summary>
        public HistoryModel GetHistory()
        {
            var json = Query("SELECT Json FROM History ORDER BY Id DESC LIMIT 1").FirstOrDefault()?[0];
            return json == null ? new HistoryModel() : Serializer.JsonDeserialize<HistoryModel>(json);
        }

        public List<HistoryModel> GetHistoryList()
        {
            return Query("SELECT Json FROM History ORDER BY Id DESC").Select(r => Serializer.JsonDeserialize<HistoryModel>(r[0])).ToList();
        }

        /// <summary>
        /// A history of the same scan date as the latest entry replaces it; another date adds a
        /// new entry.
        /// </summary>
        public void UpdateHistory(HistoryModel history)
        {
            var date = history.ScanDate?.ToString("o") ?? "";
            var latest = Query("SELECT Id, ScanDate FROM History ORDER BY Id DESC LIMIT 1").FirstOrDefault();
            if (latest != null && latest[1] == date)
                Execute("UPDATE History SET Json = @p0 WHERE Id = @p1", Serializer.JsonSerialize(history), long.Parse(latest[0]));
            else
                Execute("INSERT INTO History (ScanDate, Json) VALUES (@p0, @p1)", date, Serializer.JsonSerialize(history));
        }

        public HashSet<WhiteListItem> GetWhiteList()
        {
            return new HashSet<WhiteListItem>(Query("SELECT Id, Path FROM WhiteList WHERE Remote = 0")
                .Select(r => new WhiteListItem { Id = r[0], Path = r[1] }));
        }

        /// <summary>
        /// Items without an id get a new one.
        /// </summary>
        public void AddToWhiteList(HashSet<WhiteListItem> items)
        {
            foreach (var item in items)
            {
                if (string.IsNullOrEmpty(item.Id))
                    item.Id = Guid.NewGuid().ToString();
                Execute("INSERT OR REPLACE INTO WhiteList (Id, Path, Remote) VALUES (@p0, @p1, 0)", item.Id, item.Path);
            }
        }

        /// <summary>
        /// Removes each item by its id, or by its path when it has none.
        /// </summary>
        public void RemoveFromWhiteList(HashSet<WhiteListItem> items)
        {
            foreach (var item in items)
                Execute("DELETE FROM WhiteList WHERE Remote = 0 AND (Id = @p0 OR (@p0 IS NULL AND Path = @p1))", string.IsNullOrEmpty(item.Id) ? null : item.Id, item.Path);
        }

        /// <summary>
        /// Replaces the remote whitelist with the one the web services serve; kept as it is when
        /// they cannot be reached.
        /// </summary>
        public void RenewRemoteWhiteList()
        {
            var paths = new WebClient().GetRemoteWhiteList();
            if (paths == null)
                return;
            Execute("DELETE FROM WhiteList WHERE Remote = 1");
            foreach (var path in paths.Distinct())
                Execute("INSERT INTO WhiteList (Id, Path, Remote) VALUES (@p0, @p1, 1)", Guid.NewGuid().ToString(), path);
        }

        /// <summary>
        /// Reloads the whitelists that the engine's checks read.
        /// </summary>
        public void Update()
        {
            var local = GetWhiteList().ToList();
            var remote = Query("SELECT Path FROM WhiteList WHERE Remote = 1").Select(r => r[0]).ToList();
            lock (_lock)
            {
                _localWhiteList = local;
                _remoteWhiteList = remote;
            }
        }

        public bool IsWhiteListed(string path, bool remote)
        {
            lock (_lock)
                return IsWhiteListedNoLock(path, remote);
        }

        /// <summary>
        /// A path is whitelisted when it equals a listed path or lies under a listed folder; the
        /// remote flag picks the list served by the web services.
        /// </summary>
        public bool IsWhiteListedNoLock(string path, bool remote)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            if (_localWhiteList == null)
                Update();
            var list = remote ? _remoteWhiteList : _localWhiteList.Select(i => i.Path).ToList();
            return list.Any(listed => !string.IsNullOrEmpty(listed) && (path.Equals(listed, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(listed.TrimEnd('/', '\\') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));
        }
    }
}
