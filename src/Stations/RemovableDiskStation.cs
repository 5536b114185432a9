/*
 * Watches WMI for USB hub creation and deletion events and turns each one into a
 * RemovableDiskResponse that carries the disk's logical drive name and whether it was inserted or
 * removed. The constructor starts both watchers and sets the status to Processing. Each event
 * handler goes through ReportRemovableAction, which asks GetUSBDeviceLetter to resolve the hub's
 * PNPDeviceID through Win32_DiskDrive, then its partitions, then their logical disks. The name
 * found at insert is kept in _diskLetters, so the later removal event, which can no longer find
 * the drive, can still report it. A StopRequest stops both watchers and sets the status back to
 * Ready.
 */
namespace ElreRo.Hub.Stations
{
    using ElreRo.Common;
    using ElreRo.Common.Comunication;
    using ElreRo.Common.Comunication.Enums;
    using ElreRo.Common.Comunication.Response;
    using ElreRo.Common.Logs;
    using System;
    using System.Collections.Concurrent;
    using System.ComponentModel;
    using System.Linq;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;

    /// <summary>
    /// StopRequest is the only mapped message: there is no start message, because watching begins
    /// in the constructor.
    /// </summary>
    public class RemovableDiskStation : BaseStation, IDisposable
    {
        /// <summary>
        /// Held in fields so that StopRequested can stop them later. They stay null if the
        /// constructor throws before creating them.
        /// </summary>
        private ManagementEventWatcher _insertWatcher;
        private ManagementEventWatcher _removeWatcher;
        // The drive letter found at each disk's insert, by the last segment of its PNPDeviceID: at its
        // removal the disk is gone and the lookup finds no letter.
        private readonly ConcurrentDictionary<string, string> _diskLetters = new ConcurrentDictionary<string, string>();

        public RemovableDiskStation() : base()
        {
            this.Station = Station.RemovableDisk;
            FileLogger.Log(BaseStation.LogDebug, $"{this.Station}:RemovableDiskStation contructor");

            TryCatch.Exec(() =>
            {
                this._actionMap = new System.Collections.Generic.Dictionary<MessageType, Action<Envelope>>();
                this._actionMap.Add(MessageType.StopRequest, StopRequested);

                // Scope for the local machine's ROOT\CIMV2 namespace, with privileges enabled and
                // packet-privacy authentication. Both watchers share it.
                ManagementScope managementScope = new ManagementScope(@"\\" + Environment.MachineName + @"\ROOT\CIMV2");
                managementScope.Options.EnablePrivileges = true;
                managementScope.Options.Authentication = AuthenticationLevel.PacketPrivacy;
                managementScope.Options.Impersonation = ImpersonationLevel.Impersonate;

                // WITHIN 2 makes WMI poll for new Win32_USBHub instances every two seconds, so an
                // insert can be seen up to about two seconds late. The event names a hub, not a
                // disk, so the disk has to be found from the hub's PNPDeviceID.
                WqlEventQuery insertQuery = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
                this._insertWatcher = new ManagementEventWatcher(managementScope, insertQuery);
                this._insertWatcher.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
                this._insertWatcher.Start();

                // Same polling for deleted hubs. At this point the disk is already gone from
                // Win32_DiskDrive, which is why the name stored at insert is needed.
                WqlEventQuery removeQuery = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
                this._removeWatcher = new ManagementEventWatcher(managementScope, removeQuery);
                this._removeWatcher.EventArrived += new EventArrivedEventHandler(DeviceRemovedEvent);
                this._removeWatcher.Start();

                // Processing means the watchers are running. StopRequested puts the status back to
                // Ready.
                SetStatus(StationStatus.Processing);
            }, ex =>
            {
                // A failure is only logged, so the status is not set to Processing.
                FileLogger.Log(BaseStation.LogError, $"{this.Station}:Exception at RemovableDiskStation contructor :{ex}");
            }, null);
        }

