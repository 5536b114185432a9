/*
 * Runs the real-time protection station, which starts and stops the engine's real-time scanning
 * through EngineServer tasks and follows the settings stored in DbClient. The constructor maps
 * stop, settings-update and restart messages to handlers. It also registers callbacks on SsServer,
 * which the engine uses to check the whitelist, report blocked processes and send status messages.
 * Engine messages go into a concurrent queue that a one-shot 250 ms timer drains and reports,
 * rearming while the background worker is busy. The worker blocks on the StartRealTime task, and
 * once it ends the timer marks the station Stopped. A pause deadline in the settings stops the
 * engine and arms a second timer that clears the deadline when it expires.
 */
using ElreRo.Common;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Enums;
using ElreRo.Common.Comunication.Response;
using ElreRo.Common.Database;
using ElreRo.Common.Entities;
using ElreRo.Hub.Comunication;
using ElreRo.Hub.EngineGate;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace ElreRo.Hub.Stations
{
    public class RealTimeScanStation : BaseStation, IDisposable
    {
        /// <summary>
        /// Runs _bw_DoWork; its IsBusy flag tells timer_Elapsed whether to keep polling or to mark
        /// the station Stopped.
        /// </summary>
        private BackgroundWorker _bw;
        /// <summary>
        /// One-shot drain timer for the message queue, created by StartTimer and rearmed from
        /// timer_Elapsed.
        /// </summary>
        private Timer _timer;
        /// <summary>
        /// One-shot timer that fires PauseFinished when the stored pause ends; set to null when no
        /// pause is pending.
        /// </summary>
        private Timer _pauseTimer;
        /// <summary>
        /// Snapshot of the stored whitelist, reloaded each time StartRequested goes on to launch
        /// the worker.
        /// </summary>
        private HashSet<WhiteListItem> _whiteList;

        /// <summary>
        /// Copied from the settings at each StartRequested and echoed in every RealTimeResponse; it
        /// is random until the first copy.
        /// </summary>
        private Guid _realtimeChangeHash = Guid.NewGuid();

        /// <summary>
        /// Filled from engine callbacks on thread-pool threads and emptied on the timer thread, so
        /// a concurrent queue is used.
        /// </summary>
        private ConcurrentQueue<Envelope> _messages = new ConcurrentQueue<Envelope>();
        /// <summary>
        /// True only when anti-ransomware is enabled, premium features are available and at least
        /// one protected path was sent.
        /// </summary>
        private bool _arwStarted;

        /// <summary>
        /// Mirrors RealTimeScanEnabled as the worker last read it; SettingsUpdated compares it with
        /// new settings to decide on a restart.
        /// </summary>
        private bool _rtActive;
        /// <summary>
        /// Last settings snapshot this station applied; SettingsUpdated diffs fresh settings
        /// against it.
        /// </summary>
        private SettingsModel _settings;
        /// <summary>
        /// Serialises SettingsUpdated, including its delayed retries, which run on other threads.
        /// </summary>
        private object _settingsChangedLock = new object();
        /// <summary>
        /// Threats reported since the last history update; timer_Elapsed adds it to the stored
        /// total and then resets it.
        /// </summary>
        private int threatsFound;

        public RealTimeScanStation()
        {
            Station = Station.RealTimeManger;
            FileLogger.Log(LogDebug,$"{Station} constructor");
            TryCatch.Exec(() =>
            {
                // Baseline for the first RtChange comparison in SettingsUpdated.
                _settings = DbClient.Instance.GetSettings();
                // Dispatch table from incoming message types to handlers; Restart is the public
                // override, so it serves both callers and messages.
                _actionMap = new Dictionary<MessageType, Action<Envelope>>
                {
                    { MessageType.StopRequested, StopRequested},
                    { MessageType.SettingsUpdated, SettingsUpdated},
                    { MessageType.Restart, Restart},
                };

                _bw = new BackgroundWorker();
                _bw.DoWork += _bw_DoWork;
                _bw.RunWorkerCompleted += _bw_RunWorkerCompleted;

                // The callbacks are wired before StartRequested, so engine messages sent while
                // starting, such as Stared, reach this station.
                SsServer.Instance.RealTime_CheckIsWhiteListed_Callback = CheckIsWhiteListed;
                SsServer.Instance.RealTime_BlockProcessAction_Callback = BlockProcessAction;
                SsServer.Instance.RealTime_DebugMesegesRegistratorAction_Callback = DebugMesegesRegistratorAction;
                SsServer.Instance.RealTime_MesegesRegistrator_Callback = MesegesRegistrator;

                // May return early and leave the station Stopped when there is no engine path or a
                // license key is empty.
                StartRequested(null);

                var settings = DbClient.Instance.GetSettings();
                // A pause that is still in the future at construction must be applied once the
                // engine is actually running.
                if (settings.RealTimePausedTill != null && settings.RealTimePausedTill.Value > DateTime.Now)
                {
                    // Polls every 10 ms until MesegesRegistrator sets Running on the Stared
                    // message, then lets CheckForPause stop the engine and arm the pause timer.
                    Task.Factory.StartNew(() =>
                    {
                        while (GetStatus() != StationStatus.Running)
                        {
                            Task.Delay(10).Wait();
                        }
                        CheckForPause();
                    }, TaskCreationOptions.LongRunning);
                }
            }, ex =>
            {
                // Construction failures are logged and reported as Critical instead of being
                // thrown to the creator.
                FileLogger.Log(LogError,$"Exception at RealTimeScanManager contructor :{ex}");
                Report(GetEnvelopeBase($"Exception at RealTimeScanManager contructor:{ex}", MessageType.Critical));
            });
        }

        public override void Restart(Envelope envelope = null)
        {
            TryCatch.Exec(() =>
            {
                FileLogger.Log(LogDebug,$"{Station} restart Start");
                // StopRequested only acts when the status is Running, so it is sent again below in
                // case the first call was ignored.
                StopRequested(envelope);
                FileLogger.Log(LogDebug,$"{Station} stop requested");
                long cnt = 0;
                // Stopped is set by timer_Elapsed after the worker finishes; the stop is re-sent
                // when cnt is 3, 6, 9 and so on, about every three seconds.
                while (GetStatus() != StationStatus.Stopped)
                {
                    cnt++;
                    FileLogger.Log(LogDebug,
                        $"{Station}- status :{GetStatus()} waiting for stop :{cnt} ");
                    Task.Delay(1000).Wait();
                    if (cnt % 3 == 0)
                    {
                        StopRequested(envelope);
                    }
                }

                FileLogger.Log(LogDebug,$"{Station} stoped, requesting start ");
                // StartRequested can leave the status Stopped (no engine or licenses), in which
                // case the wait below ends at once.
                StartRequested(envelope);
                // Ends when the status leaves Starting, normally on Running from the engine's
                // Stared message.
                while (GetStatus() == StationStatus.Starting)
                {
                    FileLogger.Log(LogDebug,$"{Station} waiting for start ");
                    Task.Delay(1000).Wait();
                }

                Task.Delay(1000).Wait();
                FileLogger.Log(LogDebug,$"{Station} - status - {GetStatus()}   restart End");
            }, ex =>
            {
                FileLogger.Log(LogError,$"{Station} Exception at Restart :{ex}");
                Report(GetEnvelopeBase($"Exception  at Restart:{ex}", MessageType.Critical));
            });
        }

        private void StartRequested(Envelope envelope)
        {
            TryCatch.Exec(() =>
            {

                FileLogger.Log(LogDebug,$"{Station} StartRequested ");
                // An empty EnginePath from EngineGetter is treated as having no virus definitions.
                var egetter = new EngineGetter();
                var settings = DbClient.Instance.GetSettings();
                // The hash is copied before any early return, so even the responses built for
                // failed starts carry the current value.
                _realtimeChangeHash = settings.RealTimeScanChangeHash;
                FileLogger.Log(LogDebug,$"{Station} RealTimeScanChangeHash   SET  !!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                if (string.IsNullOrEmpty(egetter.EnginePath))
                {
                    FileLogger.Log(LogDebug,$"{Station} no virus definitions, exiting ");
                    SetStatus(StationStatus.Stopped, null, MessageType.Warning);
                    return;
                }

                FileLogger.Log(LogDebug,$"{Station} RealTimePausedTill:{settings.RealTimePausedTill}");
                if (string.IsNullOrEmpty(settings.SDK) || string.IsNullOrEmpty(settings.ARW))
                {
                    SetStatus(StationStatus.Stopped, getBaseRealTimeResponse("ne"), MessageType.Warning);
                    FileLogger.Log(LogDebug,$"{Station} stoping - no licenses");
                    return;
                }

                // A failed PrepareRealTime is only logged; the start continues.
                if (!EngineServer.StartTaskWithDefaultResult(EngineTaskType.PrepareRealTime, false))
                {
                    FileLogger.Log(LogDebug,$"{Station} PrepareRealTime Failed");
                }

                // Paths are joined with semicolons, e.g. protected paths A and B become "A;B"; an
                // empty list still sends "" and leaves _arwStarted false.
                if (settings.AntiRansomwareEnabled && settings.IsPremiumFeaturesAvailable())
                {
                    var paths = settings.ProtectedPaths.ToArray();
                    _arwStarted = paths.Length != 0;
                    FileLogger.Log(LogDebug,$"{Station} AddProtectedPaths :{string.Join(";", paths)})");
                    EngineServer.StartTask(EngineTaskType.AddArwProtectedPaths, string.Join(";", paths));
                    EngineServer.StartTask(EngineTaskType.AddArwTrustedPaths, string.Join(";", settings.TrustedPaths.ToArray()));
                }
                else
                {
                    _arwStarted = false;
                    // Sending an empty string clears the protected paths when anti-ransomware is
                    // off or premium features are missing.
                    EngineServer.StartTask(EngineTaskType.AddArwProtectedPaths, "");
                    FileLogger.Log(LogDebug,$"{Station} AddProtectedPaths NO PATH");
                }

                // A result of 0, which is also the default, means real-time is not loaded; any
                // other value, including 1 for loaded, skips the start.
                if (EngineServer.StartTaskWithDefaultResult(EngineTaskType.IsRealTimeLoaded, 0) == 0)
                {
                    // A start is only attempted from Stopped; other statuses are reported and left
                    // alone.
                    if (GetStatus() != StationStatus.Stopped)
                    {
                        FileLogger.Log(LogDebug,$"{Station} Can't start engine with status {GetStatus()} ");
                        Report(GetEnvelopeBase($"Can't start engine with status {GetStatus()}"));
                        return;
                    }

                    _whiteList = DbClient.Instance.GetWhiteList();

                    FileLogger.Log(LogDebug,$"{Station} WaitTillCanStart");
                    WaitTillCanStart();

                    FileLogger.Log(LogDebug,$"{Station} WaitTillCanStart - Can start");
                    // Starting is set before the worker launches; Running comes later from
                    // MesegesRegistrator when the engine sends Stared.
                    SetStatus(StationStatus.Starting, null, MessageType.Warning);
                    // RunWorkerAsync makes IsBusy true before it returns, so the first timer tick
                    // 250 ms later sees a busy worker and keeps polling.
                    _bw.RunWorkerAsync();
                    StartTimer();

                }
                else
                {
                    FileLogger.Log(LogDebug,$"{Station}:StartRequested - API IS STARTING NO ACTIONS ");
                }

            }, ex =>
            {
                FileLogger.Log(LogError,$"{Station} Exception at StartRequested :{ex}");
                Report(GetEnvelopeBase($"Exception  at StartRequested:{ex}", MessageType.Critical));
            });
        }

        private void StopRequested(Envelope envelope)
        {
            TryCatch.Exec(() =>
            {
                // Only a Running station can be stopped; other statuses are reported and the
                // request is dropped.
                if (!GetStatus().Equals(StationStatus.Running))
                {
                    Report(GetEnvelopeBase($"Can't Stop engine with status {GetStatus()}"));
                    return;
                }

                FileLogger.Log(LogDebug,$"{Station} - Sender:{envelope?.Sender} WaitTillCan STOP ");
                WaitTillCanStart();

                FileLogger.Log(LogDebug,$"{Station} - Sender:{envelope?.Sender} WaitTillCan STOP - Can STOP");
                // Only Stopping is set here; Stopped follows in timer_Elapsed once the worker is
                // no longer busy.
                SetStatus(StationStatus.Stopping, null, MessageType.Warning);
                EngineServer.StartTask(EngineTaskType.UnloadRealTime);

            }, ex =>
            {
                FileLogger.Log(LogError,$"{Station} Exception at StopRequested :{ex}");
                Report(GetEnvelopeBase($"Exception  at StopRequested:{ex}", MessageType.Critical));
            });
        }

        private void SettingsUpdated(Envelope envelope)
        {
            lock (_settingsChangedLock)
            {
                TryCatch.Exec(() =>
                {
                    var newSettings = DbClient.Instance.GetSettings();
                    // RtChange classifies how the fresh settings differ from the last applied
                    // snapshot in _settings.
                    var rtChange = newSettings.RtChange(_settings);
                    FileLogger.Log(LogDebug, $"{Station} - SettingsUpdated start - RtChange: {rtChange}");
                    if (rtChange == RtChangeType.NoChange)
                    {
                        FileLogger.Log(LogDebug, $"{Station} - SettingsUpdated NoChange, exiting");
                        return;
                    }
                    // A Restart-type change is ignored when the enabled flag matches _rtActive and
                    // AppStatus and SDK are unchanged; the new settings are still adopted.
                    if (rtChange == RtChangeType.Restart && _rtActive == newSettings.RealTimeScanEnabled &&
                        newSettings.AppStatus == _settings.AppStatus && newSettings.SDK == _settings.SDK)
                    {
                        _settings = newSettings;
                        FileLogger.Log(LogDebug, $"{Station} - SettingsUpdated Restart, but no reason, exiting  ");
                        return;
                    }
                    // The loaded query returns 0 when not loaded and 1 when loaded; any other
                    // value is treated as the engine still starting.
                    if (EngineServer.StartTaskWithDefaultResult(EngineTaskType.IsRealTimeLoaded, 0) == 0)
                    {
                        _settings = newSettings;
                        FileLogger.Log(LogDebug, $"{Station} - IsLoaded=false lets start");
                        StartRequested(null);
                    }
                    else if (EngineServer.StartTaskWithDefaultResult(EngineTaskType.IsRealTimeLoaded, 0) == 1)
                    {
                        FileLogger.Log(LogDebug, $"{Station} - IsLoaded=true ");
                        // _settings has not changed since rtChange was computed, so this compares
                        // the same two snapshots again.
                        switch (newSettings.RtChange(_settings))
                        {
                            case RtChangeType.Pause:
                                FileLogger.Log(LogDebug, $"{Station} RtChangeType.Pause");
                                CheckForPause();
                                break;
                            case RtChangeType.Simple:
                                // Turning real-time on or off cancels any pending pause and clears
                                // the stored deadline before restarting.
                                if (_settings.RealTimeScanEnabled != newSettings.RealTimeScanEnabled)
                                {
                                    FileLogger.Log(LogDebug, $"{Station} RtChangeType.Simple STOP _pauseTimer");
                                    _pauseTimer?.Stop();
                                    _pauseTimer?.Dispose();
                                    _pauseTimer = null;
                                    newSettings.RealTimePausedTill = null;
                                    DbClient.Instance.SaveSettings(newSettings);
                                }
                                StartRequested(null);
                                break;
                            case RtChangeType.Restart:
                                // Only a change in the enabled flag or AppStatus restarts here; if
                                // only SDK changed, the loaded engine is left running.
                                if (_rtActive != newSettings.RealTimeScanEnabled || newSettings.AppStatus != _settings.AppStatus)
                                {
                                    Restart(null);
                                }
                                break;
                            case RtChangeType.NoChange:
                                break;
                        }
                        // Adopted only after the change is handled, so the handlers above still
                        // see the old values.
                        _settings = newSettings;
                    }
                    else
                    {
                        FileLogger.Log(LogDebug,
                            $"{Station}:SettingsUpdated api is starting, will ignore settings change for now ");
                        // Retries after a second on another thread; _settings is still the old
                        // snapshot, so the retry detects the same change.
                        Task.Factory.StartNew(() =>
                        {
                            Task.Delay(1000).Wait();
                            SettingsUpdated(null);
                        });
                    }
                },
                    ex =>
                    {
                    FileLogger.Log(LogError, $"{Station} Exception at SettingsUpdated :{ex}");
                        Report(GetEnvelopeBase($"Exception  at SettingsUpdated:{ex}", MessageType.Critical));
                    });
            }
        }

        private void CheckForPause()
        {
            FileLogger.Log(LogDebug,$"{Station} CheckForPause ");
            // Fresh settings are read into a local, so the field is not changed here.
            var settings = DbClient.Instance.GetSettings();
            // An active pause arms the pause timer and stops the engine; an expired or absent
            // pause leads to a reset or a start.
            if (settings.RealTimePausedTill != null && settings.RealTimePausedTill.Value > DateTime.Now)
            {
                FileLogger.Log(LogDebug,$"{Station} CheckForPause  FOUND valid PAUSE");
                _pauseTimer?.Stop();
                _pauseTimer?.Dispose();
                _pauseTimer = new Timer
                {
                    AutoReset = false
                };
                // Milliseconds until the deadline, e.g. a pause ending 30 minutes from now gives
                // 1,800,000.
                var interval = (settings.RealTimePausedTill.Value - DateTime.Now).TotalMilliseconds;
                FileLogger.Log(LogDebug,$"{Station} RtChangeType.Pause interval {interval}");
                // System.Timers.Timer rejects intervals above int.MaxValue (about 24.8 days), so
                // longer pauses stop the engine without arming a timer.
                if (interval < int.MaxValue)
                {
                    _pauseTimer.Elapsed += PauseFinished;
                    _pauseTimer.Interval = interval;
                    _pauseTimer.Start();
                    FileLogger.Log(LogDebug,$"{Station} RtChangeType.Pause _pauseTimer started");
                }

                // Has an effect only when the station is Running.
                StopRequested(null);
            }
            else
            {
                FileLogger.Log(LogDebug,
                    $"{Station} CheckForPause  no valid PAUSE   newSettings.RealTimePausedTill:{settings.RealTimePausedTill}");
                // An expired deadline is only cleared and saved here; no start is requested in
                // that branch.
                if (settings.RealTimePausedTill.HasValue)
                {
                    settings.RealTimePausedTill = null;
                    DbClient.Instance.SaveSettings(settings);
                }
                else
                {
                    StartRequested(null);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the pause deadline passes; it clears the stored
        /// deadline and releases the timer.
        /// </summary>
        private void PauseFinished(object sender, ElapsedEventArgs e)
        {
            FileLogger.Log(LogDebug,$"{Station} PauseFinished");
            var newSetting = DbClient.Instance.GetSettings();
            newSetting.RealTimePausedTill = null;
            DbClient.Instance.SaveSettings(newSetting);
            _pauseTimer?.Stop();
            _pauseTimer?.Dispose();
            _pauseTimer = null;
            FileLogger.Log(LogDebug,$"{Station} PauseFinished END");
        }
        /// <summary>
        /// Engine debug output, logged only, with the raw number cast to MessageType for the label.
        /// </summary>
        private void DebugMesegesRegistratorAction(int msgType, string message)
        {
            FileLogger.Log(LogDebug,$"SDK:{(MessageType)msgType}:{message}");
        }
        /// <summary>
        /// Returns to the engine caller at once and does the status update and queueing on the
        /// thread pool.
        /// </summary>
        private void MesegesRegistrator(int msgType, string message)
        {
            Task.Run(async () =>
            {
                await Task.Delay(1);

                // The Stared message marks the station Running; a full response is attached only
                // when real-time scanning is enabled.
                if (msgType == (int)MessageType.Stared)
                {
                    if (_settings.RealTimeScanEnabled)
                    {
                        SetStatus(StationStatus.Running, getBaseRealTimeResponse("sdk"), MessageType.Warning);
                    }
                    else
                    {
                        SetStatus(StationStatus.Running, null, MessageType.Warning);
                    }
                }

                // Each message, including Stared, is queued for timer_Elapsed to forward.
                _messages.Enqueue(GetEnvelopeBase(message, (MessageType)msgType));
            });
        }



        /// <summary>
        /// Reports the blocked process and the path it tried to access as an ArwBlocked message,
        /// and returns true on every call.
        /// </summary>
        private bool BlockProcessAction(string processPath,string accessPath)
        {
            FileLogger.Log(LogDebug,$"{Station} BlockProcessAction");
            Report(GetEnvelopeBase(new ArwBlocked
            {
                AppPath = processPath,
                FilePath = accessPath 
            }, MessageType.ArwBlocked));
            FileLogger.Log(LogDebug,$"{Station} BlockProcessAction REPORTED");
            return true;
        }

        /// <summary>
        /// Errors from the database lookup are logged and treated as not whitelisted.
        /// </summary>
        private bool CheckIsWhiteListed(string path, bool remote)
        {
            try
            {
                return DbClient.Instance.IsWhiteListed(path, remote);
            }
            catch (Exception ex)
            {
                FileLogger.Log(LogError,$"{ex}");
            }

            return false;
        }

        private void _bw_DoWork(object sender, DoWorkEventArgs e)
        {
            TryCatch.Exec(() =>
                {
                    var settings = DbClient.Instance.GetSettings();
                    // The licenses are checked again because settings may have changed since
                    // StartRequested; this path reports "no" where StartRequested reports "ne".
                    if (string.IsNullOrEmpty(settings.SDK) || string.IsNullOrEmpty(settings.ARW))
                    {
                        SetStatus(StationStatus.Stopped, getBaseRealTimeResponse("no"), MessageType.Warning);
                        FileLogger.Log(LogDebug,$"{Station} stoping - no licenses");
                        _rtActive = false;
                        return;
                    }

                    if (!EngineServer.StartTaskWithDefaultResult(EngineTaskType.PrepareRealTime, false))
                    {
                        FileLogger.Log(LogDebug,$"{Station} PrepareRealTime Failed");
                    }


                    // Recorded before the engine starts, so SettingsUpdated sees the state this
                    // run started with.
                    _rtActive = settings.RealTimeScanEnabled;

                    bool report = true;
                    // While the blocking StartRealTime call runs, an empty report is sent every
                    // 500 ms; the captured local report flag ends the loop.
                    Task.Factory.StartNew(() =>
                    {
                        while (report)
                        {
                            Report(GetEnvelopeBase(""));
                            Task.Delay(500).Wait();
                        }
                    }, TaskCreationOptions.LongRunning);
                    // -55 is the value before the task runs; -888 is the default returned if the
                    // engine task yields no result.
                    int status = -55;

                    // Waiting here keeps the worker busy for as long as the engine's real-time run
                    // lasts, which keeps the drain timer rearming.
                    Task.Factory.StartNew(() =>
                    {
                        status = EngineServer.StartTaskWithDefaultResult(EngineTaskType.StartRealTime, -888);
                    },TaskCreationOptions.LongRunning).Wait();
                    report = false;

                    // BackgroundWorker always passes a DoWorkEventArgs, so on normal return the
                    // stop message with the status code is reported.
                    if (e == null)
                    {
                        FileLogger.Log(LogDebug,$"{Station} StartRealTime Started:{status}");
                        Report(GetEnvelopeBase(getBaseRealTimeResponse("e==null")));
                    }
                    else
                    {
                        FileLogger.Log(LogDebug,$"{Station} StartRealTime STopping:{status}");
                        Report(GetEnvelopeBase($"STOPPED WITH CODE:{status}"));
                    }
                },
                ex =>
                {
                    FileLogger.Log(LogError,$"{Station} Exception at _bw_DoWork :{ex}");
                    Report(GetEnvelopeBase($"{Station} Exception at _bw_DoWork{ex}", MessageType.Critical));
                });
        }

        /// <summary>
        /// Asks the engine twice; a result of 1 means true and any other value means false.
        /// </summary>
        private RealTimeResponse getBaseRealTimeResponse(string infoMsg)
        {
            return new RealTimeResponse
            {
                Arw = _arwStarted,
                Initialized = (EngineServer.StartTaskWithDefaultResult(EngineTaskType.IsRealTimeLoaded, 0) == 1),
                Started = (EngineServer.StartTaskWithDefaultResult(EngineTaskType.IsRealTimeRuning, 0) == 1),
                RealtimeChangeHash = _realtimeChangeHash,
                InfoMsg = infoMsg
            };
        }

        /// <summary>
        /// Only logs; the Stopped status is set by timer_Elapsed when it sees the worker is no
        /// longer busy.
        /// </summary>
        private void _bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            FileLogger.Log(LogDebug,$"{Station} ENGINE STOPED????!!!!");
        }

        private void StartTimer()
        {
            TryCatch.Exec(() =>
            {
                _timer = new Timer();
                _timer.Interval = 250;
                _timer.Elapsed += timer_Elapsed;
                // One-shot, so ticks never overlap; timer_Elapsed decides whether to start it
                // again.
                _timer.AutoReset = false;
                _timer.Start();
            }, ex =>
            {
                Report(GetEnvelopeBase($"Exception at StartTimer:{ex}", MessageType.Critical));
            });
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TryCatch.Exec(() =>
            {
                // Drains everything queued so far, and each envelope is stamped with the station's
                // status at the time it is sent.
                while (_messages.TryDequeue(out var envelope))
                {
                    envelope.StationStatus = GetStatus();

                    if (envelope.Type == MessageType.Threat)
                    {
                        // Threat text is parsed into a ScanedItem; text that parses to null is
                        // dropped and not counted.
                        var data = ScanedItem.Parse(envelope.Text);
                        if (data != null)
                        {
                            var report = GetEnvelopeBase(data);
                            report.Type = MessageType.Threat;
                            Report(report);
                            threatsFound++;
                        }
                    }
                    else
                    {
                        Report(envelope);
                    }
                }

                // The history is written once per tick, e.g. three threats in one tick add 3 to
                // TotalThreatsFound, then the counter resets.
                if (threatsFound > 0)
                {
                    var history = DbClient.Instance.GetHistory();
                    history.TotalThreatsFound += threatsFound;
                    DbClient.Instance.UpdateHistory(history);
                    threatsFound = 0;
                }
            }, ex =>
            {
                FileLogger.Log(LogError,$"{Station} Error in timer_Elapsed: {ex}");
                Report(GetEnvelopeBase($"Error in timer_Elapsed:{ex}", MessageType.Critical));
            }, () =>
            {
                // Rearms while the worker is busy, giving a drain about every 250 ms plus
                // processing time; after the worker ends, the station is marked Stopped.
                if (_bw.IsBusy)
                {
                    _timer.Start();
                }
                else
                {
                    FileLogger.Log(LogDebug,$"{Station} Scan Stopped");
                    SetStatus(StationStatus.Stopped, getBaseRealTimeResponse("no bussy"),
                        MessageType.Warning);
                }
            });
        }

        public void Dispose()
        {
            // Releases the worker and both timers; SuppressFinalize follows the standard dispose
            // pattern.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool clean)
        {
            _bw.Dispose();
            _timer?.Stop();
            _timer?.Dispose();
            _pauseTimer?.Stop();
            _pauseTimer?.Dispose();
        }
    }
}
