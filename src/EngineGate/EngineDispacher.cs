/*
 * Runs engine operations described by EngineTask objects against the EngineGate singleton. AddTask
 * runs a task synchronously on the caller's thread, and AddTaskAsync runs it on a thread-pool
 * task. Both go through ExecuteTask, which switches on the task type and unboxes the Param slots
 * into the engine call's argument types. ExecuteTask then writes return values into
 * Result0/Result1 and progress into Status, so callers read the outcome from the same EngineTask
 * object they passed in. Constructing the shared instance also starts a long-running loop that
 * polls a queue of prepared Task objects and starts each one it dequeues.
 */
using ElreRo.Common;
using ElreRo.Hub.Comunication;
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;

namespace ElreRo.Hub.EngineGate
{
    class EngineDispacher
    {
        private static EngineDispacher _shared;

        /// <summary>
        /// Created on the first read of Shared. Building it starts the background loop, so that
        /// loop exists only once this property has been read.
        /// </summary>
        public static EngineDispacher Shared
        {
            get
            {
                if (_shared == null)
                {
                    _shared = new EngineDispacher();
                }
                return _shared;
            }
        }

        ConcurrentQueue<EngineTask> _tasks = new ConcurrentQueue<EngineTask>();
        /// <summary>
        /// Holds prepared Task objects that are not yet started. It is a concurrent queue so other
        /// threads can enqueue while the loop dequeues.
        /// </summary>
        ConcurrentQueue<Task> _sdkTasks = new ConcurrentQueue<Task>();
        /// <summary>
        /// Checked at the end of each loop pass; the loop exits once this is false.
        /// </summary>
        bool _active = true;

        EngineDispacher()
        {
            // LongRunning asks the scheduler for a dedicated thread, because the loop polls for
            // the dispatcher's whole lifetime instead of finishing quickly.
            Task.Factory.StartNew(LOOP_TASKS,TaskCreationOptions.LongRunning);
        }

        void LOOP_TASKS()
        {
            // The second delegate receives failures reported by TryCatch.Exec and writes them to
            // the file log with an EngineDispacher:LOOP prefix.
            TryCatch.Exec(async () =>
            {
                do
                {
                    // When the queue is empty the loop takes a short delay instead of spinning.
                    // TryDequeue is still checked because it is the call that actually removes an
                    // item.
                    if (!_sdkTasks.IsEmpty)
                    {
                        if (_sdkTasks.TryDequeue(out var task))
                        {
                            task.Start();
                            task.Dispose();
                        }
                    }
                    else
                    {
                        await Task.Delay(1);
                        continue;
                    }
                }
                while (_active);
            },
            ex =>
            {
                FileLogger.Log(LogType.FILE, $"EngineDispacher:LOOP:{ex}");
            });
        }

        /// <summary>
        /// Executes on the calling thread and returns the same instance, which now carries its
        /// Status and any results.
        /// </summary>
        public EngineTask AddTask(EngineTask task)
        {
            ExecuteTask(task);
            return task;
        }

        /// <summary>
        /// Starts ExecuteTask on the thread pool and completes when it does. An exception from the
        /// engine call surfaces at the await, so the Dispose after it runs only after a successful
        /// run.
        /// </summary>
        public async Task AddTaskAsync(EngineTask task)
        {
            var sdkTask = new Task(() => ExecuteTask(task));
            sdkTask.Start();
            await sdkTask;
            sdkTask.Dispose();
            return;
        }