        /// <summary>
        /// Starts a second pair of watchers with the default scope. They are held only in locals,
        /// not in _insertWatcher or _removeWatcher, so StopRequested does not stop them.
        /// </summary>
        private void _bw_DoWork(object sender, DoWorkEventArgs e)
        {
            TryCatch.Exec(() =>
            {
                FileLogger.Log(LogDebug, $"{this.Station}:_bw_DoWork start");

                WqlEventQuery insertQuery = new WqlEventQuery("SELECT * FROM __InstanceCreationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");  
                ManagementEventWatcher insertWatcher = new ManagementEventWatcher(insertQuery);
                insertWatcher.EventArrived += new EventArrivedEventHandler(DeviceInsertedEvent);
                insertWatcher.Start();

                WqlEventQuery removeQuery = new WqlEventQuery("SELECT * FROM __InstanceDeletionEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_USBHub'");
                ManagementEventWatcher removeWatcher = new ManagementEventWatcher(removeQuery);
                removeWatcher.EventArrived += new EventArrivedEventHandler(DeviceRemovedEvent);
                removeWatcher.Start();

                SetStatus(StationStatus.Processing);

                FileLogger.Log(LogDebug, $"{this.Station}:_bw_DoWork end");
            }, ex =>
            {
                // On failure this sets the status back to Ready, which the constructor's handler
                // does not do.
                SetStatus(StationStatus.Ready);
                FileLogger.Log(LogError, $"{this.Station}:Exception at RemovableDiskStation._bw_DoWork contructor :{ex}");
            }, null);
        }

        /// <summary>
        /// Runs on a WMI delivery thread. Errors are logged here, so no exception reaches the
        /// watcher.
        /// </summary>
        void DeviceRemovedEvent(object sender, EventArrivedEventArgs e)
        {
            TryCatch.Exec(() =>
            {
                FileLogger.Log(LogDebug, $"{this.Station}:DeviceRemovedEvent");
                ReportRemovableAction(e, RemovableDiskAction.Remove);


            }, ex =>
            {
                FileLogger.Log(LogError, $"{this.Station}:Exception at RemovableDiskStation.DeviceInsertedEvent :{ex}");
            }, null);
        }
        
        /// <summary>
        /// The insert retries in ReportRemovableAction sleep on this event's thread, for up to
        /// about three seconds.
        /// </summary>
        void DeviceInsertedEvent(object sender, EventArrivedEventArgs e)
        {
            TryCatch.Exec(() =>
            {
                ReportRemovableAction(e, RemovableDiskAction.Insert);
            }, ex =>
            {
                FileLogger.Log(LogError, $"{this.Station}:Exception at RemovableDiskStation.DeviceInsertedEvent :{ex}");
            }, null);
        }

        /// <summary>
        /// retry counts the lookups already made, and the insert path recurses with it incremented.
        /// Example: a new stick whose volume is not mounted yet gives an empty name at retry 0, 1
        /// and 2, each followed by a one-second wait; at retry 3 the empty result ends the calls
        /// without a report.
        /// </summary>
        private void ReportRemovableAction(EventArrivedEventArgs e, RemovableDiskAction action, int retry = 0)
        {
            FileLogger.Log(LogDebug, $"{this.Station}:ReportRemovableAction:{action}   retry={retry}");

            // On insert this also stores the name in _diskLetters. On removal it takes the stored
            // name out.
            string logicalDiskLetter = GetUSBDeviceLetter(e);

            if(string.IsNullOrEmpty(logicalDiskLetter))
            {
                // At most three retries, about three seconds in all, and only for inserts; a
                // removal with no letter (none kept from its insert) is dropped without a report.
                if(action == RemovableDiskAction.Insert && retry < 3)
                {
                    Task.Delay(1000).Wait();
                    this.ReportRemovableAction(e, action, ++retry);
                }
                return;
            }

            // DiskPath holds the Name property of the Win32_LogicalDisk that was found.
            var response = new RemovableDiskResponse() { Action = action, DiskPath = logicalDiskLetter };
            FileLogger.Log(LogError, $"{Station}:ReportRemovableAction:{response.DiskPath}  {response.Action}");

            // GetEnvelopeBase wraps the response for this station, and Report passes it on.
            Report(this.GetEnvelopeBase(response));
        }

