using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElreRo.Common.Entities;
using ElreRo.Common.Extensions;

namespace ElreRo.Common.CCDB
{
    /// <summary>
    /// The browser data (CCDB) as the services send it and as ccdb.json in the data folder keeps it:
    /// {"extensions":[{"Id":"...","Name":"..."}],"notifications":["host", ...]}.
    /// </summary>
    class CcdbData
    {
        public List<BrowserExtensionModel> Extensions { get; set; } = new List<BrowserExtensionModel>();
        public List<string> Notifications { get; set; } = new List<string>();

        internal static string FilePath => Path.Combine(Constants.DataPath, "ccdb.json");
    }

    public class Updater
    {
        /// <summary>
        /// Fetches the browser data from the services and replaces the local file with it. An
        /// unreachable service or an unreadable answer keeps the current file; returns whether it was
        /// replaced.
        /// </summary>
        public bool Update()
        {
            var data = new WebClient().GetJson<CcdbData>("/ccdb");
            if (data == null)
            {
                FileLogger.Log(LogType.FILE, "CCDB.Updater no browser data, keeping the current file");
                return false;
            }
            Directory.CreateDirectory(Constants.DataPath);
            var temp = CcdbData.FilePath + ".new";
            File.WriteAllText(temp, data.JsonSerialize());
            File.Delete(CcdbData.FilePath);
            File.Move(temp, CcdbData.FilePath);
            FileLogger.Log(LogType.FILE, $"CCDB.Updater saved extensions:{data.Extensions?.Count} notifications:{data.Notifications?.Count}");
            return true;
        }
    }

    /// <summary>
    /// Reads the browser data that Updater saved; a missing or unreadable file reads as empty.
    /// </summary>
    public class Reader
    {
        /// <summary>
        /// Malicious extensions by id (ids compare case-insensitively).
        /// </summary>
        public Dictionary<string, BrowserExtensionModel> GetChromeExtensions()
        {
            var result = new Dictionary<string, BrowserExtensionModel>(StringComparer.OrdinalIgnoreCase);
            foreach (var extension in Load().Extensions?.Where(e => !string.IsNullOrWhiteSpace(e?.Id)) ?? Enumerable.Empty<BrowserExtensionModel>())
            {
                result[extension.Id.Trim()] = extension;
            }
            return result;
        }

        /// <summary>
        /// Malicious notification hosts, lower-case; the callers match them as host suffixes, so
        /// blank entries are dropped.
        /// </summary>
        public ParallelQuery<string> GetBrowserNotifications()
        {
            return (Load().Notifications ?? new List<string>())
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .Select(h => h.Trim().ToLowerInvariant())
                .Distinct()
                .ToList()
                .AsParallel();
        }

        static CcdbData Load()
        {
            return TryCatch.Exec(() => File.Exists(CcdbData.FilePath)
                ? File.ReadAllText(CcdbData.FilePath).JsonDeserialize<CcdbData>() ?? new CcdbData()
                : new CcdbData(),
                ex =>
                {
                    FileLogger.Log(LogType.FILE, $"CCDB.Reader unreadable {CcdbData.FilePath}:{ex.Message}");
                    return new CcdbData();
                });
        }
    }
}
