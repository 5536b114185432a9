// Stands in for System.Management (WMI) under Mono: scope, event queries and the watcher, whose Win32_USBHub creation/deletion events come from polling mount folders.
namespace System.Management
{
    using System.Collections.Generic;
    using System.Configuration;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;

    public enum AuthenticationLevel { Default = 0, PacketPrivacy = 6 }
    public enum ImpersonationLevel { Default = 0, Impersonate = 3 }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
        public AuthenticationLevel Authentication { get; set; }
        public ImpersonationLevel Impersonation { get; set; }
    }

    /// <summary>Only the local root\cimv2 exists here, so the path and options change nothing.</summary>
    public class ManagementScope
    {
        public ManagementScope(string path) { }
        public ConnectionOptions Options { get; set; } = new ConnectionOptions();
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent) { NewEvent = newEvent; }
        public ManagementBaseObject NewEvent { get; }
    }

    /// <summary>
    /// Answers "SELECT * FROM __InstanceCreationEvent|__InstanceDeletionEvent [WITHIN n] WHERE TargetInstance ISA
    /// 'Win32_USBHub'": every n seconds (1 without WITHIN) the mounts are listed again; a new one raises a creation
    /// event, a vanished one a deletion event, on a pool thread, one poll at a time.
    /// </summary>
    public class ManagementEventWatcher
    {
        static readonly HashSet<ManagementEventWatcher> Running = new HashSet<ManagementEventWatcher>(); // roots started watchers, as WMI's sink does
        readonly WqlEventQuery _query;
        Timer _timer;
        SortedSet<string> _known;

        public ManagementEventWatcher(WqlEventQuery query) : this(null, query) { }
        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query) { _query = query; }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            var m = Regex.Match(_query.QueryString, @"^\s*SELECT\s+\*\s+FROM\s+(__Instance(Creation|Deletion)Event)\s+(?:WITHIN\s+([\d.]+)\s+)?WHERE\s+TargetInstance\s+ISA\s+'Win32_USBHub'\s*$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new NotSupportedException("The WMI stand-in only watches Win32_USBHub creation/deletion: " + _query.QueryString);
            bool creation = m.Groups[2].Value.Equals("Creation", StringComparison.OrdinalIgnoreCase);
            int period = (int)(1000 * (m.Groups[3].Success ? double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 1));
            lock (Running)
            {
                if (_timer != null) return;
                _known = Mounts.List();
                _timer = new Timer(_ => Poll(m.Groups[1].Value, creation, period), null, period, Timeout.Infinite);
                Running.Add(this);
            }
        }

        public void Stop()
        {
            lock (Running) { _timer?.Dispose(); _timer = null; Running.Remove(this); }
        }

        void Poll(string eventClass, bool creation, int period)
        {
            try
            {
                var now = Mounts.List();
                var changed = (creation ? now.Except(_known) : _known.Except(now)).ToList();
                _known = now;
                foreach (var path in changed)
                    EventArrived?.Invoke(this, new EventArrivedEventArgs(new ManagementBaseObject(eventClass, "TargetInstance", Mounts.Make("Win32_USBHub", path))));
            }
            catch (Exception ex) { Diagnostics.Trace.WriteLine(ex); } // a pool thread must not throw
            finally { lock (Running) _timer?.Change(period, Timeout.Infinite); }
        }
    }

    /// <summary>
    /// The "removable disks" of the stand-in. Each is a folder whose full path plays the drive letter: a direct
    /// subfolder of the folder set by appSettings "RemovableMountFolder" (relative to the program folder), and below /media and /mnt each subfolder
    /// that is a mount point, or else (as in /media/&lt;user&gt;/&lt;disk&gt;) each of its own subfolders.
    /// </summary>
    internal static class Mounts
    {
        public static SortedSet<string> List()
        {
            var found = new SortedSet<string>(StringComparer.Ordinal);
            var mounted = new HashSet<string>(Safe(() => File.ReadAllLines("/proc/self/mounts")).Select(l => l.Split(' ')).Where(f => f.Length > 1)
                .Select(f => Regex.Replace(f[1], @"\\([0-7]{3})", o => ((char)Convert.ToInt32(o.Groups[1].Value, 8)).ToString())));
            foreach (var root in new[] { "/media", "/mnt" })
                foreach (var dir in Dirs(root))
                    if (mounted.Contains(dir)) found.Add(dir); else found.UnionWith(Dirs(dir));
            var own = ConfigurationManager.AppSettings["RemovableMountFolder"];
            if (!string.IsNullOrWhiteSpace(own)) found.UnionWith(Dirs(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, own))));
            return found;
        }

        static string[] Dirs(string path) => Safe(() => Directory.GetDirectories(path));
        static string[] Safe(Func<string[]> f) { try { return f(); } catch { return new string[0]; } }

        /// <summary>
        /// The WMI instance of class cls for the disk mounted at path. As on Windows, the disk drive's PNPDeviceID ends
        /// with the USB hub's serial followed by "0" ("&amp;" closes the serial, so no other disk's prefix matches), and
        /// DeviceID/Name carry the mount path where Windows has \\.\PHYSICALDRIVEn, "Disk #n, Partition #0" and "E:".
        /// </summary>
        public static ManagementObject Make(string cls, string path)
        {
            var serial = path.Replace('\\', '/') + "&";
            switch (cls)
            {
                case "Win32_USBHub": return new ManagementObject(cls, "DeviceID", @"USB\VID_0000&PID_0000\" + serial, "PNPDeviceID", @"USB\VID_0000&PID_0000\" + serial);
                case "Win32_DiskDrive": return new ManagementObject(cls, "DeviceID", path, "PNPDeviceID", @"USBSTOR\DISK\" + serial + "0", "InterfaceType", "USB", "MediaType", "Removable Media");
                case "Win32_DiskPartition": return new ManagementObject(cls, "DeviceID", path);
                default: return new ManagementObject(cls, "DeviceID", path, "Name", path, "DriveType", 2u); // Win32_LogicalDisk, 2 = removable
            }
        }
    }
}
