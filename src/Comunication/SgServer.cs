/*
 * Hosts the hub side of a duplex WCF service for the GUI. It builds a fixed set of stations,
 * routes incoming envelopes to them by receiver, and pushes station reports back through the
 * callback channel that the GUI registers in ConnectToServer. Stations report through
 * SendEnvelopeToGui and are handed CanStart as their start check, so the station list, the static
 * callback and the stopping flag are shared by every path. A StopAll message or the end of the
 * Windows session runs Stop, which stops the stations, waits about 30 seconds at most, kills
 * related processes and finally the current process.
 */
using ElreRo.Common;
using ElreRo.Common.Comunication;
using ElreRo.Common.Database;
using ElreRo.Common.Entities;
using ElreRo.Common.Extensions;
using ElreRo.Common.Helpers;
using ElreRo.Hub.Shedulers;
using ElreRo.Hub.Stations;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Timers;

namespace ElreRo.Hub.Comunication
{
    /// <summary>
    /// One service instance serves every client, and WCF dispatches only one call at a time into
    /// it.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    public class SgServer : ISgServer, IDisposable
    {
        private Timer _restartTimer;
        private Action _restartCallback;

        private SettingsSheduler _settingsSheduler;
        private LicenseSheduller _licenseSheduller;

        private List<BaseStation> _stations = new List<BaseStation>();

        /// <summary>
        /// Static, so it outlives the instance. ConnectToServer sets it and a failed GUI send
        /// clears it; while it is null, reports reach only stations.
        /// </summary>
        private static ISgClient _callback { get; set; }

        public SgServer(Action restartCallback)
        {
            // If setup throws, the error is tracked and logged, and the object keeps whatever
            // fields were already set, at worst an empty station list.
            TryCatch.Exec(() => constructor(restartCallback), ero =>
            {
                AppCenterHelper.TrackError(new Exception("SgServer constructor exception", ero));
                FileLogger.Log(LogType.ERROR, $"SgServer constructor exception:{ero}");
            });
        }

        private void constructor(Action restartCallback)
        {
            _restartCallback = restartCallback;
            // AutoReset false makes Elapsed fire once, 3 seconds after the timer is started, and
            // invoke the restart callback.
            _restartTimer = new Timer();
            _restartTimer.Interval = 3_000;
            _restartTimer.AutoReset = false;
            _restartTimer.Elapsed += (s, e) => _restartCallback.Invoke();


            FileLogger.Log(LogType.DEBUG, "SgServer constructor");

            // With too little disk space no stations or schedulers are created, so _stations stays
            // empty and routing, Stop and CanStart act on no stations.
            if (FileUtil.IsEnoughtDiskSpace())
            {
                _settingsSheduler = new SettingsSheduler();
                var realTimeScanStation = new RealTimeScanStation();
                var browsersStation = new BrowsersStation();
                var gateWayStation = new WebProtectionStation();
                var quarantinStation = new QuarantineStation(browsersStation);
                var onDemandScanner = new OnDemandScanStation();

                // List order is the order in which Stop sends stop messages and polls statuses.
                // QuarantineStation and UpdateStation receive the same browser and on-demand
                // instances that are in the list.
                _stations = new List<BaseStation>
                {
                    new DbStation(),
                    onDemandScanner,
                    new UpdateStation(onDemandScanner),
                    realTimeScanStation,
                    browsersStation,
                    quarantinStation,
                    new BigFilesFinderStation(),
                    new DuplicateFinderStation(),
                    new WhitelistStation(),
                    new RemovableDiskStation(),
                    gateWayStation,
                    new AppUpdateStation(),
                    new RootKitStation()
                };

                // This runs after the list is complete, so every station reports through
                // SendEnvelopeToGui and uses CanStart, which reads this same list.
                _stations.ForEach(s => s.SetReportAction(SendEnvelopeToGui));
                _stations.ForEach(s => s.SetCanStartAction(CanStart));
                _licenseSheduller = new LicenseSheduller();
            }

            // The end of the Windows session runs the full Stop, which ends by killing this
            // process.
            SystemEvents.SessionEnding += (s, e) => {
                Stop();
            };
        }

        private void SendEnvelopeToGui(Envelope envelope)
        {
            // A report first goes to the station named as its receiver, if there is one, and is
            // then forwarded to the GUI as well.
            _stations.FirstOrDefault(s => s.Station == envelope.Receiver)?.EnvelopeRecieved(envelope);

            Retryer.Retry(() =>
            {
                try
                {
                    _callback?.EnvelopeToClient(envelope);
                }
                catch (Exception ex)
                {
                    // Exceptions that ComunicationError counts as ignorable end the attempt as if
                    // it succeeded; any other is rethrown so that Retryer sees the failure.
                    if (ComunicationError.IsIgnoredException(ex))
                        return;
                    throw;
                }

            }, ex =>
            {
                // This handler drops the callback, so later reports reach only stations until the
                // GUI calls ConnectToServer again. A GUI process that is still running is tracked
                // as an error unless Windows is stopping.
                _callback = null;
                if (!_windowsIsStopping)
                {
                    var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension("ElreRo.exe"));
                    if (processes.Any())
                    {
                        AppCenterHelper.TrackError(new ApplicationException("SgServer.SendEnvelopeToGui GUI is alive(retried)", ex));
                    }
                }
                else
                {
                    FileLogger.Log(LogType.DEBUG, $"SgServer.SendEnvelopeToGui:Exception, but windows is stopping so no problem:!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                }
            });
        }

        public void EnvelopeToServer(Envelope envelope)
        {
            // Null envelopes are dropped. Hub envelopes are handled here; the rest go to the first
            // station whose Station equals the receiver, or nowhere if none does.
            if (envelope == null)
                return;

            if (envelope.Receiver == Station.Hub)
            {
                HubEnvelopeReceived(envelope);
                return;
            }

            _stations.FirstOrDefault(s => s.Station == envelope.Receiver)?.EnvelopeRecieved(envelope);
        }

        /// <summary>
        /// Set by a WindowsStop message and at the start of Stop, and cleared by ConnectToServer.
        /// While it is true, failed GUI sends are only logged.
        /// </summary>
        bool _windowsIsStopping = false;
        /// <summary>
        /// Holds the GUI process id from a GuiInfo message; Stop spares the process with that id.
        /// </summary>
        GuiInfo _guiInfo;
        private void HubEnvelopeReceived(Envelope envelope)
        {
            FileLogger.Log(LogType.DEBUG, $"SgServer Hub received envelope");

            switch (envelope.Type)
            {
                case MessageType.StopAll:
                    FileLogger.Log(LogType.DEBUG, $"SgServer Hub received STOP ALL envelope");
                    Stop();
                    break;
                case MessageType.RestartWindows:
                    // The Restart flag is saved before the forced, immediate reboot is issued, so
                    // it is already in the settings when the machine comes back.
                    var settings = DbClient.Instance.GetSettings();
                    settings.Restart = true;
                    DbClient.Instance.SaveSettings(settings);
                    ShellHelper.ExecCmd(string.Empty, "/C shutdown -f -r -t 0");
                    break;
                case MessageType.WindowsStop:
                    _windowsIsStopping = true;
                    break;
                case MessageType.GuiInfo:
                    _guiInfo = envelope.GetData<GuiInfo>();
                    FileLogger.Log(LogType.DEBUG, $"SgServer Hub received GuiInfo envelope,  GuiProcessId:{_guiInfo.GuiProcessId}");
                    break;
            }
        }

        public void ConnectToServer()
        {
            // Must run inside a WCF operation. It stores the calling client's duplex callback
            // channel, replacing any earlier one, and clears the stopping flag.
            _callback = OperationContext.Current.GetCallbackChannel<ISgClient>();
            _windowsIsStopping = false;
        }

        public void Stop()
        {
            try
            {
                // Set first so that failed GUI sends during shutdown are not tracked as errors.
                _windowsIsStopping = true;
                FileLogger.Log(LogType.DEBUG, "SgServer STOP!!!!");
                _stations.ForEach(s=> {
                    FileLogger.Log(LogType.DEBUG, $"SgServer STOP sent to {s.Station}");
                    s.EnvelopeRecieved(new Envelope()
                    {
                        Receiver = s.Station,
                        Sender = Station.GUI,
                        Type = MessageType.Stop
                    });
                });
                FileLogger.Log(LogType.DEBUG, $"SgServer STOP sent to stations");

                bool doneWaiting;
                var waiteFrom = DateTime.Now;
                // Each pass scans the stations in list order. At the first station not Stopped it
                // waits 500 ms and starts a new pass, so doneWaiting stays true only once all
                // stations are Stopped.
                do
                {
                    doneWaiting = true;
                    foreach (var station in _stations)
                    {
                        // The timeout only breaks the foreach with doneWaiting still true, which
                        // ends the do loop. For example, at 31 seconds the next pass exits before
                        // checking any status, even if stations are still running.
                        if ((DateTime.Now - waiteFrom).TotalSeconds > 30.0)
                        {
                            FileLogger.Log(LogType.DEBUG, $"SgServer STOP took too long exiting");
                            break;
                        }

                        if (station.GetStatus() != StationStatus.Stopped)
                        {
                            FileLogger.Log(LogType.DEBUG, $"SgServer {station.Station} is not stopped");

                            doneWaiting = false;
                            Task.Delay(500).Wait();
                            break;
                        }
                    }
                }
                while (!doneWaiting);

                // Unloads the gzflt filter driver with fltmc once the stations have stopped or the
                // wait has timed out.
                ShellHelper.ExecCmd(Constants.BasePath, "/c fltmc unload gzflt");
                FileLogger.Log(LogType.DEBUG, $"SgServer STOP Stopped all stations");
            }
            catch (Exception ex)
            {
                // Failures are only logged; the finally block still kills the processes, including
                // this one.
                FileLogger.Log(LogType.DEBUG, $"SgServer STOP failed:{ex}");

            }
            finally
            {
                FileLogger.Log(LogType.DEBUG, "SgServer STOP Finally");

                // If no GuiInfo was received, every matching process is killed; otherwise only the
                // reported GUI process is spared.
                foreach (var p in Process.GetProcessesByName("ElreRo"))
                {
                    FileLogger.Log(LogType.DEBUG, $"SgServer found process ElreRo pid:{p.Id}");
                    if (_guiInfo == null || _guiInfo.GuiProcessId != p.Id)
                        p.Kill();
                }

                foreach (var p in Process.GetProcessesByName("ElreRo.exe"))
                {
                    FileLogger.Log(LogType.DEBUG, $"SgServer found process ElreRo.exe pid:{p.Id}");
                    if(_guiInfo == null || _guiInfo.GuiProcessId != p.Id)
                        p.Kill();
                }

                var guiName = Path.GetFileNameWithoutExtension("ElreRo.exe");
                foreach (var p in Process.GetProcessesByName(guiName))
                {
                    FileLogger.Log(LogType.DEBUG, $"SgServer found process {guiName} pid:{p.Id}");
                    if (_guiInfo == null || _guiInfo.GuiProcessId != p.Id)
                        p.Kill();
                }

                // StopAll goes to the GUI after the other processes are killed, through the same
                // retrying path that station reports use.
                SendEnvelopeToGui(new Envelope()
                {
                    Sender = Station.Hub,
                    Receiver = Station.GUI,
                    Type = MessageType.StopAll
                }); 

                Process.GetProcessesByName("ElreRo.Guard").ToList().ForEach(f=>f.Kill());
                // Killing the current process ends both Stop and the host, so nothing runs after a
                // completed Stop.
                Process.GetCurrentProcess().Kill();

            }

        }

        private object comunicationToGuidLock = new object();
        private object comunicationToServerLock = new object();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool clean)
        {
            _stations.ForEach(s=> {
                if (s is IDisposable disposable)
                    disposable.Dispose();
            });
        }

        private readonly object canStartLock = new object();
        /// <summary>
        /// Returns false as soon as any station reports a status outside the five listed, and true
        /// otherwise, including for an empty list. The lock only serializes concurrent callers.
        /// </summary>
        public bool CanStart()
        {
            lock (canStartLock)
            {
                var statuses = new[] { StationStatus.Stopped, StationStatus.ErrorAccured, StationStatus.Running, StationStatus.Listening, StationStatus.Processing };
                foreach (var station in _stations)
                {
                    if (!statuses.Contains(station.GetStatus()))
                        return false;
                }
            }
            return true;
        }

    }

}
