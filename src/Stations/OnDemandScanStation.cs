/*
 * Runs on-demand folder scans, either requested by a user or triggered by the scheduler. A start
 * message stores the scan model and starts a path finder that queues paths in the background. A
 * worker task takes those paths in chunks and hands them to a pool of scanner wrappers that grows
 * to six, and it slows down when a CPU sampling timer reports heavy load. Engine callbacks
 * registered on the server push messages into a concurrent queue, and a 200 ms one-shot timer
 * drains that queue to record infections and report progress. When the worker ends, that timer
 * reports the final totals, writes scan history and sets the station to Stopped. Each step checks
 * the station status (Stopped, Starting, Started, Stopping), so the handlers and the worker poll
 * GetStatus instead of signalling one another.
 */
using ElreRo.Common;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Enums;
using ElreRo.Common.Comunication.Response;
using ElreRo.Common.Database;
using ElreRo.Common.Entities;
using ElreRo.Common.Extensions;
using ElreRo.Hub.Comunication;
using ElreRo.Hub.EngineGate;
using ElreRo.Hub.FileCounter;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace ElreRo.Hub.Stations
{
    /// <summary>
    /// Implements IDisposable so the two timers and the performance counters it creates lazily can
    /// be released.
    /// </summary>
    public class OnDemandScanStation : BaseStation, IDisposable
    {

        #region Private        
        /// <summary>
        /// One-shot reporting timer created by StartTimer; timer_Elapsed rearms it for as long as
        /// _bwIsBusy stays true.
        /// </summary>
        private Timer _timer;
        private BackgroundFileCounter _fileCounter;
        /// <summary>
        /// Grows by the number of entries in each dispatched chunk, not by files counted inside a
        /// scanner; ReportProgress divides it by the path finder's file count.
        /// </summary>
        private long _filesScanned;
        private OnDemandSheduler _scheduler;
        private DateTime _scanStart;
        private OnDemandModel _onDemandModel;
        private OnDemandModel _quickScanModel;
        /// <summary>
        /// Passed to AddToInfections; StartRequested clears it and DoWorkAsync sets it once the
        /// main pass has finished, before the retry pass.
        /// </summary>
        private bool _reScanStarted;
        private InfectionsHolder _infectionsHolder = new InfectionsHolder();
        private SynchronizedCollection<Envelope> _messages = new SynchronizedCollection<Envelope>();
        /// <summary>
        /// Filled by MesegesRegistrator from engine callbacks and emptied only by ReportFromQueue,
        /// so DoWorkAsync can wait on IsEmpty to know every message has been processed.
        /// </summary>
        private ConcurrentQueue<Envelope> _messagesQ = new ConcurrentQueue<Envelope>();
        private Timer _cpuCounterTimer;
        /// <summary>
        /// Last progress percentage computed by ReportProgress; GetPathsChunkToScan stops grouping
        /// paths once it goes above 90.
        /// </summary>
        private float _progres;
        private object whiteListLock = new object();
        private PerformanceCounter _cpuCounter;
        private PerformanceCounter _processCpuCounter;
        private PerformanceCounter _diskCounter;
        /// <summary>
        /// Written only by the CPU sampling timer; read without locking by the throttle in
        /// DoWorkAsync and by the progress log lines.
        /// </summary>
        private float _cpuLoad;
        private float _diskLoad;
        private float _processCpuLoad;
        private Task _cleanUptask;
        /// <summary>
        /// True only while DoWorkAsync runs on its worker task; timer_Elapsed uses it to decide
        /// between rearming and sending the final report.
        /// </summary>
        private bool _bwIsBusy;
        private object _messagesLock = new object();
        /// <summary>
        /// Kept false during the warm-up scan; StartRequested waits on it, and MesegesRegistrator
        /// drops every engine message while it is false.
        /// </summary>
        public bool DefinitionsCacheCreated = true;
        /// <summary>
        /// Background enumerator for the requested paths: FoundPaths is the queue the worker pulls
        /// from, IsFinished marks the end of enumeration, and GetFileCount is the divisor for
        /// progress.
        /// </summary>
        private OndemandFileCounter _justPathFinder = new OndemandFileCounter();
        private List<float> _cpuLoadHistory = new List<float>();
        private List<float> _diskLoadHistory = new List<float>();
        /// <summary>
        /// Scanner pool: StartRequested seeds one entry, DoWorkAsync adds at most one per chunk
        /// while Count is below 6, and the cleanup task empties it; StartRequested will not start
        /// until it is empty.
        /// </summary>
        private ConcurrentBag<ScannerWrap> _scanners = new ConcurrentBag<ScannerWrap>();
        #endregion

        #region Construct
        /// <summary>
        /// Wires message handling and engine callbacks, then starts a self-rearming timer that
        /// samples CPU, disk and service-process load for the whole life of the station.
        /// </summary>
        public OnDemandScanStation():base()
        {
            Station = Station.FolderScanStation;
            TryCatch.Exec(() =>
            {
                FileLogger.Log(LogDebug, $"{Station} constructor");
                _filesScanned = 0;
                // Maps the three message types this station handles to their handlers.
                _actionMap = new Dictionary<MessageType, Action<Envelope>>();
                _actionMap.Add(MessageType.StartRequestedUser, StartRequested);
                _actionMap.Add(MessageType.StopRequestedUser, StopRequested);
                _actionMap.Add(MessageType.ScanPathsReceived, QuickScanDataReceived);

                // Both callbacks are invoked from the server side while scans run, so they can run
                // concurrently with the worker and the reporting timer.
                SsServer.Instance.Ondemand_CheckIsWhiteListed_Callback = CheckIsWhiteListed;
                SsServer.Instance.Ondemand_MesegesRegistrator_Callback = MesegesRegistrator;

                _fileCounter = new BackgroundFileCounter();
                _onDemandModel = new OnDemandModel();
          
                _scheduler = new OnDemandSheduler(this);
                // With AutoReset false, the Start call at the end of the handler rearms it, so a
                // new sample only begins 10 ms after the previous one has finished and samples
                // never overlap.
                _cpuCounterTimer = new Timer();
                _cpuCounterTimer.Interval = 10;
                _cpuCounterTimer.Elapsed += (s, e) =>
                {
                    try
                    {
                        if (_cpuCounter == null)
                        {
                            // A rate counter's first NextValue gives no meaningful reading, so
                            // each counter is primed once and followed by a 500 ms wait before its
                            // values are used.
                            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
                            _cpuCounter.NextValue();
                            Task.Delay(500).Wait();
                        }
                        if (_diskCounter == null)
                        {
                            // The disk counter is created only when the PhysicalDisk category
                            // exists; otherwise it stays null, and the disk load below falls back
                            // to 100 - 75 = 25.
                            if (PerformanceCounterCategory.GetCategories().FirstOrDefault(c => c.CategoryName == "PhysicalDisk") != null)
                            {
                                _diskCounter = new PerformanceCounter("PhysicalDisk", "% Idle Time", "_Total", true);
                                _diskCounter.NextValue();
                                Task.Delay(500).Wait();
                            }
                        }

                        if (_processCpuCounter == null)
                        {
                            try
                            {
                                // The service-process counter is created only while a process of
                                // that name is running; if creation fails it stays null and the
                                // next tick tries again.
                                if (Process.GetProcessesByName("ElreRo.WinService").Any())
                                {
                                    _processCpuCounter = new PerformanceCounter("Process", "% Processor Time", "ElreRo.WinService");
                                    _processCpuCounter.NextValue();
                                    Task.Delay(500).Wait();
                                }
                            }
                            catch
                            {
                                _processCpuCounter = null;
                            }
                        }

                        // Each tick takes a reading, waits 50 ms and reads again, so _cpuLoad
                        // covers that 50 ms window; processCpuLoadPoint keeps the first process
                        // reading for the comparison below.
                        _cpuCounter.NextValue();
                        _diskCounter?.NextValue();
                        var processCpuLoadPoint = _processCpuCounter?.NextValue() ?? 75;
                        Task.Delay(50).Wait();
                        _cpuLoad = _cpuCounter.NextValue();
                        // Converts idle time to busy time, for example 30 % idle gives a disk load
                        // of 70.
                        _diskLoad = 100 - (_diskCounter?.NextValue() ?? 75);

                        if (_processCpuCounter == null)
                        {
                            _processCpuLoad = _cpuLoad;
                        }
                        else
                        {
                            // Scales total CPU by the service process's share. For example, total
                            // 50 %, process readings 200 and 160, and 8 processors give 50 / 100 *
                            // 160 / 8 = 10. With no process counter the throttle uses total CPU
                            // instead.
                            _processCpuLoad = _cpuLoad / 100 * Math.Min((_processCpuCounter?.NextValue() ?? 75), (processCpuLoadPoint)) / Environment.ProcessorCount;
                        }                       
                    }
                    catch
                    { }
                    // Runs after the catch, so sampling continues even when a read or counter
                    // creation throws.
                    _cpuCounterTimer.Start();
                };
                _cpuCounterTimer.AutoReset = false;
                _cpuCounterTimer.Start();
            }, ex =>
            {
                FileLogger.Log(LogError, $"{Station} Exception at OnDemandScanManager constructor :{ex}");
                Report(GetEnvelopeBase($"Exception at OnDemandScanManager constructor :{ex}", MessageType.Error));
            });
        }

        /// <summary>
        /// Runs a throwaway scan to warm the engine definitions. It waits 5 s between tries while
        /// settings, the engine path or an idle station are missing, and an exception retries at
        /// once on another task while the counter stays above zero.
        /// </summary>
        public void CreateDefinitionsCache(int retry = 100)
        {
            // Decremented on every call, including the 5 s waits; only the exception path compares
            // it with zero. The default of 100 allows at most 99 re-runs after exceptions.
            retry--;
            TryCatch.Exec(() =>
            {
                // Cleared first, so a start request and any engine messages wait or are dropped
                // until the warm-up scan has been destroyed.
                DefinitionsCacheCreated = false;
                FileLogger.Log(LogDebug, $"{Station}:CreateDefinitionsCache Start");

                var engineGetter = new EngineGetter();
                var settings = DbClient.Instance.GetSettings();

                if (string.IsNullOrEmpty(settings.SDK) ||
                string.IsNullOrEmpty(settings.ARW) ||
                GetStatus() != StationStatus.Stopped ||
                string.IsNullOrEmpty(engineGetter.EnginePath))
                {
                    Task.Factory.StartNew(() =>
                    {
                        Task.Delay(5000).Wait();
                        CreateDefinitionsCache(retry);
                    });
                    return;
                }

                // Marks the station busy without notifying anyone, so a StartRequested arriving
                // during warm-up sees a status other than Stopped.
                SetStatusNoReport(StationStatus.Started);
                var scanner = new ScannerWrap(0, OndemandScanType.Custom);
                FileLogger.Log(LogDebug, $"{Station}:CreateDefinitionsCache StartScan");
                // Scans an empty path in Retry mode, stops after 10 ms, and waits for Bussy to
                // clear before Destroy, so the wrapper is never destroyed mid-scan.
                scanner.ScanPath(@"", ScanerMode.Retry);
                Task.Delay(10).Wait();
                FileLogger.Log(LogDebug, $"{Station}:CreateDefinitionsCache StopScan");
                scanner.StopScan();

                while (scanner.Bussy)
                {
                    Task.Delay(10).Wait();
                }
                FileLogger.Log(LogDebug, $"{Station}:CreateDefinitionsCache Scan stopped");
                scanner.Destroy();
                FileLogger.Log(LogDebug, $"{Station}:CreateDefinitionsCache Scan destroyed");
                SetStatusNoReport(StationStatus.Stopped);
                FileLogger.Log(LogDebug, $"{Station}:CreateDefinitionsCache FINISHED");
                DefinitionsCacheCreated = true;
            }, ex =>
            {
                FileLogger.Log(LogError, $"{Station}:CreateDefinitionsCache Exception:{ex}");
                // The retry runs at once on a new task, with no 5 s wait.
                if (retry > 0)
                {
                    Task.Run(() => CreateDefinitionsCache(retry));
                }
            });
        }

        /// <summary>
        /// Stores paths and user name sent separately; the next scheduled StartRequested uses them
        /// in place of its own.
        /// </summary>
        private void QuickScanDataReceived(Envelope envelope)
        {
            TryCatch.Exec(() =>
            {
                FileLogger.Log(LogDebug, $"{Station}:QuickScanDataReceived ");
                _quickScanModel = envelope.GetData<OnDemandModel>();
            }, ex =>
            {
                FileLogger.Log(LogError, $"{Station}:QuickScanDataReceived failed:{ex}");
            });
        }

        /// <summary>
        /// Checks status and prerequisites, replaces the model, starts the path finder, seeds the
        /// scanner pool, then launches the worker task and the reporting timer in that order.
        /// </summary>
        private void StartRequested(Envelope envelope)
        {
            TryCatch.Exec(() =>
            {
                FileLogger.Log(LogDebug, $"{Station}:StartRequested");
                // Here _onDemandModel still belongs to the running scan, so only a scheduled scan
                // is stopped and waited out; a user request made during any other active scan gets
                // BadRequest.
                if (GetStatus() != StationStatus.Stopped)
                {
                    FileLogger.Log(LogDebug, $"{Station}:StartRequested - status not stopped");
                    if (_onDemandModel?.Scheduled ?? false)
                    {
                        FileLogger.Log(LogDebug, $"{Station}:StartRequested - status not stopped - scheduled scan");
                        StopRequested(null);
                        while (GetStatus() != StationStatus.Stopped)
                        {
                            Task.Delay(200).Wait();
                        }
                        FileLogger.Log(LogDebug, $"{Station}:StartRequested - status not stopped - scheduled scan STOPPED");
                    }
                    else
                    {
                        Report(GetEnvelopeBase($"Can't start engine with status {GetStatus()}", MessageType.BadRequest));
                        return;
                    }
                }
                var engineGetter = new EngineGetter();

                // A missing engine path or SDK setting ends the request with status Stopped and
                // nothing started.
                if (string.IsNullOrEmpty(engineGetter.EnginePath))
                {
                    FileLogger.Log(LogDebug, $"{Station} no virus definitions, exiting ");
                    SetStatus(StationStatus.Stopped, null, MessageType.Loger);
                    return;
                }

                if (string.IsNullOrEmpty(DbClient.Instance.GetSettings().SDK))
                {
                    FileLogger.Log(LogDebug, $"{Station} no SDK, exiting ");
                    SetStatus(StationStatus.Stopped, null, MessageType.Loger);
                    return;
                }

                _onDemandModel = envelope.GetData<OnDemandModel>();
              
                // An empty path list returns without any status change or report.
                if (_onDemandModel.Paths.Count == 0)
                {
                    FileLogger.Log(LogDebug, $"{Station}:StartRequested No path provided ");
                    return;
                }

                // Waits for the previous run's cleanup task to empty the pool, so scanner ids
                // start again from 1.
                while (_scanners.Count() > 0)
                {
                    FileLogger.Log(LogDebug, $"{Station}:WAITING FOR scanners to be cleaned up ");
                    Task.Delay(1000).Wait();
                }
                
                // A scheduled run takes the user name and paths from the last ScanPathsReceived
                // model, when one has arrived.
                if (_quickScanModel != null && _onDemandModel.Scheduled)
                {
                    _onDemandModel.UserName = _quickScanModel.UserName;
                    _onDemandModel.Paths = _quickScanModel.Paths;
                }
                _reScanStarted = false;
                FileLogger.Log(LogDebug, $"{Station}:StartRequested scanTYpe:{_onDemandModel.ScanType} ");
                _messages = new SynchronizedCollection<Envelope>();

                // Blocks until any warm-up scan finishes, because both use the engine.
                while (!DefinitionsCacheCreated)
                {
                    Task.Delay(100).Wait();
                    FileLogger.Log(LogDebug, $"{Station}:StartRequested - waiting for DefinitionsCacheCreated ");
                }
                SetStatus(StationStatus.Starting, null, MessageType.Loger);
                FileLogger.Log(LogDebug, $"{Station}:StartRequested -SetStatus(StationStatus.Starting) ");
                _filesScanned = 0;
                // The finder starts before the worker, so the first GetPathsChunkToScan call may
                // already find queued paths.
                _justPathFinder.Start(_onDemandModel.Paths);

                while (!_scanners.IsEmpty)
                {
                    ScannerWrap empty;
                    _scanners.TryTake(out empty);
                }
                // Seeds the pool with one scanner; a null result is skipped, and the worker then
                // adds scanners itself.
                var fScannerWrap = CreateScannerWrap();
                if (fScannerWrap != null)
                {
                    _scanners.Add(fScannerWrap);
                }
                // The worker is not awaited: _bwIsBusy brackets DoWorkAsync so the reporting timer
                // knows when to send the final report, and the scheduler is told after the
                // worker's finally block has run.
                Task.Run(async () =>
                {
                    _bwIsBusy = true;
                    await DoWorkAsync(_onDemandModel.Paths);
                    _scheduler.ScanStoppped();
                    FileLogger.Log(LogDebug, $"{Station}:_bw_RunWorkerCompleted");
                    _bwIsBusy = false;
                });
                // The 500 ms pause comes before the first report tick, which lets the worker move
                // the status from Starting to Started.
                Task.Delay(500).Wait();
                StartTimer();
            }, ex =>
            {
                SetStatus(StationStatus.Stopped, null, MessageType.Loger);
                FileLogger.Log(LogError, $"{Station}:StartRequested Exception at StartRequested :{ex}");
            });
        }

        /// <summary>
        /// Acts only on a Started scan; a Starting scan is waited out and then stopped whatever
        /// status it reached, and any other status just re-reports Stopped.
        /// </summary>
        private void StopRequested(Envelope envelope)
        {
            FileLogger.Log(LogDebug, $"{Station}:StopRequested");

            if (!GetStatus().Equals(StationStatus.Started))
            {
                if (GetStatus().Equals(StationStatus.Starting))
                {
                    while (GetStatus().Equals(StationStatus.Starting))
                    {
                        FileLogger.Log(LogDebug, $"{Station}:Can't Stop engine with status {GetStatus()} - waiting for {GetStatus()} END ");
                        Task.Delay(100).Wait();
                    }
                }
                else
                {
                    FileLogger.Log(LogDebug, $"{Station}:Can't Stop engine with status {GetStatus()}");
                    Report(GetEnvelopeBase(StationStatus.Stopped, MessageType.Loger));
                    return;
                }
            }
            // The finder is stopped first so no new paths are queued. Setting Stopping makes the
            // worker leave its dispatch loop, because the loop runs only while the status is
            // Started.
            _justPathFinder.Stop();
            SetStatus(StationStatus.Stopping, null, MessageType.Loger);
            FileLogger.Log(LogDebug, $"{Station}:StopRequested Calling API.StopScan");
            // Only asks the scanners to stop; destroying them and emptying the pool are left to
            // DoWorkAsync and its cleanup task.
            _scanners.ForEach((s) => { s.StopScan(); });
            FileLogger.Log(LogDebug, $"{Station}:StopRequested Calling API.StopScan DONE");
        }

        /// <summary>
        /// Engine log lines go straight to the file log; every other message type is queued as an
        /// envelope whose type is the integer cast back to MessageType.
        /// </summary>
        private void MesegesRegistrator(int msgType, string message)
        {
            if (!DefinitionsCacheCreated)
            {
                return;
            }

            if (msgType == (int)MessageType.EngineLog)
            {
                FileLogger.Log(LogDebug, $"{Station} MesegesRegistrator {message}");
            }
            else
            {
                _messagesQ.Enqueue(GetEnvelopeBase(message, (MessageType)msgType));
            }
        }

        private bool CheckIsWhiteListed(string data, bool remote)
        {
            // Serializes database whitelist lookups, because scanners can call back from several
            // threads at once.
            lock (whiteListLock)
            {
                return DbClient.Instance.IsWhiteListed(data, remote);
            }
        }

        private ScannerWrap CreateScannerWrap()
        {
            FileLogger.Log(LogDebug, $"{Station}:filling _scanners");
            // Ids follow the pool size, so the first pool scanner gets 1, while the warm-up
            // scanner uses 0; a wrapper whose Created flag is false is returned as null, and
            // callers skip it.
            var scanner = new ScannerWrap(_scanners.Count + 1, _onDemandModel.ScanType);
            if (scanner.Created)
            {
                FileLogger.Log(LogDebug, $"{Station}:filling _scanners:scanner created");
                return scanner;
            }
            else
            {
                FileLogger.Log(LogDebug, $"{Station}:filling _scanners:scanner NOT created!!!!");
            }
            return null;
        }

        /// <summary>
        /// Runs the main pass, drains the results, rescans the retry files, updates the schedule,
        /// and finally hands scanner cleanup to a separate long-running task.
        /// </summary>
        private async Task DoWorkAsync(List<string> pathListToScan)
        {
            SettingsModel settings = null;
            await TryCatch.ExecAsync(async () =>
            {
                _progres = 0;
                FileLogger.Log(LogDebug, $"{Station}:_bw_DoWork Start");
                // A fresh holder each run, so counts and retry files never carry over from the
                // previous scan.
                _infectionsHolder = new InfectionsHolder();
                settings = DbClient.Instance.GetSettings();
                if (string.IsNullOrEmpty(settings.SDK))
                {
                    FileLogger.Log(LogDebug, $"{Station}:_bw_DoWork SDK is empty");
                    return;
                }
                // Browser results are collected on a separate, unawaited task, only for non-quick
                // scans with at least one path, so they can be added while files are being
                // scanned.
                Task.Run(() =>
                {
                    if (pathListToScan.Any() && _onDemandModel.ScanType != OndemandScanType.Quick)
                    {
                        _infectionsHolder.AddInfections(new BrowsersStation().GetScanResults(_onDemandModel.UserName));
                    }
                    FileLogger.Log(LogDebug, $"{Station}:_bw_DoWork Start    browser _infections.count:{_infectionsHolder.GetCount()}");
                });

                FileLogger.Log(LogDebug, $"{Station}:will change satus to Started");
                // If a stop arrived while starting, the worker returns here and the finally block
                // still schedules cleanup.
                if (GetStatus() == StationStatus.Starting)
                {
                    SetStatus(StationStatus.Started, null, MessageType.Loger);
                }
                else
                {
                    return;
                }
                FileLogger.Log(LogDebug, $"{Station}:changed satus to Started");
                
                FileLogger.Log(LogDebug, $"{Station}:pathListToScan {string.Join(";", pathListToScan)}");
                FileLogger.Log(LogDebug, $"{Station}:scheduledScan {_onDemandModel.Scheduled}");
                // Starts at -999 and is reported in the finish message; the schedule update below
                // accepts 0 or -999.
                var apiResult = -999;
                _scanStart = DateTime.Now;
                try
                {
                    FileLogger.Log(LogDebug, $"{Station}:StartOnDemand(api)");
                    // An empty string means the finder had finished and its queue was empty, which
                    // ends the loop.
                    var paths = await GetPathsChunkToScan();
                    while (!string.IsNullOrEmpty(paths) && GetStatus() == StationStatus.Started)
                    {
                        // Starts fetching the next chunk before waiting on scanners, so the lookup
                        // overlaps with dispatching the current one.
                        var nextPaths = GetPathsChunkToScan();

                        if (_scanners.Count < 6)
                        {
                            var extraScanner = CreateScannerWrap();
                            if (extraScanner != null)
                            {
                                _scanners.Add(extraScanner);
                            }
                        }
                        
                        // Spins in 1 ms steps until some scanner is idle.
                        while (_scanners.FirstOrDefault(s => !s.Bussy) == null)
                        {
                            Task.Delay(1).Wait();
                        }
                        
                        // Throttles only when both limits are exceeded: at 85 % process load with
                        // four busy scanners it waits, with three busy it goes on.
                        while (_processCpuLoad > 80 && _scanners.Count(s => s.Bussy) > 3)
                        {
                            Task.Delay(10).Wait();
                        }
                      
                        // Rechecked after the waits, so a stop that arrived meanwhile skips this
                        // dispatch.
                        if (GetStatus() == StationStatus.Started)
                        {
                            _scanners.First(s => !s.Bussy).ScanPath(paths);
                        }

                       
                        // Counts the entries in the chunk: "a;b;c" has two semicolons and adds 3.
                        // The count is added even when the dispatch above was skipped.
                        _filesScanned += paths.Count(c => c == ';') + 1;

                        paths = await nextPaths;
                    }
                }
                catch (Exception ex)
                {
                    FileLogger.Log(LogDebug, $"{Station}:_bw_DoWork loop failed:{ex}");
                }

                // After a stop, StopScan is repeated every 10 ms until no scanner reports busy.
                if (GetStatus() != StationStatus.Started)
                {
                    while (_scanners.Any(s => s.Bussy))
                    {
                        _scanners.ForEach((s) => { s.StopScan(); });
                        Task.Delay(10).Wait();
                    }
                }

                FileLogger.Log(LogDebug, $"{Station}:_bw_DoWork out of main loop, status:{GetStatus()}");

                while (_scanners.Any(s => s.Bussy))
                {
                    Task.Delay(10).Wait();
                }
                // Scanners are destroyed only once all are idle, then the bag is emptied.
                _scanners.ForEach((s) => { s.Destroy(); });
                while (!_scanners.IsEmpty)
                {
                    ScannerWrap empty;
                    _scanners.TryTake(out empty);
                }
                FileLogger.Log(LogDebug, $"{Station}:_bw_DoWork out of main loop, All scanners finished scan status:{GetStatus()}");
              
                // Set before the final drain, so infections still waiting in the queue are
                // recorded with the rescan flag set.
                _reScanStarted = true;
                // Waits for the reporting timer to empty the queue, so the retry list read below
                // includes every infection message from the main pass.
                while (!_messagesQ.IsEmpty)
                {
                    Task.Delay(10).Wait();
                }
                Task.Delay(100).Wait();
                foreach (var path in _infectionsHolder.GetRescanPAths())
                {
                    FileLogger.Log(LogDebug, $"{Station}:resolved path {path}");
                }
                FileLogger.Log(LogDebug, $"{Station}:!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                FileLogger.Log(LogDebug, $"{Station}:!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!");
                // Each retry file is dispatched alone in Retry mode, using the same pool growth
                // and idle-scanner wait as the main loop.
                pathListToScan = _infectionsHolder.GetRetryFiles();
                if (pathListToScan.Any())
                {
                    FileLogger.Log(LogDebug, $"{Station}:_bw_DoWork STARTING RESCAN :{GetStatus()}");
                    foreach (var rescantPath in pathListToScan)
                    {
                        if (_scanners.Count < 6)
                        {
                            var extraScanner = CreateScannerWrap();
                            if (extraScanner != null)
                            {
                                _scanners.Add(extraScanner);
                            }
                        }

                        while (_scanners.FirstOrDefault(s => !s.Bussy) == null)
                        {
                            Task.Delay(100).Wait();
                        }
                        FileLogger.Log(LogDebug, $"{Station}:rescantPath {rescantPath}");
                        _scanners.First(s => !s.Bussy).ScanPath(rescantPath, ScanerMode.Retry);
                    }

                    // Waits for idle scanners and an empty queue again, so rescan results are in
                    // the holder before timer_Elapsed builds the final report.
                    while (_scanners.Any(s => s.Bussy))
                    {
                        Task.Delay(10).Wait();
                    }
                    Task.Delay(100).Wait();
                    while (!_messagesQ.IsEmpty)
                    {
                        Task.Delay(10).Wait();
                    }
                    Task.Delay(100).Wait();
                }

                FileLogger.Log(LogDebug, $"{Station}:_bw_DoWork RESCAN FINISHED :{GetStatus()}");
                if (_onDemandModel.Scheduled)
                {
                    if (apiResult == 0 || apiResult == -999)
                    {
                        // Reloads settings before editing them, then stores the last scan date and
                        // lets SetNextStartDate move the schedule forward.
                        settings = DbClient.Instance.GetSettings();
                        settings.ScheduledScan.LastScanDate = DateTime.Now;
                        settings.ScheduledScan.SetNextStartDate();
                        DbClient.Instance.SaveSettings(settings);
                    }
                }

                FileLogger.Log(LogDebug, $"{Station}:_bw_DoWork Finished Scan with code {apiResult}");
                Report(GetEnvelopeBase($"Finished Scan with code {apiResult}"));
            }, ex =>
            {
                FileLogger.Log(LogError, $"{Station}:Exception at _bw_DoWork :{ex}");
                Report(GetEnvelopeBase($"Exception at _bw_DoWork:{ex}", MessageType.Error));
            }, () =>
            {
                // On the normal path the bag is already empty here; after an exception it still
                // holds scanners, which are destroyed before the engine memory cleanup task starts
                // and the bag is emptied. StartRequested waits for that emptiness.
                _cleanUptask = Task.Factory.StartNew(() =>
                 TryCatch.Exec(() =>
                 {
                     FileLogger.Log(LogDebug, $"{Station}:Scanners Dispose - Destroy");
                     _scanners.ForEach((s) =>
                     {
                         s.Destroy();
                     });
                     FileLogger.Log(LogDebug, $"{Station}:RealTimeScanStation Restart START");
                     EngineServer.StartTask(EngineTaskType.CleanUpMemory);
                     FileLogger.Log(LogDebug, $"{Station}:RealTimeScanStation Restart END");
                     FileLogger.Log(LogDebug, $"{Station}:Scanners Dispose - Done");
                     while (!_scanners.IsEmpty)
                     {
                         ScannerWrap empty;
                         _scanners.TryTake(out empty);
                     }
                 }, ex =>
                 {
                     FileLogger.Log(LogError, $"{Station}:Scanners Dispose failed:{ex}");
                 }), TaskCreationOptions.LongRunning);
                Task.Delay(1000).Wait();
            });
        }

        /// <summary>
        /// Joins up to three queued paths with ';'. A chunk closes early at "&lt;System&gt;", at a
        /// .cab path, or once progress is above 90. For example, a queue of a, b.cab, c gives
        /// "a;b.cab" and then "c".
        /// </summary>
        private async Task<string>GetPathsChunkToScan()
        {
            try
            {
                var paths = new List<string>();
                int chunkSize = 3;
                // Read before dequeuing, so an empty queue combined with a finished finder really
                // means no more paths will come.
                var finderFinshed = _justPathFinder.IsFinished();
                while (!_justPathFinder.FoundPaths.IsEmpty && paths.Count < chunkSize)
                {
                    var fPath = string.Empty;
                    if (_justPathFinder.FoundPaths.TryDequeue(out fPath))
                    {
                        paths.Add(fPath);
                        if (fPath.Equals(@"<System>", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return string.Join(";", paths);  // do not chunk system
                        }
                        if (fPath.EndsWith(@".cab", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return string.Join(";", paths);  // do not chunk .cab
                        }

                        if (_progres > 90)
                        {
                            return string.Join(";", paths);  // do not chunk in last 10%
                        }
                    }
                }
                if (paths.Any())
                {
                    return string.Join(";", paths);
                }
                if (finderFinshed)
                {
                    FileLogger.Log(LogError, "GetPathsChunkToScan finderFinshed finderFinshed finderFinshed finderFinshed finderFinshed finderFinshed finderFinshed finderFinshed finderFinshed finderFinshed ");
                    return string.Empty;
                }
                // With nothing queued and the finder still running, it waits 1 s and calls itself
                // again.
                FileLogger.Log(LogError, "GetPathsChunkToScan is not so fast :( please wait");
                await Task.Delay(1000);
                return await GetPathsChunkToScan();
            }
            catch (Exception ex)
            {
                // An exception is logged and the method tries again at once.
                FileLogger.Log(LogError, $"GetPathsChunkToScan failed:{ex}");
                return await GetPathsChunkToScan();
            }

        }
        #endregion

        #region Methods
        private void StartTimer()
        {
            TryCatch.Exec(() =>
            {
                // A one-shot 200 ms timer; timer_Elapsed decides whether to rearm it.
                _timer = new Timer();
                _timer.Interval = 200;
                _timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
                _timer.AutoReset = false;
                _timer.Start();
            }, ex =>
            {
                Report(GetEnvelopeBase($"Exception at StartTimer:{ex}", MessageType.Error));
            });
        }
        #endregion

        #region Events        
        /// <summary>
        /// Drains messages on each tick. The finally block rearms the timer while the worker is
        /// busy; once the worker has finished, it drains once more and sends the final report,
        /// which ends with status Stopped.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TryCatch.Exec(() =>
            {               
                ReportMessages();
            }, ex =>
            {
                FileLogger.Log(LogError, $"{Station}:Error in timer_Elapsed: {ex}");
                Report(GetEnvelopeBase($"Error in timer_Elapsed:{ex}", MessageType.Error));
            }, () =>
            {
                if (_bwIsBusy)
                {
                    _timer.Start();
                    return;
                }
                FileLogger.Log(LogDebug, $"{Station}:timer_Elapsed Scan Stopped  status:{GetStatus()}. unreported _messagesQ.count:{_messagesQ.Count}");
                ReportMessages();
                ReportInfections();
            });
        }

        private void ReportMessages()
        {
            ReportFromQueue();
        }

        /// <summary>
        /// While Started, takes at most 80 % of the queue length read at entry, for example 40 of
        /// 50. In any other status the limit becomes eight times that length, so the whole backlog
        /// is drained.
        /// </summary>
        private void ReportFromQueue()
        {
            var item = string.Empty;
            var i = 0;
            var chunkSize = _messagesQ.Count;
            if (GetStatus() != StationStatus.Started)
            {
                chunkSize = chunkSize * 10;
            }
            while (!_messagesQ.IsEmpty && i < chunkSize* 0.8)
            {
                if (_messagesQ.TryDequeue(out var env))
                {
                    i++;
                    // Set for every message type, so progress shows the path parsed from the last
                    // message dequeued.
                    item = env.Text;
                    switch (env.Type)
                    {
                        case MessageType.Infection:

                            item = env.Text;
                            FileLogger.Log(LogDebug, $"{Station}:AddToInfections     {env.Text}");
                            // Unparsable infection text is skipped; a parsed item goes into the
                            // holder along with the current rescan flag.
                            var scan = ScanedItem.Parse(env.Text);
                            if (scan != null)
                            {
                                _infectionsHolder.AddToInfections(scan, _reScanStarted);
                                if (scan.Resolved)
                                {
                                    RescanScannedItem(scan);
                                }
                            }
                            break;
                        case MessageType.ScanedFile:
                            item = env.Text;
                            break;
                        // Message types other than infections and scanned files are forwarded
                        // unchanged.
                        default:
                            Report(env);
                            break;
                    }
                }
            }
            
            // With no message this tick, an empty item still sends a progress report; if parsing
            // returns null, ReportProgress sends nothing.
            if (!string.IsNullOrEmpty(item))
            {
                ReportProgress(ScanedItem.Parse(item));
            }
            else
            {
                ReportProgress(new ScanedItem());
            }
        }


        private void RescanScannedItem(ScanedItem scanedItem)
        {
        }

        /// <summary>
        /// Reports final totals with progress 100, then stores them in history, where
        /// TotalThreatsFound accumulates across scans; the finally block sets Stopped and disposes
        /// the path finder even if this fails.
        /// </summary>
        private void ReportInfections()
        {
            TryCatch.Exec(() =>
            {
                SetStatus(StationStatus.Stopping, null, MessageType.Loger);
                Report(GetEnvelopeBase(new OnDemandResponse
                {
                    ItemsScaned = _filesScanned,
                    InfectedFiles = _infectionsHolder.GetInfections(),
                    ItemsInfected = _infectionsHolder.GetCount(),
                    SuspicousItems = _infectionsHolder.GetSuspiciosCount(),
                    Duration = DateTime.Now - _scanStart,
                    Progres = 100,
                    ScheduledScan = _onDemandModel.Scheduled,
                    ScanType = _onDemandModel.ScanType
                }));
                var history = DbClient.Instance.GetHistory();
                history.ScanDate = DateTime.Now;
                history.ThreatsFound = _infectionsHolder.GetCount();
                history.TotalThreatsFound += _infectionsHolder.GetCount();
                history.ScannedOnLastScan = _filesScanned;
                history.ThreatsOnLastScan = _infectionsHolder.GetInfections();
                history.DurationLastScan = DateTime.Now - _scanStart;
                history.ScheduledScan = _onDemandModel.Scheduled;
                history.ScanType = _onDemandModel.ScanType;
                history.Paths = _onDemandModel.Paths;
                history.StartOverLastScan = false;
                FileLogger.Log(LogDebug, $"{Station}:ReportInfections  ScanType:{_onDemandModel.ScanType}    Paths: {string.Join(";", _onDemandModel.Paths)}");
                DbClient.Instance.UpdateHistory(history);
                history = DbClient.Instance.GetHistory();
            }, ex =>
            {
                FileLogger.Log(LogError, $"{Station} Exception at _bw_RunWorkerCompleted :{ex}");
                Report(GetEnvelopeBase($"Exception at _bw_RunWorkerCompleted:{ex}", MessageType.Error));
            }, () =>
            {
                FileLogger.Log(LogDebug, $"{Station}: status {GetStatus()} to Stoped");
                SetStatus(StationStatus.Stopped, null, MessageType.Loger);
                _justPathFinder.Dispose();
            });
        }

        /// <summary>
        /// Progress is 100 * scanned / found: 30 of 120 gives 25, and zero found gives 0. The value
        /// is stored in _progres for GetPathsChunkToScan.
        /// </summary>
        private void ReportProgress(ScanedItem scanedItem)
        {
            if (scanedItem == null)
            {
                return;
            }
            var newFilesFound = _justPathFinder.GetFileCount();
            try
            {
                FileLogger.Log(LogDebug, $"{Station}: Reporting to gui T:{_scanners.Count(c=>c.Bussy)}/{_scanners.Count}   CPU: {_cpuLoad:F0}% Disk:{_diskLoad:F0}% {_filesScanned}/{newFilesFound}");
                var report = new OnDemandResponse()
                {
                    ItemsScaned = _filesScanned,
                    Progres = newFilesFound == 0 ? 0 : (float)(100 * _filesScanned) / (newFilesFound),
                    CurrentFile = scanedItem?.Path ?? "",
                    ItemsInfected = _infectionsHolder.GetCount(),
                    Duration = DateTime.Now - _scanStart,
                    ScheduledScan = _onDemandModel.Scheduled,
                    SuspicousItems = _infectionsHolder.GetSuspiciosCount(),
                    ScanType = _onDemandModel.ScanType

                };
                _progres = report.Progres.Value;
                Report(GetEnvelopeBase(report));
            }
            catch (Exception ex)
            {
                FileLogger.Log(LogDebug, $"{Station}: Reporting to gui Failed T:{_scanners.Count(c => c.Bussy)}/{_scanners.Count}   CPU: {_cpuLoad:F0}% Disk:{_diskLoad:F0}% {_filesScanned}/{newFilesFound}  :{ex}");
            }
        }
        #endregion

        #region Destruct

        #region Destructor
        /// <summary>
        /// Disposes the timers and performance counters through the overload and suppresses
        /// finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Each member is null-checked because the counters are created lazily and _timer exists
        /// only after a scan has started.
        /// </summary>
        protected virtual void Dispose(bool clean)
        {
            _timer?.Dispose();
            _cpuCounterTimer?.Dispose();
            _cpuCounter?.Dispose();
            _processCpuCounter?.Dispose();
            _diskCounter?.Dispose();
        }
        #endregion

        #endregion
    }
}
