/*
 * Models that are stored as JSON and exchanged between components: settings, scheduled and
 * on-demand scans, scan history, threats, quarantine records and small notices. SettingsModel
 * decides how real-time and web protection must react when new settings replace old ones.
 * OnDemandModel fills default paths and advances its schedule. ScanedItem and QuarFile parse the
 * engine's pipe-separated text, and ScanedItem defines when two threats count as the same one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElreRo.Common.Comunication.Enums;
using ElreRo.Common.Enums;
using ElreRo.Common.Extensions;

namespace ElreRo.Common.Entities
{
    public class SettingsModel
    {
        public string SDK { get; set; }
        public string ARW { get; set; }
        public string URL { get; set; }
        public string DCI { get; set; }
        public string License { get; set; }
        public AppStatus AppStatus { get; set; }
        public DateTime? TrialUntil { get; set; }
        public bool NotifyTrialExpired { get; set; }
        public DateTime? LastKeysUpdate { get; set; }
        public string SrcId { get; set; }
        public bool? SendAnonymousInfo { get; set; }
        public bool? LaunchAtStart { get; set; }
        public bool CheckForAppUpdates { get; set; }
        public DateTime? LastAppUpdateCheck { get; set; }
        public bool Restart { get; set; }
        public bool GameMode { get; set; }
        public bool SmartScan { get; set; }
        public bool ScanArchives { get; set; }
        public bool ScanEmails { get; set; }
        public bool DeepScan { get; set; }
        public bool ScanCookies { get; set; }
        public bool ScanRegistry { get; set; }
        public bool ScanProcesses { get; set; }
        public bool EnableScanActions { get; set; }
        public int ScanAction { get; set; }
        public bool RealTimeScanEnabled { get; set; }
        public DateTime? RealTimePausedTill { get; set; }
        public Guid RealTimeScanChangeHash { get; set; }
        public bool AntiRansomwareEnabled { get; set; }
        /// <summary>
        /// RtChange calls SequenceEqual on both path lists, which throws if either list is null.
        /// The initializers keep the lists non-null when they are absent from the JSON.
        /// </summary>
        public List<string> ProtectedPaths { get; set; } = new List<string>();
        public List<string> TrustedPaths { get; set; } = new List<string>();
        public bool WebProtectionEnabled { get; set; }
        public bool WebProtectionProtectEmails { get; set; }
        public bool ScheduledScanEnabled { get; set; }
        public OnDemandModel ScheduledScan { get; set; } = new OnDemandModel();
        public string EnginePath { get; set; }
        public UpdateType AppUpdateType { get; set; }

        /// <summary>
        /// Premium features are the paid state only.
        /// </summary>
        public bool IsPremiumFeaturesAvailable()
        {
            // Any status other than Premium, including a trial, gives false.
            return AppStatus == AppStatus.Premium;
        }

        /// <summary>
        /// How real time must react to these settings, compared with the previous ones.
        /// </summary>
        public RtChangeType RtChange(SettingsModel old)
        {
            // Checks run in order and the first difference decides. A null old value gives
            // Restart. Toggling real time together with an SDK change gives Simple, not Restart. A
            // pause change together with a path change gives Pause.
            if (old == null)
                return RtChangeType.Restart;
            if (RealTimeScanEnabled != old.RealTimeScanEnabled)
                return RtChangeType.Simple;
            if (RealTimePausedTill != old.RealTimePausedTill)
                return RtChangeType.Pause;
            // Paths are compared in order and with case-sensitive equality. The same paths in a
            // new order, or with different letter case, therefore count as a change and give
            // Restart.
            if (SDK != old.SDK || ARW != old.ARW || AppStatus != old.AppStatus || SmartScan != old.SmartScan
                || ScanEmails != old.ScanEmails || DeepScan != old.DeepScan || ScanAction != old.ScanAction
                || EnableScanActions != old.EnableScanActions || AntiRansomwareEnabled != old.AntiRansomwareEnabled
                || !ProtectedPaths.SequenceEqual(old.ProtectedPaths) || !TrustedPaths.SequenceEqual(old.TrustedPaths))
                return RtChangeType.Restart;
            // Fields not listed above, such as ScanArchives, ScanCookies or GameMode, leave real
            // time untouched.
            return RtChangeType.NoChange;
        }

        public WebChangeType WebChange(SettingsModel old)
        {
            // There is no partial level: a null old value or any difference in these seven fields
            // restarts web protection.
            if (old == null || WebProtectionEnabled != old.WebProtectionEnabled || WebProtectionProtectEmails != old.WebProtectionProtectEmails
                || DCI != old.DCI || URL != old.URL || SDK != old.SDK || AppStatus != old.AppStatus)
                return WebChangeType.Restart;
            return WebChangeType.None;
        }
    }

    public class OnDemandModel
    {
        public List<string> Paths { get; set; } = new List<string>();
        public string UserName { get; set; }
        public OndemandScanType ScanType { get; set; }
        public bool Scheduled { get; set; }
        public float Progress { get; set; }
        public ScheduledScanFrequency Frequency { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime LastScanDate { get; set; }

        /// <summary>
        /// Fills the paths that the scan type implies when none were given.
        /// </summary>
        public void AddPaths()
        {
            // Paths that were given are kept as they are, and a custom scan with no paths stays
            // empty.
            if (Paths.Any() || ScanType == OndemandScanType.Custom)
                return;
            // The "<System>" entry comes first for every non-custom type.
            Paths.Add("<System>");
            if (ScanType == OndemandScanType.Quick)
                Paths.Add(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            else
                Paths.AddRange(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed).Select(d => d.RootDirectory.FullName));
        }

        /// <summary>
        /// Moves StartDate past now by the frequency; ONCE and NEVER keep it.
        /// </summary>
        public void SetNextStartDate()
        {
            Func<DateTime, DateTime> next;
            switch (Frequency)
            {
                case ScheduledScanFrequency.DAILY: next = d => d.AddDays(1); break;
                case ScheduledScanFrequency.WEEKLY: next = d => d.AddDays(7); break;
                case ScheduledScanFrequency.MONTHLY: next = d => d.AddMonths(1); break;
                // ONCE, NEVER and any other value leave StartDate unchanged.
                default: return;
            }
            // The loop steps until StartDate is strictly after now, so missed periods are skipped
            // and the time of day is kept. Example: weekly, 17 days late, gives three steps,
            // ending 4 days ahead. Monthly steps from Jan 31 land on Feb 28 or 29, and later steps
            // keep that day.
            while (StartDate <= DateTime.Now)
                StartDate = next(StartDate);
        }
    }

    public class HistoryModel
    {
        public DateTime? ScanDate { get; set; }
        public long ThreatsFound { get; set; }
        public long TotalThreatsFound { get; set; }
        public long ScannedOnLastScan { get; set; }
        public HashSet<ScanedItem> ThreatsOnLastScan { get; set; } = new HashSet<ScanedItem>();
        public TimeSpan DurationLastScan { get; set; }
        public bool ScheduledScan { get; set; }
        public OndemandScanType ScanType { get; set; }
        public List<string> Paths { get; set; } = new List<string>();
        public bool StartOverLastScan { get; set; }

        /// <summary>
        /// Items waiting for a reboot to be deleted count as deleted once their file is gone.
        /// Returns whether any item changed.
        /// </summary>
        public bool RecheckReboot()
        {
            var changed = false;
            // Only items whose status passes IsRebootType are checked. MainPath is used unless it
            // is null. Changing Status while enumerating is fine, because the hash does not use
            // Status.
            foreach (var item in ThreatsOnLastScan.Where(i => i.Status.IsRebootType() && !File.Exists(i.MainPath ?? i.Path)))
            {
                item.Status = StatusType.Deleted;
                item.Resolved = true;
                changed = true;
            }
            // Callers can use the result to decide whether the history must be stored again.
            return changed;
        }
    }

    public class ScanedItem
    {
        public int Id { get; set; }
        public int ScannerId { get; set; }
        public string Path { get; set; }
        public string MainPath { get; set; }
        public string FileName { get; set; }
        public string ThreatName { get; set; }
        public ThreatType ThreatType { get; set; }
        public TypeType Type { get; set; }
        public Browser Browser { get; set; }
        public StatusType Status { get; set; }
        public StatusType EngineStatus { get; set; }
        public QuarStatus QuarStatus { get; set; }
        public bool Resolved { get; set; }
        public bool Selected { get; set; }
        public string RegistryPath { get; set; }
        public string RegistryKey { get; set; }

        /// <summary>
        /// The same threat: same kind, browser, path, name and file, letter case aside.
        /// </summary>
        public bool IsEqual(ScanedItem other)
        {
            // Id, ScannerId, Status, MainPath and the registry fields are ignored. The same threat
            // found by different scans therefore compares equal.
            return other != null && Type == other.Type && Browser == other.Browser
                && string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase)
                && string.Equals(ThreatName, other.ThreatName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(FileName, other.FileName, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj) => IsEqual(obj as ScanedItem);

        /// <summary>
        /// Lowercasing the joined fields makes items that are equal apart from letter case hash
        /// alike, as Equals requires. Null fields join as empty text.
        /// </summary>
        public override int GetHashCode() => $"{Type}|{Browser}|{Path}|{ThreatName}|{FileName}".ToLowerInvariant().GetHashCode();

        /// <summary>
        /// Reads an engine message "id|scannerId|status|resolved|threatName|path"; the path is
        /// last and may hold '|'. Returns null for any other text.
        /// </summary>
        public static ScanedItem Parse(string text)
        {
            // A split limit of 6 leaves every later '|' inside the path. Example:
            // "12|4|1|1|Eicar|C:\tmp\e.com" gives Id 12, ScannerId 4, status 1, Resolved true,
            // ThreatName "Eicar" and FileName "e.com". Only "1" means resolved, and the threat
            // name may be empty.
            var parts = text?.Split(new[] { '|' }, 6);
            if (parts == null || parts.Length < 6 || !int.TryParse(parts[0], out var id) || !int.TryParse(parts[1], out var scannerId)
                || !int.TryParse(parts[2], out var status) || string.IsNullOrEmpty(parts[5]))
                return null;
            // Status and EngineStatus start equal, so later changes to Status can be told apart
            // from the engine's verdict. Type and ThreatType are always File and Virus here.
            return new ScanedItem
            {
                Id = id,
                ScannerId = scannerId,
                Status = (StatusType)status,
                EngineStatus = (StatusType)status,
                Resolved = parts[3] == "1",
                ThreatName = parts[4],
                Path = parts[5],
                MainPath = parts[5],
                FileName = System.IO.Path.GetFileName(parts[5]),
                Type = TypeType.File,
                ThreatType = ThreatType.Virus
            };
        }
    }

    public class QuarFile
    {
        public string Id { get; set; }
        public string ThreatName { get; set; }
        public DateTime QuarantineDate { get; set; }
        public long Size { get; set; }
        public string SweepedPath { get; set; }
        public string Path { get; set; }

        /// <summary>
        /// Reads a quarantine record "id|threatName|unixSeconds|size|originalPath"; null for any
        /// other text.
        /// </summary>
        public static QuarFile Parse(string text)
        {
            // A split limit of 5 keeps the original path whole. The threat name may be empty. A
            // seconds value outside DateTimeOffset's range makes FromUnixTimeSeconds throw instead
            // of returning null.
            var parts = text?.Split(new[] { '|' }, 5);
            if (parts == null || parts.Length < 5 || string.IsNullOrEmpty(parts[0]) || !long.TryParse(parts[2], out var seconds)
                || !long.TryParse(parts[3], out var size))
                return null;
            // The seconds count is read as UTC and shown in local time. SweepedPath holds the
            // original location, and Path is the stored copy, named id + ".bin" in the quarantine
            // folder.
            return new QuarFile
            {
                Id = parts[0],
                ThreatName = parts[1],
                QuarantineDate = DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime,
                Size = size,
                SweepedPath = parts[4],
                Path = System.IO.Path.Combine(Constants.QuarantinePath, parts[0] + ".bin")
            };
        }
    }

    /// <summary>
    /// No Equals override, so a HashSet of these compares references: two items with the same Id
    /// and Path are both kept.
    /// </summary>
    public class WhiteListItem
    {
        public string Id { get; set; }
        public string Path { get; set; }
    }

    public class BrowserExtensionModel
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// EngineGetter fills this from the chosen folder: a path ending with a separator, the folder
    /// number, and the last write time of definitions.txt.
    /// </summary>
    public class EngineInfoModel
    {
        public string Path { get; set; }
        public int Version { get; set; }
        public DateTime Date { get; set; }
    }

    public class GuiInfo
    {
        public int GuiProcessId { get; set; }
    }

    public class WebBlocked
    {
        public string Url { get; set; }
        public string ProcessName { get; set; }
        public string Ip { get; set; }
        public List<WebThreatType> Type { get; set; }
    }

    public class ArwBlocked
    {
        public string AppPath { get; set; }
        public string FilePath { get; set; }
    }

}
