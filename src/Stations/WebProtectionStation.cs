/*
 * Runs the web protection engine for the hub and turns its messages into station reports and
 * status changes. A start request checks definitions, station status, premium access and the
 * enable flag, then sets Starting. It launches a BackgroundWorker whose thread blocks on the
 * engine's start task for the whole protection session. After a ten-second delay, a one-shot timer
 * begins polling the engine. Each tick drains engine messages, switches to Listening on
 * ProtectionStarted, and reports each blocked site at most once per twenty seconds. The tick sets
 * Idle once the worker is no longer busy. Restart and SettingsUpdated combine stop and start by
 * waiting on these status changes.
 */
using ElreRo.Common;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Enums;
using ElreRo.Common.Database;
using ElreRo.Common.Entities;
using ElreRo.Common.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace ElreRo.Hub.Stations
{
    /// <summary>
    /// Status moves from Idle to Starting, then to Listening after the engine's ProtectionStarted
    /// message, then to Stopping, and back to Idle when the polling timer finds the worker
    /// finished.
    /// </summary>
    public class WebProtectionStation : BaseStation, IDisposable
    {
        #region Declarations
        private BackgroundWorker _bw;
        private Timer _timer;
        private SettingsModel _settings;
        /// <summary>
        /// Guards only SettingsUpdated, so overlapping settings notifications compare and replace
        /// _settings and run Restart one at a time.
        /// </summary>
        private Object _settingsChangedLock = new Object();

        /// <summary>
        /// key = Url
        /// value = LastDetectDate
        /// </summary>
        private Dictionary<string, DateTime> _foundWebs = new Dictionary<string, DateTime>();
        #endregion Declarations

        #region base class implementation
        public WebProtectionStation()
        {
            Station = Station.WebProtectionStation;
            FileLogger.Log(LogDebug, $"{Station} constructor");
            TryCatch.Exec(() =>
            {
                // Message types without an entry in this map get no handler from this station.
                _actionMap = new Dictionary<MessageType, Action<Envelope>>
                {
                    {MessageType.StartStationRequest, StartRequested },
                    {MessageType.StopStationRequest, StopRequested },
                    {MessageType.SettingsUpdated, SettingsUpdated },
                };

                _bw = new BackgroundWorker();
                _bw.DoWork += _bw_DoWork;
                _bw.RunWorkerCompleted += _bw_RunWorkerCompleted;

                // IsEngineAvailable also loads the _settings snapshot that SettingsUpdated later
                // compares against. When the check passes, the constructor blocks through
                // StartRequested, including its ten-second delay.
                if (IsEngineAvailable())
                {
                    StartRequested(null);
                }
            },
            ex=>
            {
                FileLogger.Log(LogError, $"{Station} Exception at constructor :{ex}");
                Report(GetEnvelopeBase($"Exception at WebProtectionStation constructor:{ex}", MessageType.HubMessage));
            });
        }
        private void StartRequested(Envelope envelope)
        {
            TryCatch.Exec(() =>
            {
                FileLogger.Log(LogDebug, $"{Station} StartRequested ");
                var ge = new EngineGetter();
                // An empty engine path is treated as missing virus definitions: the station
                // reports Idle and nothing is launched.
                if (String.IsNullOrEmpty(ge.EnginePath))
                {
                    FileLogger.Log(LogDebug, $"{Station} no virus definitions, exiting ");
                    StatusChanged(StationStatus.Idle, "no virus definitions, exiting");
                    return;
                }
                // Only an Idle station can start, so a request arriving while Starting, Listening
                // or Stopping is answered with a warning.
                if (GetStatus() != StationStatus.Idle)
                {
                    FileLogger.Log(LogDebug, $"{Station} Can't start engine with status {GetStatus()} ");
                    Report(GetEnvelopeBase($"Can't start engine with status {GetStatus()}", MessageType.HubWarning));
                    return;
                }
                FileLogger.Log(LogDebug, $"{Station} WaitTillCanStart");
                WaitTillCanStart();
                FileLogger.Log(LogDebug, $"{Station} WaitTillCanStart - Can start");

                var settings = DbClient.Instance.GetSettings();
                // Returns without changing status, so a disabled or non-premium install stays
                // Idle.
                if (!settings.IsPremiumFeaturesAvailable() || !settings.WebProtectionEnabled)
                {
                    return;
                }
                SetStatus(StationStatus.Starting);
                // Starting is set before the worker runs so that Restart's wait loops see the
                // transition. Listening comes later, from the timer, when the engine sends
                // ProtectionStarted.
                _bw.RunWorkerAsync();
                //wait to give engine time to start
                Task.Delay(10000).Wait();
                // The timer starts only after the delay, so engine messages are first polled about
                // ten seconds after the worker was launched.
                StartTimer();
            },
            ex =>
            {
                FileLogger.Log(LogError, $"{Station} Exception at StartRequested  :{ex}");
            });
        }
        /// <summary>
        /// With premium access, the status goes out with the info text and the ProtectionStarted
        /// message type; otherwise no info is attached.
        /// </summary>
        private void StatusChanged(StationStatus status, string infoMsg)
        {
            var settings = DbClient.Instance.GetSettings();
            if (settings.IsPremiumFeaturesAvailable())
            {
                SetStatus(status, infoMsg, MessageType.ProtectionStarted);
            }
            else
            {
                SetStatus(status, null);
            }
        }
        private void StopRequested(Envelope envelope)
        {
            TryCatch.Exec(() =>
            {
                FileLogger.Log(LogDebug, $"{Station} Stop Requested ");
                // Stopping is allowed only from Listening; Restart waits out Starting before
                // calling here for this reason.
                if (!GetStatus().Equals(StationStatus.Listening))
                {
                    Report(GetEnvelopeBase($"Can't Stop engine with status {GetStatus()}", MessageType.HubWarning));
                    return;
                }
                FileLogger.Log(LogDebug, $"{Station} WaitTillCan STOP");
                WaitTillCanStart();

                FileLogger.Log(LogDebug, $"{Station} WaitTillCan STOP - Can STOP");
                SetStatus(StationStatus.Stopping);
                // Status stays Stopping until the timer's final delegate sees the worker no longer
                // busy, which happens after the blocking start call in _bw_DoWork has returned.
                EngineGate.EngineServer.StartTask(EngineGate.EngineTaskType.WebProtectionStop);
            },
            ex =>
            {
                FileLogger.Log(LogError, $"{Station} Exception at StopRequested  :{ex}");
            });
        }
        private void SettingsUpdated(Envelope envelope)
        {
            lock (_settingsChangedLock)
            {
                TryCatch.Exec(() =>
                {
                    // WebChange compares the fresh settings with the previous snapshot. The
                    // snapshot is replaced before the result is checked, so even a no-change call
                    // moves the baseline forward.
                    var wtype = DbClient.Instance.GetSettings().WebChange(_settings);
                    FileLogger.Log(LogDebug, $"{Station} - SettingsUpdated start - WebChangeType:{wtype}");
                    _settings = DbClient.Instance.GetSettings();
                    if (wtype == WebChangeType.None)
                    {
                        FileLogger.Log(LogDebug, $"{Station} - SettingsUpdated exit");
                        return;
                    }
                    // Restart runs inside the lock, so the next settings notification waits for
                    // the whole stop-and-start cycle.
                    Restart();
                },
                ex =>
                {
                    FileLogger.Log(LogError, $"{Station} Exception at SettingsUpdated  :{ex}");
                });
            }
        }
        public override void Restart(Envelope envelope = null)
        {
            TryCatch.Exec(() =>
            {
                FileLogger.Log(LogDebug, $"{Station} restart Start");
                // A stop is refused while Starting, so the engine's start confirmation is waited
                // for first.
                while (GetStatus() == StationStatus.Starting)
                {
                    FileLogger.Log(LogDebug, $"{Station} waiting for start before stop ");
                    Task.Delay(1000).Wait();
                }
                StopRequested(envelope);
                // The loop ends only when the worker has finished and status is Idle. If the stop
                // was refused because the station was already Idle with an idle worker, this loop
                // is skipped.
                while (_bw.IsBusy || GetStatus() != StationStatus.Idle)
                {
                    FileLogger.Log(LogDebug, $"{Station} waiting for stop. status:{GetStatus()}  _bw.IsBusy:{_bw.IsBusy}");
                    Task.Delay(1000).Wait();
                }
                FileLogger.Log(LogDebug, $"{Station} stopped, requesting start ");
                StartRequested(envelope);
                // If StartRequested returned early, for example because the feature is disabled or
                // definitions are missing, status is not Starting and this wait ends at once.
                while (GetStatus() == StationStatus.Starting)
                {
                    FileLogger.Log(LogDebug, $"{Station} waiting for start ");
                    Task.Delay(1000).Wait();
                }
                Task.Delay(1000).Wait();
                FileLogger.Log(LogDebug, $"{Station} - status - {GetStatus()}   restart End");
            },
            ex =>
            {
                FileLogger.Log(LogError, $"{Station} Exception at Restart  :{ex}");
            });
        }
        #endregion

        #region Engine
        private bool IsEngineAvailable()
        {
            // Side effect: refreshes the _settings snapshot, both at construction and at each
            // worker run.
            _settings = DbClient.Instance.GetSettings();
            // SDK, URL and DCI must all be non-empty before premium access and the enable flag are
            // checked.
            if (string.IsNullOrEmpty(_settings.SDK) || string.IsNullOrEmpty(_settings.URL) || string.IsNullOrEmpty(_settings.DCI))
            {
                FileLogger.Log(LogDebug, $"{Station} no license");
                return false;
            }
            if (!_settings.IsPremiumFeaturesAvailable())
            {
                FileLogger.Log(LogDebug, $"{Station} no subscription");
                return false;
            }
            if (!_settings.WebProtectionEnabled)
            {
                FileLogger.Log(LogDebug, $"{Station} WebProtectionEnabled = false");
                return false;
            }
            return true;
        }
        private void _bw_DoWork(object sender, DoWorkEventArgs e)
        {
            TryCatch.Exec(() =>
            {
                FileLogger.Log(LogDebug, $"{Station} _bw_DoWork");
                // A failed check sets Idle directly and the worker ends, so Restart's wait for an
                // idle worker and an Idle status can finish.
                if (!IsEngineAvailable())
                {
                    FileLogger.Log(LogDebug, $"{Station} Exiting _bw_DoWork");
                    StatusChanged(StationStatus.Idle, "!IsEngineAvailable()");
                    return;
                }

                //Invoke engine
                EngineGate.EngineServer.StartTask(EngineGate.EngineTaskType.SetWebProtectionSettings);
                var status = -44;
                // The LongRunning task gets its own thread, and waiting on it keeps the worker
                // busy for as long as the engine's start call blocks. _bw.IsBusy is the signal the
                // timer and Restart use to tell whether the engine is running.
                var engRunTask = Task.Factory.StartNew(() =>
                {
                    status = EngineGate.EngineServer.StartTaskWithDefaultResult<int>(EngineGate.EngineTaskType.WebProtectionStart, -888);
                    FileLogger.Log(LogDebug, $"{Station} WebProtectionStation start( engine) stopped0 ");
                }, TaskCreationOptions.LongRunning);
                FileLogger.Log(LogDebug, $"{Station} WebProtectionStation start sent to engine");
                engRunTask.Wait();
                FileLogger.Log(LogDebug, $"{Station} WebProtectionStation start( engine) stopped1 ");
                FileLogger.Log(LogDebug, $"{Station} WebProtectionStation Stopped WITH CODE :{status}");
                // The exit code is reported after protection ends. If the start task throws, Wait
                // rethrows it and the error delegate runs instead.
                Report(GetEnvelopeBase($"WebProtectionStation WITH CODE:{status}"));
            },
            ex =>
            {
                FileLogger.Log(LogError, $"{Station} Exception at WebProtectionStation _bw_DoWork :{ex}");
                Report(GetEnvelopeBase($"Exception at WebProtectionStation _bw_DoWork{ex}", MessageType.HubMessage));
            });
        }

        private void _bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Only logs; the timer's final delegate sets Idle when it sees IsBusy false.
            FileLogger.Log(LogDebug, $"{Station} _bw_RunWorkerCompleted ENGINE STOPPED!!!!");
        }

        #endregion Engine

        #region Event Timer
        private void StartTimer()
        {
            FileLogger.Log(LogDebug, $"{Station} StartTimer");
            TryCatch.Exec(() =>
            {
                // Stops any earlier timer so a new start does not leave two polling chains
                // running.
                _timer?.Stop();
                // This 10 ms one-shot timer is restarted after each tick, so it polls every 10 ms
                // plus the tick's own work, and ticks of this timer do not overlap.
                _timer = new Timer()
                {
                    Interval = 10
                };
                _timer.Elapsed += timer_Elapsed;
                _timer.AutoReset = false;
                _timer.Start();
            },
           ex =>
           {
               FileLogger.Log(LogError, $"{Station} Exception at StartTimer :{ex}");
               Report(GetEnvelopeBase($"Exception WebProtectionStation at StartTimer:{ex}", MessageType.HubMessage));
           });
        }
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TryCatch.Exec(() =>
            {
                //clean urls that are older than 20 sec (20 sec is the timeout for engine to detect the same urls)
                CleanUpFoundWebs();

                // Drains messages until GetEngInfoValue returns null. A suppressed duplicate or a
                // parse error also returns null and ends this pass early.
                for (var env = GetEngInfoValue(); env != null; env = GetEngInfoValue())
                {
                    //we want to be sure to release the status if we have been started
                    if (env.Type == MessageType.ProtectionStarted)
                    {
                        // ProtectionStarted is turned into the Listening status instead of being
                        // reported.
                        StatusChanged(StationStatus.Listening, "Started");
                        continue;
                    }
                    FileLogger.Log(LogDebug, $"{Station} {env.SerializedData}");
                    Report(env);
                }
            },
            ex =>
            {
                FileLogger.Log(LogError, $"{Station} Error WebProtectionStation in timer_Elapsed: {ex}");
                Report(GetEnvelopeBase($"Error WebProtectionStation in timer_Elapsed:{ex}", MessageType.HubMessage));
            },
            () =>
            {
                //don't start timer if _bw stopped 
                //timer is started now and it will be restarted here just in case countinues busy
                if (_bw.IsBusy)
                {
                    _timer.Start();
                    return;
                }
                //Scan/Protection stopped so stop the clock 
                FileLogger.Log(LogDebug, $"{Station} Scan Stopped");
                // The timer is not restarted here, so polling stops until the next StartTimer.
                StatusChanged(StationStatus.Idle, "timer_Elapsed - !_bw.IsBus ");
            });
        }

        public Envelope GetEngInfoValue()
        {
            return TryCatch.Exec(() =>
            {
                // Result0 is sent as 0 and comes back holding the message type; Result1 holds the
                // message text.
                var result = EngineGate.EngineServer.StartTask(new EngineGate.EngineTask
                {
                    Type = EngineGate.EngineTaskType.GetWebProtectionInfo,
                    Result0 = 0
                });
                var webMessageType = (MessageType)result.Result0;
                if (webMessageType == MessageType.None)  // no message
                {
                    return null;
                }

                var msg = $"{result.Result1}";
                if (string.IsNullOrEmpty(msg))
                {
                    return null;
                }
                FileLogger.Log(LogDebug, $"{Station} message({webMessageType}): {msg}");

                // Example: "u@@@@@p@@@@@i@@@@@3;7" splits into four parts, giving Url "u", a
                // process name from path "p", Ip "i" and threat types from 3 and 7. Text with
                // fewer than four parts is kept whole as the Url with type NA. A non-numeric type
                // makes int.Parse throw, and the error delegate turns that into null.
                var parts = msg.Split(new[] { "@@@@@" }, StringSplitOptions.None);
                var web = new WebBlocked() { Url = msg };
                if (parts.Length > 3)
                {
                    web.Url = parts[0];
                    web.ProcessName = GetAppNameByPath(parts[1]);
                    web.Ip = parts[2];
                    web.Type = parts[3].Split(';').Select(t => int.Parse(t).ToWebThreatType()).ToList();
                }
                else
                {
                    web.Type = new List<WebThreatType> { WebThreatType.NA };
                }

                // Only WebBlocked messages pass through ShouldReport's duplicate filter; all other
                // types are always wrapped.
                return webMessageType != MessageType.WebBlocked || ShouldReport(web)
                    ? GetEnvelopeBase(web, webMessageType)
                    : null;
            },
            ex =>
            {
                FileLogger.Log(LogError, $"{Station} Exception at GetEngInfoValue  :{ex}");
                return null;
            });
        }

        /// <summary>
        /// Starts from the file name and prefers the file's ProductName when version info can be
        /// read. If GetVersionInfo throws, the file name is kept.
        /// </summary>
        private string GetAppNameByPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                FileLogger.Log(LogDebug, $"{Station}:GetAppNameByPath path is empty");
                return string.Empty;
            }
            FileLogger.Log(LogDebug, $"{Station}:GetAppNameByPath path ={path}");
            var pName = Path.GetFileName(path);
            FileLogger.Log(LogDebug, $"{Station}:GetAppNameByPath pName ={pName}");
            try
            {
                var fInfo = FileVersionInfo.GetVersionInfo(path);
                FileLogger.Log(LogDebug, $"{Station}:GetAppNameByPath fInfo ={fInfo}");
                if (fInfo != null)
                {
                    FileLogger.Log(LogDebug, $"{Station}:GetAppNameByPath fInfo.FileName ={fInfo.FileName}");
                    FileLogger.Log(LogDebug, $"{Station}:GetAppNameByPath fInfo.ProductName ={fInfo.ProductName}");
                    pName = fInfo.ProductName ?? fInfo.FileName;
                    FileLogger.Log(LogDebug, $"{Station}:GetAppNameByPath fInfo.pName2 ={pName}");
                }
            }
            catch
            {
            }
            // The match ignores case but is otherwise exact: "firefox" becomes "Mozilla Firefox",
            // but "firefox.exe" does not.
            if (!string.IsNullOrEmpty(pName) && pName.Equals("Firefox", StringComparison.InvariantCultureIgnoreCase))
            {
                pName = "Mozilla Firefox";
            }
            return pName;
        }

        /// <summary>
        /// The first sighting of a Url records the time and is reported. Repeats are suppressed
        /// until CleanUpFoundWebs drops the entry. Example: a Url reported at 0 s is suppressed at
        /// 5 s, removed at the first tick after 20 s, and then reported again.
        /// </summary>
        private bool ShouldReport(WebBlocked webBlocked)
        {
            if (_foundWebs.ContainsKey(webBlocked.Url))
            {
                return false;
            }
            _foundWebs.Add(webBlocked.Url, DateTime.Now);
            return true;
        }

        private void CleanUpFoundWebs()
        {
            // Keys are copied to a list before removal because changing a Dictionary while
            // enumerating it throws.
            _foundWebs
                .Where(kv => (DateTime.Now - kv.Value).TotalSeconds > 20)
                .Select(kv => kv.Key)
                .ToList()
                .ForEach(k =>
                {
                    _foundWebs.Remove(k);
                });
        }
        #endregion Event Timer

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);

        }

        /// <summary>
        /// Disposes the worker, then stops and disposes the current polling timer.
        /// </summary>
        protected virtual void Dispose(bool clean)
        {
            _bw.Dispose();
            _timer?.Stop();
            _timer?.Dispose();
        }
    }
}