        /// <summary>
        /// Gets the USB device path that triggered the event
        /// </summary>
        /// <returns>The logical disk name of the device</returns>
        private string GetUSBDeviceLetter(EventArrivedEventArgs eventArgs)
        {
            // An empty or null result means that no drive was found for this device.
            string result = "";
            TryCatch.Exec(() =>
            {
                try
                {
                    // TargetInstance is the Win32_USBHub instance that was created or deleted.
                    ManagementBaseObject instance = (ManagementBaseObject)eventArgs.NewEvent.Properties["TargetInstance"].Value;
                    // Only the segment after the last backslash is kept. For example, a hub ID of
                    // USB\VID_1&PID_2\ABC123 gives ABC123.
                    String pnpDeviceId = String.Format("{0}", instance.GetPropertyValue("PNPDeviceID")).Split('\\').Last();
                    
                    // When no entry exists, TryRemove below sets result to null. The caller's
                    // IsNullOrEmpty check treats that the same as empty.
                    ManagementObjectCollection collection;
                    // Lists only drives whose InterfaceType begins with USB.
                    var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive WHERE InterfaceType LIKE 'USB%'");
                    collection = searcher.Get();


                    foreach (ManagementObject device in collection)
                    {
                        // A disk drive matches when the last segment of its own PNPDeviceID starts
                        // with the hub segment. For example, ABC123&0 matches ABC123.
                        if (String.Format("{0}",device.GetPropertyValue("PNPDeviceID")).Split('\\').Last().StartsWith(pnpDeviceId))
                        {
                            // Walks from the drive to its partitions through
                            // Win32_DiskDriveToDiskPartition, then to their logical disks through
                            // Win32_LogicalDiskToPartition.
                            var diskDriveQuery = "ASSOCIATORS OF "
                                   + "{Win32_DiskDrive.DeviceID='"
                                   + device.Properties["DeviceID"].Value
                                   + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition";

                            var diskDriveQuerySearcher = new ManagementObjectSearcher(diskDriveQuery);
                            foreach (ManagementObject diskDriveObject in diskDriveQuerySearcher.Get())
                            {
                                var partitionLogicalQuery = "ASSOCIATORS OF "
                                       + "{Win32_DiskPartition.DeviceID='"
                                       + diskDriveObject["DeviceID"]
                                       + "'} WHERE AssocClass = Win32_LogicalDiskToPartition";

                                var partitionLogicalQuerySearcher = new ManagementObjectSearcher(partitionLogicalQuery);
                                foreach (ManagementObject logicalDisk in partitionLogicalQuerySearcher.Get())
                                {
                                    // The first logical disk found is used, so a disk with several
                                    // volumes reports only one of them.
                                    result = $"{logicalDisk["Name"]}";
                                    // Stored, or overwritten, under the hub segment. The return
                                    // then leaves the lambda with result set, which skips the
                                    // TryRemove below.
                                    _diskLetters[pnpDeviceId] = result;
                                    return;

                                }
                            }
                        }
                    }
                    // Not found: a removed disk, whose letter was kept at its insert.
                    _diskLetters.TryRemove(pnpDeviceId, out result);
                }
                catch (Exception ex)
                {
                    // A failed WMI query yields an empty string, which ReportRemovableAction
                    // treats like a disk that has not been found yet.
                    FileLogger.Log(LogError, $"{this.Station}:Exception at RemovableDiskStation.GetUSBDeviceLetter :{ex}");
                    result = String.Empty;
                }
                
            }, ex =>
            {
                FileLogger.Log(LogError, $"{this.Station}:Exception at RemovableDiskStation.GetUSBDeviceLetter :{ex}");
                result = String.Empty;
            }, null);
            return result;
        }

        private void StopRequested(Envelope envelope)
        {
            // Each Stop has its own try, so a failure in the first still lets the second run and
            // lets the status reach Ready.
            try { this._removeWatcher.Stop(); } catch { }
            try { this._insertWatcher.Stop(); } catch { }
            SetStatus(StationStatus.Ready);
        }

        #region IDisposable
        /// <summary>
        /// Dispose(bool) has no body, so disposing does not stop the watchers; StopRequested does
        /// that.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool clean)
        {
        }
        #endregion

    }
}
