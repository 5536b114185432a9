/*
 * Keeps the hub's settings and scan history in DbClient and tells other parts when settings
 * change. The constructor maps SettingsRequired, OnDemandFullScanResults and RequestHistory
 * messages to handlers, registers a settings-changed callback, then calls SetIniVals. SetIniVals
 * fills unset settings from IniReader, applies autostart and Add/Remove Programs registry values,
 * and saves once. A settings change turns AppCenterHelper on or off and restarts a one-shot timer.
 * When the timer fires, the latest stored settings go to SsServer and to the Forwarding,
 * BrowserService and Watchdog stations on background tasks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ElreRo.Common;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Messages;
using ElreRo.Common.Database;
using ElreRo.Common.Entities;
using ElreRo.Common.SystemInfo;
using ElreRo.Common.Helpers;
using Microsoft.Win32;
using ElreRo.Common.Comunication.Enums;
using ElreRo.Hub.Comunication;

namespace ElreRo.Hub.Stations
{
    class DbStation : BaseStation
    {

        /// <summary>
        /// Stations that receive a SettingsRequired envelope after each settings change, once rapid
        /// changes have been merged by the timer; the list is fixed in the constructor.
        /// </summary>
        private List<Station> _notifyStations;
        /// <summary>
        /// One-shot timer that merges a burst of settings changes into one notification round.
        /// </summary>
        System.Timers.Timer _settingsChangedTimer;
        public DbStation()
        {

            FileLogger.Log(LogDebug, "DbStation contructor");

            TryCatch.Exec(() =>
            {
                _notifyStations = new List<Station>() { Station.Forwarding, Station.BrowserService,Station.Watchdog };
                Station = Station.DBService;
                _actionMap = new Dictionary<MessageType, Action<Envelope>>();
                _actionMap.Add(MessageType.SettingsRequired, Settings);
                _actionMap.Add(MessageType.OnDemandFullScanResults, OnDemandResults);
                _actionMap.Add(MessageType.RequestHistory, HistoryGet);

                // The timer uses a 1000 ms interval with AutoReset false, so it fires once per
                // Start, and NotifyStationsAboutSettingsChange restarts it on every change.
                // Example: changes at 0 ms, 400 ms and 900 ms give a single tick at about 1900 ms.
                _settingsChangedTimer = new System.Timers.Timer();
                _settingsChangedTimer.Interval = 1000;
                _settingsChangedTimer.AutoReset = false;
                _settingsChangedTimer.Elapsed += _settingsChangedTimer_Tick;

                // The callback reads the settings from DbClient again, so telemetry follows the
                // stored SendAnonymousInfo. A null value leaves AppCenterHelper as it was.
                DbClient.Instance.SetSettingsChangedAction(() =>
                {
                    var settings = DbClient.Instance.GetSettings();
                   
                    if (settings.SendAnonymousInfo.HasValue)
                    {
                        AppCenterHelper.Enable(settings.SendAnonymousInfo.Value);
                    }

                    NotifyStationsAboutSettingsChange(settings);
                });

                SetIniVals();

            }, (ex) => FileLogger.Log(LogError, String.Format("Exception at DbStation contructor :{0}", ex)), null);

        }

        /// <summary>
        /// Fills each setting that is still unset from IniReader, leaves set ones alone, and writes
        /// the result back with one SaveSettings call at the end. An unset SendAnonymousInfo marks
        /// a first start, so ApplicationFirstStart is tracked; otherwise ApplicationStart is
        /// tracked. Telemetry is enabled or disabled before the event is tracked.
        /// </summary>
        private void SetIniVals()
        {
            var settings = DbClient.Instance.GetSettings();

            if (!settings.SendAnonymousInfo.HasValue)
            {
                settings.SendAnonymousInfo = IniReader.GetSendAnonymousInfo();
                AppCenterHelper.Enable(settings.SendAnonymousInfo.Value);

                AppCenterHelper.TrackEvent(TrackEvent.ApplicationFirstStart);
            }
            else
            {
                AppCenterHelper.Enable(settings.SendAnonymousInfo.Value);

                AppCenterHelper.TrackEvent(TrackEvent.ApplicationStart);
            }

            // LaunchAtStart is applied to the registry on every start, not only when first read,
            // so service and GUI autostart match the stored value.
            if (! settings.LaunchAtStart.HasValue)
            {
                settings.LaunchAtStart = IniReader.GetLaunchAtStart();
            }             
            SetServiceAutoStart(settings.LaunchAtStart);

            SetAddRemoveProgramsInfo();

            // An update type of Undefined counts as unset. SrcId counts as unset when it is null
            // or empty, and then takes Defaults.SrcId.
            if(settings.AppUpdateType == UpdateType.Undefined)
            {
                settings.AppUpdateType = IniReader.GetAppUpdateType();
            }
            
            if (string.IsNullOrEmpty(settings.SrcId))
            {
                FileLogger.Log(LogDebug, String.Format("{0} SrcId is not set  setting to {1}", Station, Defaults.SrcId));
                settings.SrcId = Defaults.SrcId;
               
            }
            else
            {
                FileLogger.Log(LogDebug, String.Format("{0} SrcId already set to {1}", Station, settings.SrcId));
            }

            DbClient.Instance.SaveSettings(settings);
        }

        /// <summary>
        /// Writes the version, size and support values shown for the product in Add/Remove
        /// Programs. They go under both uninstall keys, one per install method as the path comments
        /// say.
        /// </summary>
        private void SetAddRemoveProgramsInfo()
        {
            Retryer.Retry
            (
                () =>
                {
                    List<string> paths = new List<string>()
                    {
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{8C9F8853-52F7-46F3-BC78-98001D3FF40C}", // MSI installed
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\InstallShield_{8C9F8853-52F7-46F3-BC78-98001D3FF40C}" // EXE installed
                    };

                    // EstimatedSize is the directory size of Constants.BasePath divided by 1024;
                    // for example, 5,242,880 gives 5120. If sizing throws, the value stays 0 and
                    // no EstimatedSize is written, but the other values still are.
                    long estimatedSize = 0;

                    try
                    {
                        estimatedSize = FileUtil.GetDirSize(Constants.BasePath) / 1024;
                    }
                    catch
                    {

                    }
                    
                    foreach (var path in paths)
                    {                        
                        RegistryHelper.SetValue(path, "DisplayVersion", SystemData.GetAppVersion());

                        if (estimatedSize > 0)
                        {
                            RegistryHelper.SetValue(path, "EstimatedSize", $"{estimatedSize}", RegistryValueKind.DWord);
                        }

                        RegistryHelper.SetValue(path, "URLInfoAbout", "www.product-site.example");
                        RegistryHelper.SetValue(path, "HelpLink", "www.product-site.example");
                        RegistryHelper.SetValue(path, "RegOwner", "support@product-site.example");
                    }
                }, 
                
                (ex) =>
                {
                    AppCenterHelper.TrackError("SetAddRemoveProgramsInfo failed(retried)", ex);
                }
            );
        }

        /// <summary>
        /// With a payload, the HistoryModel is stored and the full history list is reported as
        /// RequestHistory. Without one, the stored history is rewritten only when RecheckReboot
        /// returns true. Both paths then report the current history as OnDemandFullScanResults, so
        /// the sender gets a reply unless an error occurs.
        /// </summary>
        private void OnDemandResults(Envelope envelope)
        {
            TryCatch.Exec(() =>
            {
                if (!string.IsNullOrEmpty(envelope.SerializedData))
                {
                    FileLogger.Log(LogDebug, "OnDemandResults request - saving OnDemandResults");
                    DbClient.Instance.UpdateHistory(envelope.GetData<HistoryModel>());
                    Report(GetEnvelopeBase(DbClient.Instance.GetHistoryList(), MessageType.RequestHistory));
                }
                else
                {
                    var history = DbClient.Instance.GetHistory();
                    if (history.RecheckReboot())
                    {
                        DbClient.Instance.UpdateHistory(history);
                    }
                }

                Report(GetEnvelopeBase(DbClient.Instance.GetHistory(), MessageType.OnDemandFullScanResults));

            }, (ex) =>
            {
                FileLogger.Log(LogError, String.Format("DbStation-OnDemandResults ERROR:{0}", ex));
            
            }, null);
        }

        private void HistoryGet(Envelope envelope)
        {
            TryCatch.Exec(() =>
            {
                Report(GetEnvelopeBase(DbClient.Instance.GetHistoryList(), MessageType.RequestHistory));
            }, 
            
            (ex) => FileLogger.Log(LogError, String.Format("DbStation-HistoryGet ERROR:{0}", ex)), null);
        }
        /// <summary>
        /// A non-empty payload holds new settings: autostart is applied first, then the settings
        /// are saved. When there is no payload or SaveSettings returns false, the stored settings
        /// are reported back as SettingsRequired, so the same message type both sets and requests
        /// settings.
        /// </summary>
        private void Settings(Envelope envelope)
        {
            TryCatch.Exec(() =>
            {
                bool saved = false;
                if (!string.IsNullOrEmpty(envelope.SerializedData))
                {
                    var newSettings = envelope.GetData<SettingsModel>();

                    FileLogger.Log(LogDebug, string.Format("{0} RT:{1}   web:{2}", Station, newSettings.RealTimeScanEnabled, newSettings.WebProtectionEnabled));

                    // might need an update
                    SetServiceAutoStart(newSettings.LaunchAtStart);                    
                    saved = DbClient.Instance.SaveSettings(newSettings);
                }
                if (!saved)
                    Report(GetEnvelopeBase(DbClient.Instance.GetSettings(), MessageType.SettingsRequired));
            },
            (ex) => FileLogger.Log(LogError, String.Format("{0}DbStation-Settings ERROR:{1}", Station, ex)), null);
        }

        private void NotifyStationsAboutSettingsChange(SettingsModel settings)
        {
            // Stop then Start restarts the countdown, so only the last change in a burst leads to
            // a tick.
            _settingsChangedTimer.Stop();
            _settingsChangedTimer.Start();
        }

        /// <summary>
        /// Reads the settings at tick time, so every receiver gets the latest stored values rather
        /// than those from the change that started the timer. SsServer is updated on its own task
        /// and each station on its own task, so a slow receiver does not hold up the others. No
        /// order between receivers is kept.
        /// </summary>
        private void _settingsChangedTimer_Tick(object sender, EventArgs e)
        {
            TryCatch.Exec(() =>
            {
                SettingsModel settings = DbClient.Instance.GetSettings();

                Task.Factory.StartNew(()=> {
                    // Sending new settings to ControlCenter
                    SsServer.Instance.UpdateSettings(settings);
                });

                // notifying backend stations
                _notifyStations.ForEach(s =>
                    Task.Factory.StartNew(() =>
                    {
                        NotifyStation(s, settings);
                    })
                );
            });
        }

        /// <summary>
        /// Builds a SettingsRequired envelope addressed to the given station, carrying the
        /// settings, and reports it from a LongRunning task.
        /// </summary>
        private void NotifyStation(Station station, SettingsModel settingsData)
        {
            FileLogger.Log(LogDebug, String.Format("Settings NotifyStation({0})", station));
            Task.Factory.StartNew(() =>
            {
                var env = GetEnvelopeBase("");
                env.Receiver = station;
                env.Type = MessageType.SettingsRequired;
                env.SetData(settingsData);
                Report(env);
            }, TaskCreationOptions.LongRunning);
        }
        /// <summary>
        /// A null start changes nothing. True writes Start 2 (automatic) and adds the GUI to the
        /// machine Run key; false writes 3 (manual) and removes the GUI entry. The Start value goes
        /// to ElreRo.WinService and ElreRo.Guard under CurrentControlSet, and also under every
        /// SYSTEM subkey whose name starts with ControlSet, so the numbered control sets get it
        /// too.
        /// </summary>
        private void SetServiceAutoStart(bool? start)
        {            
             Retryer.Retry
             (
                    ()=>
                    {
                        FileLogger.Log(LogDebug, string.Format("SetServiceAutoStart {0}", start));

                        if (!start.HasValue)
                        {
                            FileLogger.Log(LogDebug,string.Format("SetServiceAutoStart start.HasValue! = {0}    !", start.HasValue));
                            return;
                        }

                        FileLogger.Log(LogDebug, string.Format("SetServiceAutoStart {0}    !", start));

                        SetGuiStartUp(@"Software\Microsoft\Windows\CurrentVersion\Run", start.Value);

                        var starts = start.Value ? "2" : "3";

                        RegistryHelper.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\ElreRo.WinService", "Start", starts, RegistryValueKind.DWord);
                        RegistryHelper.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\ElreRo.Guard", "Start", starts, RegistryValueKind.DWord);

                        using (var subKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM"))
                        {
                            // If SYSTEM cannot be opened, only the numbered control sets are
                            // skipped; the CurrentControlSet values have already been written.
                            if (subKey == null)
                            {
                                return;
                            }

                            foreach (var keyName in subKey.GetSubKeyNames())
                            {
                                if (keyName.StartsWith("ControlSet"))
                                {
                                    RegistryHelper.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\" + keyName + @"\Services\ElreRo.WinService", "Start", starts, RegistryValueKind.DWord);
                                    RegistryHelper.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\" + keyName + @"\Services\ElreRo.Guard", "Start", starts, RegistryValueKind.DWord);
                                }
                            }
                        }
                    },

                    (ex)=>
                    {
                        AppCenterHelper.TrackError("DbStation.SetServiceAutoStart failed(retried)", ex);
                    }
                );
        }

        /// <summary>
        /// The Run value is the quoted path of ElreRo.exe under Constants.BasePath, followed by
        /// -minimized. Adding writes the value named ElreRo; removing deletes it.
        /// </summary>
        private void SetGuiStartUp(string path, bool add)
        {
            string guiStartPath = @"HKEY_LOCAL_MACHINE\" + path;
            string val = "\"" + Constants.BasePath + "ElreRo.exe\" -minimized";

            Retryer.Retry
            (
                ()=>
                {
                    if (add)
                    {
                        RegistryHelper.SetValue(guiStartPath, "ElreRo", val);
                    }
                    else
                    {
                        RegistryHelper.DeleteRegistryKey(guiStartPath, "ElreRo");
                    }
                },

                (ex) =>
                {
                    // When adding, the error handler tries once more with Registry.SetValue
                    // directly before tracking the error. A failed removal is only tracked.
                    if(add)
                    {
                        Registry.SetValue(guiStartPath, "ElreRo", val);
                    }
                    
                    AppCenterHelper.TrackError("DbStation.SetGuiStartUp failed(retried)", ex);
                }
            );
        }
    }
}
