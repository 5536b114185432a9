/*
 * Hosts a WCF service that the engine host connects to, and relays engine tasks and settings to
 * that client. ConnectToServer stores the client in a static field shared by all instances and
 * pushes the current settings to it. Each relay checks that field, and a failed task relay clears
 * it, so the engine counts as disconnected until it connects again. StartScanner tasks pass
 * through a six-slot semaphore. The public delegate fields let other hub code handle the callback
 * methods at the end; exceptions from those handlers are caught and tracked.
 */
using ElreRo.Common;
using ElreRo.Common.Database;
using ElreRo.Common.Entities;
using ElreRo.Common.Extensions;
using ElreRo.Common.Helpers;
using ElreRo.Hub.EngineGate;
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace ElreRo.Hub.Comunication
{
    /// <summary>
    /// One shared instance with concurrent calls allowed, so relays can overlap; the semaphore
    /// limits only StartScanner tasks and test02.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class SsServer : ISsServer, IDisposable
    {
        /// <summary>
        /// Static, so the engine connection is shared across instances; Ready reports whether it is
        /// set.
        /// </summary>
        private static ISsClient _ssClient { get; set; }
        /// <summary>
        /// Both constructors set it, so it refers to the most recently constructed server.
        /// </summary>
        public static SsServer Instance { get; private set; }
        /// <summary>
        /// Six slots: up to six StartScanner relays run at once, and a seventh call blocks in
        /// WaitOne until one releases.
        /// </summary>
        private Semaphore _messagesSemaphore = new Semaphore(6, 6);
        private System.Timers.Timer _restartTimer;
        private Action _restartCallback;

        public SsServer(Action restartCallback)
        {
            TryCatch.Exec(() => constructor(restartCallback), ero =>
            {
                AppCenterHelper.TrackError(new Exception("SsServer constructor exception", ero));
                FileLogger.Log(LogType.ERROR, $"SsServer constructor exception:{ero}");
            });
        }

        /// <summary>
        /// The same one-shot 3-second restart timer as in the GUI server. The disk space result is
        /// ignored here, and Stop at session end does nothing in this class.
        /// </summary>
        void constructor(Action restartCallback)
        {
            _restartCallback = restartCallback;
            _restartTimer = new System.Timers.Timer();
            _restartTimer.Interval = 3_000;
            _restartTimer.AutoReset = false;
            _restartTimer.Elapsed += (s, e) => _restartCallback.Invoke();

            FileLogger.Log(LogType.DEBUG, $"SsServer constructor start");

            FileUtil.IsEnoughtDiskSpace();

            Microsoft.Win32.SystemEvents.SessionEnding += (s, e) => {
                Stop();
            };

            Instance = this;
            FileLogger.Log(LogType.DEBUG, $"SsServer constructor end");
        }

        internal void test01()
        {
            _ssClient?.test01();
        }

        internal EngineTask test02(EngineTask task)
        {
            try
            {

                _messagesSemaphore.WaitOne();
                // Returns null when no engine is connected; the finally releases the slot in every
                // case.
                return _ssClient?.test02(task);
            }
            finally
            {
                _messagesSemaphore.Release();
            }
        }

        /// <summary>
        /// Sets only Instance; no timer or session-end handler is set up.
        /// </summary>
        public SsServer()
        {
            FileLogger.Log(LogType.ERROR, $"SsServer empty constructor");
            Instance = this;
        }

        public void ConnectToServer()
        {
            FileLogger.Log(LogType.ERROR, $"SsServer.ConnectToServer start");
            // The engine host runs in this process: its request-reply calls go to it directly.
            _ssClient = ServiceService.SsClient.Instance ?? OperationContext.Current.GetCallbackChannel<ISsClient>();
            FileLogger.Log(LogType.ERROR, $"SsServer.UpdateSettings start");
            // Pushes the current settings as JSON as soon as the engine connects, so it starts
            // from the stored settings.
            _ssClient.UpdateSettings(DbClient.Instance.GetSettings().JsonSerialize());
            FileLogger.Log(LogType.ERROR, $"SsServer.UpdateSettings end");
            FileLogger.Log(LogType.ERROR, $"SsServer.ConnectToServer End");
        }

        public void UpdateDbClient()
        {
            _ssClient?.UpdateDbClient();
        }

        public async Task<EngineTask> ToClientAsync(EngineTask task)
        {
            if (_ssClient != null)
            {
                try
                {
                    EngineTask result = null;
                    // StartScanner is awaited while it holds a semaphore slot. Every other task
                    // type blocks the calling thread on the async call without taking a slot.
                    if (task.Type == EngineTaskType.StartScanner)
                    {
                        try
                        {
                            _messagesSemaphore.WaitOne();
                            return await _ssClient?.ToClientAsyncCall(task);
                        }
                        finally
                        {
                            _messagesSemaphore.Release();
                        }
                    }
                    else
                        result = _ssClient?.ToClientAsyncCall(task).GetAwaiter().GetResult();
                    return result;
                }
                catch (Exception ex)
                {
                    // Any relay failure drops the engine connection, so Ready turns false and
                    // later calls fail at once until ConnectToServer runs again.
                    _ssClient = null;
                    FileLogger.Log(LogType.ERROR, $"SsServer({Thread.CurrentThread.ManagedThreadId}) ToClient ({task.Type}) exception {ex}");
                }
            }
            // With no connection or after a failure, the caller's own task comes back with Status
            // Failed; a successful call returns the engine's task instead.
            task.Status = EngineTaskStatus.Failed;
            return task;
        }
        public EngineTask ToClient(EngineTask task)
        {
            if (_ssClient != null)
            {
                try
                {
                    if (task.Type == EngineTaskType.StartScanner)
                    {
                        try
                        {
                            _messagesSemaphore.WaitOne();
                            // Synchronous counterpart of ToClientAsync, with the same slot and
                            // failure rules.
                            return _ssClient?.ToClient(task);
                        }
                        finally
                        {
                            _messagesSemaphore.Release();
                        }
                    }
                    return _ssClient?.ToClient(task);
                }
                catch (Exception ex)
                {
                    _ssClient = null;
                    FileLogger.Log(LogType.ERROR, $"SsServer({Thread.CurrentThread.ManagedThreadId}) ToClient ({task.Type}) exception {ex}");
                }
            }
            task.Status = EngineTaskStatus.Failed;
            return task;
        }
        public void ToClientVoid(EngineTask task)
        {
            if (_ssClient != null)
            {
                try
                {
                    if (task.Type == EngineTaskType.StartScanner)
                    {
                        try
                        {
                            _messagesSemaphore.WaitOne();
                            _ssClient?.ToClientVoid(task);
                        }
                        finally
                        {
                            _messagesSemaphore.Release();
                        }
                    }
                    else
                        _ssClient?.ToClientVoid(task);
                    // Success returns without touching the task. On failure, Status is set to
                    // Failed on the caller's object, which is the only signal because nothing is
                    // returned.
                    return;
                }
                catch (Exception ex)
                {
                    _ssClient = null;
                    FileLogger.Log(LogType.ERROR, $"SsServer({Thread.CurrentThread.ManagedThreadId}) ToClient ({task.Type}) exception {ex}");
                }
            }
            task.Status = EngineTaskStatus.Failed;
        }
        public void UpdateSettings(SettingsModel settings)
        {
            // Sent as JSON, like the settings that ConnectToServer pushes; nothing happens when no
            // engine is connected.
            _ssClient?.UpdateSettings(settings.JsonSerialize());
        }
        public bool Ready()
        {
            return _ssClient != null;
        }

        public void Stop()
        {
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool clean)
        {
        }
        #region Callbacs
        /// <summary>
        /// Other hub code assigns each handler field. The wrapper below tracks any exception the
        /// handler throws instead of letting it reach the caller, and does nothing when no handler
        /// is set.
        /// </summary>
        public Action<int, string> Ondemand_MesegesRegistrator_Callback;
        public void Ondemand_MesegesRegistrator(int msgType, string message)
        {
            try
            {
                Ondemand_MesegesRegistrator_Callback?.Invoke(msgType, message);
            }
            catch (Exception ex)
            {
                AppCenterHelper.TrackError("SsServer.Ondemand_MesegesRegistrator faield", ex);
            }
        }
        #endregion
        #region Callbacs
        public Func<string, bool, bool> Ondemand_CheckIsWhiteListed_Callback;
        public bool Ondemand_CheckIsWhiteListed(string data, bool remote)
        {
            try
            {
                // With no handler, or a handler that throws, the result is false.
                return Ondemand_CheckIsWhiteListed_Callback?.Invoke(data, remote) ?? false;
            }
            catch (Exception ex)
            {
                AppCenterHelper.TrackError("SsServer.Ondemand_CheckIsWhiteListed faield", ex);
                return false;
            }
        }
        #endregion
        #region Callbacs
        public Action<string> Quarantine_QuarFileRegistrator_Callback;
        public void Quarantine_QuarFileRegistrator(string message)
        {
            try
            {
                Quarantine_QuarFileRegistrator_Callback?.Invoke(message);
            }
            catch (Exception ex)
            {
                AppCenterHelper.TrackError("SsServer.Quarantine_QuarFileRegistrator faield", ex);
            }
        }
        #endregion
        #region Callbacs
        public Action<int, string> RealTime_DebugMesegesRegistratorAction_Callback;
        public void RealTime_DebugMesegesRegistratorAction(int msgType, string message)
        {
            try
            {
                RealTime_DebugMesegesRegistratorAction_Callback?.Invoke(msgType, message);
            }
            catch (Exception ex)
            {
                AppCenterHelper.TrackError("SsServer.RealTime_DebugMesegesRegistratorAction faield", ex);
            }
        }
        #endregion
        #region Callbacs
        public Action<int, string> RealTime_MesegesRegistrator_Callback;
        public void RealTime_MesegesRegistrator(int msgType, string message)
        {
            try
            {
                // The handler runs on the thread pool and this method returns at once. The catch
                // covers only the scheduling, so an exception inside the handler stays in the
                // faulted task and is not tracked here.
                Task.Run(() => RealTime_MesegesRegistrator_Callback?.Invoke(msgType, message));
            }
            catch (Exception ex)
            {
                AppCenterHelper.TrackError("SsServer.RealTime_MesegesRegistrator faield", ex);
            }
        }
        #endregion
        #region Callbacs
        public Func<string, bool, bool> RealTime_CheckIsWhiteListed_Callback;

        public bool RealTime_CheckIsWhiteListed(string path, bool remote)
        {
            try
            {
                return RealTime_CheckIsWhiteListed_Callback?.Invoke(path, remote) ?? false;
            }
            catch (Exception ex)
            {
                AppCenterHelper.TrackError("SsServer.RealTime_CheckIsWhiteListed faield", ex);
                return false;
            }
        }
        #endregion
        #region Callbacs
        public Func<string, string, bool> RealTime_BlockProcessAction_Callback;

        public bool RealTime_BlockProcessAction(string processPath, string accessPath)
        {
            try
            {
                // False when no handler is assigned or the handler throws.
                return RealTime_BlockProcessAction_Callback?.Invoke(processPath, accessPath) ?? false;
            }
            catch (Exception ex)
            {
                AppCenterHelper.TrackError("SsServer.RealTime_BlockProcessAction faield", ex);
                return false;
            }
        }
        #endregion
    }
}
