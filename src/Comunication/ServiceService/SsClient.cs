/*
 * Engine-side callback client of the service channel. The constructor arms a one-shot 2-second
 * timer whose Init connects to the server, or off Windows takes SsServer.Instance directly, and
 * arms the timer again if the connection fails. Settings JSON sent by the server is deserialized,
 * and the first settings to arrive start the engine. Ready then gates the task calls, which wait
 * in a loop until it is true. Messages, whitelist checks, quarantine and block requests are passed
 * on to the server. Communication errors are either ignored or reported, and turn into false or
 * nothing. Ready and Instance are static, so they reflect the most recently built client.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ElreRo.Common;
using ElreRo.Common.Comunication;
using ElreRo.Common.Database;
using ElreRo.Common.Entities;
using ElreRo.Common.Extensions;
using ElreRo.Common.Helpers;
using ElreRo.Hub.EngineGate;
using Timer = System.Timers.Timer;

namespace ElreRo.Hub.Comunication.ServiceService
{
    /// <summary>
    /// Multiple concurrency lets WCF run callbacks at the same time. That is why _settings is
    /// guarded by _settingsLock and outgoing on-demand messages by the semaphore.
    /// </summary>
    [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class SsClient : ISsClient, IClient
    {
        ISsServer server = null;
        SsComunicatorInitializer _comunicator = null;
        Timer _initTimer = null;
        object _restartInitLock = new object();
        object _settingsLock = new object();
        public static bool Ready { get; private set; }
        public static SsClient Instance;
        private readonly EngineClient engineClient;
        SettingsModel _settings;
        /// <summary>
        /// Counts test01 and test02 calls. A log line is written at each multiple of 1000.
        /// </summary>
        int count = 0;

        /// <summary>
        /// Lets at most three Ondemand_MesegesRegistrator calls reach the server at once. Further
        /// callers block until a slot frees.
        /// </summary>
        readonly Semaphore _messagesSemaphore = new Semaphore(3, 3);
        public SsClient()
        {
            FileLogger.Log(LogType.FILE, $"SsClient({Thread.CurrentThread.ManagedThreadId}) constructor start ");
            this._comunicator = new SsComunicatorInitializer();
            engineClient = new EngineClient();
            this._initTimer = new Timer();
            _initTimer.Elapsed += (s, e) =>
            {
                FileLogger.Log(LogType.FILE, "SsClient _initTimer.Elapsed ");
                Init();
            };
            // With AutoReset false, Init runs once per Start. RestartInit starts the timer again
            // only while no server is set.
            _initTimer.AutoReset = false;
            _initTimer.Interval = 2000;
            _initTimer.Enabled = false;
            _initTimer.Start();
            // Static Instance is overwritten by each new SsClient.
            Instance = this;
            FileLogger.Log(LogType.FILE, $"SsClient({Thread.CurrentThread.ManagedThreadId}) constructor finish ");
        }

        private void Init()
        {
            // Once a server is held, later timer ticks return at once.
            if (server != null) return;
            // Off Windows the hub runs this engine host in its own process: the calls reach SsServer
            // directly, as SsServer reaches this instance, and not through Mono's channel.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT && SsServer.Instance != null)
            {
                server = SsServer.Instance;
                server.ConnectToServer();
                return;
            }
            // Passing this registers the instance as the callback target. A null result means the
            // channel is not up, so the timer is armed for another try 2 seconds later.
            server = _comunicator.GetSsServer(this);
            if (server == null)
            {
                FileLogger.Log(LogType.FILE, $"SsClient({Thread.CurrentThread.ManagedThreadId}) Init service == null :( call RestartInit()");
                RestartInit();//fail restart  _initTimer
            }
        }

        /// <summary>
        /// Blocks until settings arrive, retrying every 100 ms in a loop.
        /// </summary>
        public SettingsModel GetSettings()
        {
            while (true)
            {
                // The lock covers only the check, not the wait, so UpdateSettings can take it
                // between polls.
                lock (_settingsLock)
                    if (_settings != null)
                        return _settings;
                FileLogger.Log(LogType.IMPORTANT_INFO, "SsClient.GetSettings no settings retry");
                Task.Delay(100).Wait();
            }
        }
        /// <summary>
        /// Each call replaces the settings, but only the change from none to some starts the
        /// engine. If InitEngine returns false, the settings are cleared. GetSettings then keeps
        /// waiting, and the next UpdateSettings tries InitEngine again.
        /// </summary>
        public void UpdateSettings(string settingsJson)
        {
            bool hadNoSettings;
            lock(_settingsLock)
            {
                hadNoSettings = _settings == null;
                _settings = Serializer.JsonDeserialize<SettingsModel>(settingsJson);
            }
            if (hadNoSettings && _settings != null)
            {
                Ready = this.engineClient.InitEngine();
                if (!Ready)
                    lock(_settingsLock)
                        _settings = null;
            }
            FileLogger.Log(LogType.IMPORTANT_INFO, "SsClient.UpdateSettings End");
        }
        /// <summary>
        /// The lock and the Enabled check stop two failing callers from starting the timer twice.
        /// With a server already set, nothing is started.
        /// </summary>
        private void RestartInit()
        {
            lock (_restartInitLock)
            {
                if (server == null && !_initTimer.Enabled) _initTimer.Start();
            }
        }

        public bool test01()
        {
            FileLogger.Log(LogType.IMPORTANT_INFO, "SsClient test01");
            count++;
            if (count % 1000 == 0)
                FileLogger.Log(LogType.IMPORTANT_INFO, $"files Scanned {count}");
            return true;
        }
        public EngineTask test02(EngineTask task)
        {
            FileLogger.Log(LogType.IMPORTANT_INFO, "SsClient test02");
            // Wraps the counter before it can grow without bound. Example: 100000000 becomes
            // -99999999 and then -99999998 after the increment.
            if (count > 99999999)
                count = -99999999;
            count++;
            if (count % 1000 == 0)
                FileLogger.Log(LogType.IMPORTANT_INFO, $"files Scanned {count}");

            // The task is queued on the shared dispatcher and the same object is marked Finished
            // at once. The caller gets null.
            EngineDispacher.Shared.AddTask(task);
            task.Status = EngineTaskStatus.Finished;
            return null;
        }
        /// <summary>
        /// Blocks the calling thread in 10 ms steps until Ready is true. If the engine never
        /// initializes, this never returns.
        /// </summary>
        public bool ToClientVoid(EngineTask task)
        {
            while (!Ready)
                Task.Delay(10).Wait();
            engineClient.StartTaskEngine(task);
            return true;
        }
        public EngineTask ToClient(EngineTask task)
        {
            while (!Ready)
                Task.Delay(10).Wait();
            task = engineClient.StartTaskEngine(task);
            return task;
        }
        /// <summary>
        /// Waits the same way but without holding a thread. Unlike ToClient, it marks the returned
        /// task Finished.
        /// </summary>
        public async Task<EngineTask> ToClientAsyncCall(EngineTask task)
        {
            while (!Ready)
                await Task.Delay(10);
            task = engineClient.StartTaskEngine(task);
            task.Status = EngineTaskStatus.Finished;
            return task;
        }


        public void Ondemand_MesegesRegistrator(int msgType, string message)
        {
            try
            {
                // WaitOne is inside the try, so finally gives the slot back whether the call
                // succeeds, throws, or finds no server.
                this._messagesSemaphore.WaitOne();
                server?.Ondemand_MesegesRegistrator(msgType, message);
            }
            catch (Exception ex)
            {
                // Ignored communication errors are dropped silently. Other errors are reported and
                // never thrown again.
                if (ComunicationError.IsIgnoredException(ex))
                    return;
                AppCenterHelper.TrackError($"SsClient({Thread.CurrentThread.ManagedThreadId}) Ondemand_MesegesRegistrator failed", ex);
            }
            finally
            {
                this._messagesSemaphore.Release();
            }
        }
        public bool Ondemand_CheckIsWhiteListed(string data, bool remote)
        {
            try
            {
                // With no server, or on any failure, the answer is false.
                return server?.Ondemand_CheckIsWhiteListed(data, remote) ?? false;
            }
            catch (Exception ex)
            {
                if (ComunicationError.IsIgnoredException(ex))
                    return false;
                AppCenterHelper.TrackError($"SsClient({Thread.CurrentThread.ManagedThreadId}) Ondemand_CheckIsWhiteListed failed", ex);
                return false;
            }
        }

        public void Quarantine_QuarFileRegistrator(string message)
        {
            try
            {
                // The message is sent only when a server is connected. Otherwise it is dropped.
                server?.Quarantine_QuarFileRegistrator(message);
            }
            catch (Exception ex)
            {
                if (ComunicationError.IsIgnoredException(ex))
                    return;
                AppCenterHelper.TrackError($"SsClient({Thread.CurrentThread.ManagedThreadId}) Quarantine_QuarFileRegistrator failed", ex);
            }
        }

        /// <summary>
        /// Empty body, so debug messages are accepted and discarded.
        /// </summary>
        public void RealTime_DebugMesegesRegistratorAction(int msgType, string message)
        {
        }




        public void RealTime_MesegesRegistrator(int msgType, string message)
        {
            try
            {
                server?.RealTime_MesegesRegistrator(msgType, message);
            }
            catch (Exception ex)
            {
                if (ComunicationError.IsIgnoredException(ex))
                    return;
                AppCenterHelper.TrackError($"SsClient({Thread.CurrentThread.ManagedThreadId}) RealTime_MesegesRegistrator failed", ex);
            }
        }

        /// <summary>
        /// Refreshes the local database client. A failure is only written to the file log.
        /// </summary>
        public void UpdateDbClient()
        {
            try
            {
                FileLogger.Log(LogType.FILE, "UpdateDbClient Start");
                DbClient.Instance.Update();
                FileLogger.Log(LogType.FILE, "UpdateDbClient END");
            }
            catch(Exception e)
            {
                FileLogger.Log(LogType.FILE, $"UpdateDbClient failed:{e}");
            }
        }

        #region
        public bool RealTime_CheckIsWhiteListed(string path, bool remote)
        {
            try
            {
                // Answered locally from DbClient instead of through the server. Errors give false.
                return DbClient.Instance.IsWhiteListedNoLock(path, remote);
            }
            catch (Exception ex)
            {
                if (ComunicationError.IsIgnoredException(ex))
                    return false;
                AppCenterHelper.TrackError($"SsClient({Thread.CurrentThread.ManagedThreadId}) RealTime_CheckIsWhiteListed failed", ex);
                return false;
            }
        }
        #endregion
        public bool RealTime_BlockProcessAction(string processPath, string accessPath)
        {
            try
            {
                // With no server, or on a failure, the result is false.
                return server?.RealTime_BlockProcessAction(processPath, accessPath) ?? false;
            }
            catch (Exception ex)
            {
                if (ComunicationError.IsIgnoredException(ex))
                    return false;
                AppCenterHelper.TrackError($"SsClient({Thread.CurrentThread.ManagedThreadId}) RealTime_BlockProcessAction failed", ex);
                return false;
            }
        }

    }
}