        /// <summary>
        /// Status becomes Started first and Finished only after the engine call returns. An
        /// exception from the call, or a failed unboxing of a Param slot, leaves Status at Started.
        /// A type with no case below also leaves Status at Started and the results unset.
        /// </summary>
        void ExecuteTask(EngineTask task)
        {
            task.Status = EngineTaskStatus.Started;
            switch (task.Type)
            {
                case EngineTaskType.DisposeThreatScannerLib:
                    EngineGate.Shared.DisposeThreatScannerLib();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.SetDelegateForMesageRegister:
                    // The callback registrations expect Param0 to hold a boxed IntPtr; unboxing
                    // any other type throws InvalidCastException.
                    EngineGate.Shared.SetDelegateForMesageRegister((IntPtr)task.Param0);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.RegisterRTBlockProcessCallBack:
                    EngineGate.Shared.RegisterRTBlockProcessCallBack((IntPtr)task.Param0);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.RegisterRTIsWhiteListedCallBack:
                    EngineGate.Shared.RegisterRTIsWhiteListedCallBack((IntPtr)task.Param0);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.RegisterRTMessageCallBack:
                    EngineGate.Shared.RegisterRTMessageCallBack((IntPtr)task.Param0);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.PrepareRealTime:
                    // Engine return values are boxed into Result0 for the caller to cast back.
                    task.Result0 = EngineGate.Shared.PrepareRealTime();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.AddArwProtectedPaths:
                    EngineGate.Shared.AddArwProtectedPaths((string)task.Param0);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.AddArwTrustedPaths:
                    EngineGate.Shared.AddArwTrustedPaths((string)task.Param0);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.IsRealTimeLoaded:
                    task.Result0 = EngineGate.Shared.IsRealTimeLoaded();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.UnloadRealTime:
                    EngineGate.Shared.UnloadRealTime();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.StartRealTime:
                    task.Result0 = EngineGate.Shared.StartRealTime();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.IsRealTimeRuning:
                    task.Result0 = EngineGate.Shared.IsRealTimeRuning();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.WebProtectionStop:
                    EngineGate.Shared.WebProtectionStop();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.SetWebProtectionSettings:
                    EngineGate.Shared.SetWebProtectionSettings();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.WebProtectionStart:
                    task.Result0 = EngineGate.Shared.WebProtectionStart();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.GetWebProtectionInfo:
                    // The builder's 30000-character capacity is passed as the buffer size. Result0
                    // receives the call's return value cast to int, and Result1 receives the text
                    // written into the builder.
                    StringBuilder wpiBuilder = new StringBuilder(30000);
                    task.Result0 = (int)EngineGate.Shared.GetWebProtectionInfo(wpiBuilder, wpiBuilder.Capacity);
                    task.Result1 = wpiBuilder.ToString();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.CleanUpMemory:
                    EngineGate.Shared.CleanUpMemory();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.CreateScanner:
                    // Param3 is unboxed straight to OndemandScanType, which succeeds for a boxed
                    // enum of that type or a boxed value of its underlying type.
                    task.Result0 = EngineGate.Shared.CreateScanner((IntPtr)task.Param0, (IntPtr)task.Param1, (int)task.Param2, (Common.Comunication.Enums.OndemandScanType) task.Param3);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.StartScanner:
                    // The literal <System> marks a whole-system scan; only that case gets the
                    // start and finish diagnostic lines.
                    var testSystem =(string) task.Param1=="<System>";
                    if (testSystem)
                    {
                        FileLogger.Log(LogType.DIAGNOSTIC, "EngineTaskType.StartScanner system start ");
                    }
                    // Wall-clock timing around the blocking scan call. For example, a scan
                    // returning after 25.3 s exceeds the 20 s limit and logs "LONG SCANN (25.30s)"
                    // together with the paths.
                    var start = DateTime.Now;
                    EngineGate.Shared.StartScanner((int)task.Param0, (string)task.Param1);
                    var elapsed = (DateTime.Now - start).TotalSeconds;
                    if (elapsed > 20)
                    {
                        FileLogger.Log(LogType.DIAGNOSTIC, $"EngineTaskType.StartScanner LONG SCANN ({elapsed:F2}s)  paths:{task.Param1}");
                    }
                    if (testSystem)
                    {
                        FileLogger.Log(LogType.DIAGNOSTIC, "EngineTaskType.StartScanner system Finished ");
                    }
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.StopScanner:
                    EngineGate.Shared.StopScanner((int)task.Param0);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.DisposeScanner:
                    EngineGate.Shared.DisposeScanner((int)task.Param0);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.SetScannerSettings:
                    // All nine slots must hold boxed ints: the scanner id followed by eight
                    // setting values, in the order ScannerWrap.setScanerMode supplies them.
                    EngineGate.Shared.SetScannerSettings((int)task.Param0, (int)task.Param1, (int)task.Param2, (int)task.Param3, (int)task.Param4, (int)task.Param5, (int)task.Param6,(int) task.Param7, (int)task.Param8);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.QuarantineAdd:
                    task.Result0 = EngineGate.Shared.QuarantineAdd((string)task.Param0, (string)task.Param1);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.QuarantineAskForQuarantinedFiles:
                    task.Result0 = EngineGate.Shared.QuarantineAskForQuarantinedFiles();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.QuarantineDelete:
                    task.Result0 = EngineGate.Shared.QuarantineDelete((string)task.Param0);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.QuarantineExtract:
                    task.Result0 = EngineGate.Shared.QuarantineExtract((string)task.Param0, (string)task.Param1);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.QuarantineRestore:
                    task.Result0 = EngineGate.Shared.QuarantineRestore((string)task.Param0);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.RegisterQuarantineCallBack:
                    EngineGate.Shared.RegisterQuarantineCallBack((IntPtr)task.Param0);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.QuarantineUnloadLibrary:
                    task.Result0 = EngineGate.Shared.QuarantineUnloadLibrary();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.UpdateStop:
                    task.Result0 = EngineGate.Shared.UpdateStop();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.SetUpdateType:
                    EngineGate.Shared.SetUpdateType((int)task.Param0);
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.SetUpdatePath:
                    EngineGate.Shared.SetUpdatePath();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.UpdateDefinitions:
                    task.Result0 = EngineGate.Shared.UpdateDefinitions();
                    task.Status = EngineTaskStatus.Finished;
                    break;
                case EngineTaskType.UpdateProgress:
                    // Result0 takes progress and Result1 takes total, which is the reverse of the
                    // out-parameter order.
                    EngineGate.Shared.UpdateProgress(out float total, out float progress);
                    task.Result0 = progress;
                    task.Result1 = total;
                    task.Status = EngineTaskStatus.Finished;
                    break;
            }
        }
    }
}
