/*
 * Forwards EngineTask requests to the client side through SsServer and turns the replies into
 * results. Every entry point first blocks or awaits, polling every 10 ms, until SsServer.Instance
 * exists and reports Ready. Tasks whose Param0 is an IntPtr are never forwarded; they return at
 * once with their preset values. The typed StartTask<T> catches failures and falls back to the
 * request's preset Result0, while the void and EngineTask-returning forms let exceptions
 * propagate.
 */
using ElreRo.Common;
using ElreRo.Hub.Comunication;
using System;
using System.Management.Instrumentation;
using System.Threading.Tasks;

namespace ElreRo.Hub.EngineGate
{
    class EngineServer
    {
        /// <summary>
        /// The private constructor means the class is used only through its static members.
        /// </summary>
        private EngineServer() { }

        public void AttachCallbacks()
        {
        }

        /// <summary>
        /// No result is read back here. The caller inspects the task object itself afterwards, as
        /// ScannerWrap does with Status.
        /// </summary>
        public static void StartVoidTask(EngineTask task)
        {
            while (SsServer.Instance == null || !SsServer.Instance.Ready())
            {
                Task.Delay(10).Wait();
            }

            // A raw pointer value has meaning only inside the process that produced it, so tasks
            // carrying one are not sent.
            if (task.Param0 is IntPtr)
            {
                return;
            }

            SsServer.Instance.ToClientVoid(task);
        }

        public static T StartTask<T>(EngineTask task)
        {
            // A null task yields default(T) without waiting for the server.
            if (task == null) return default;

            // we wait for client to be ready
            try
            {
                // Also catches exceptions thrown while waiting; it then returns the preset
                // Result0 when it is a T, and otherwise default(T).
                while (SsServer.Instance == null || !SsServer.Instance?.Ready() == true)
                {
                    Task.Delay(10).Wait();
                }
            }
            catch (Exception waitReadyEx)
            {
                AppCenterHelper.TrackError(
                    new ApplicationException($"StartTask:{task.Type} failed to wait for ready:{waitReadyEx}"), null);
                return task.Result0 is T ? (T)task.Result0 : default(T);
            }
            // we check callbacks
            if (task.Param0 is IntPtr)
            {
                // Pointer tasks are not sent, so the only available answer is the preset Result0.
                return (T)task.Result0;
            }
            // task without callback to client
            EngineTask resultTask = null;
            // Readiness is recorded before and after the call so the error report (rb/ra) shows
            // whether it changed across the call.
            var lastReady = SsServer.Instance?.Ready() == true;
            try
            {
                // A null reply, or a missing instance, falls back to the request object itself.
                resultTask = SsServer.Instance?.ToClient(task) ?? task;
            }
            catch (Exception callEx)
            {
                var readyAfter = SsServer.Instance?.Ready() == true;
                AppCenterHelper.TrackError(
                    new ApplicationException($"StartTask:{task.Type} failed to get response (rb:{lastReady}   ra:{readyAfter}):{callEx}"), null);
                return task.Result0 is T ? (T)task.Result0 : default(T);
            }
            // Result precedence is the reply's Result0 if it is a T, then the request's preset
            // Result0, then default(T). For example, StartTaskWithDefaultResult<bool>(type, false)
            // yields false when the reply carries no bool.
            if (resultTask?.Result0 is T)
            {
                return (T)resultTask.Result0;
            }
            // default handling
            if (task?.Result0 is T)
            {
                return (T)task.Result0;
            }

            return default(T);
        }

        /// <summary>
        /// Awaiting form of StartTask: it yields while waiting for readiness instead of blocking a
        /// thread, and exceptions from ToClientAsync reach the caller.
        /// </summary>
        public static async Task<EngineTask> StartTaskAsync(EngineTask task)
        {
            while (SsServer.Instance == null || !SsServer.Instance.Ready())
            {
                await Task.Delay(10);
            }

            if (task.Param0 is IntPtr)
            {
                return task;
            }

            var resultTask = await SsServer.Instance.ToClientAsync(task);
            if (resultTask != null)
            {
                return resultTask;
            }

            return task;
        }

        /// <summary>
        /// Blocking form with no error handling: exceptions from ToClient propagate, and a null
        /// reply returns the original task.
        /// </summary>
        public static EngineTask StartTask(EngineTask task)
        {
            while (SsServer.Instance == null || !SsServer.Instance.Ready())
            {
                Task.Delay(10).Wait();
            }

            if (task.Param0 is IntPtr)
            {
                return task;
            }

            var resultTask = SsServer.Instance.ToClient(task);
            if (resultTask != null)
            {
                return resultTask;
            }

            return task;
        }

        internal static void test01()
        {
            SsServer.Instance.test01();
        }

        public static T StartTaskWithParam<T>(EngineTaskType type, object param0 = null)
        {
            return StartTask<T>(new EngineTask(type) { Param0 = param0 });
        }

        public static T StartTaskWithDefaultResult<T>(EngineTaskType type, T result0)
        {
            return StartTask<T>(new EngineTask(type) { Result0 = result0 });
        }

        /// <summary>
        /// Unlike the overload below, this goes through the non-generic StartTask, so failures
        /// propagate to the caller.
        /// </summary>
        public static void StartTaskWithParam(EngineTaskType type, object param0 = null)
        {
            StartTask(new EngineTask(type) {Param0 = param0});
        }

        /// <summary>
        /// The result is discarded. Routing through StartTask&lt;object&gt; means communication
        /// failures are reported to AppCenterHelper and swallowed instead of thrown.
        /// </summary>
        public static void StartTask(EngineTaskType type, object param0 = null, object param1 = null, object param2 = null,
            object param3 = null, object param4 = null, object param5 = null, object param6 = null, object param7 = null,
            object param8 = null)
        {
            StartTask<object>(new EngineTask(type, param0, param1, param2, param3, param4, param5, param6, param7, param8));
        }
    }
}
