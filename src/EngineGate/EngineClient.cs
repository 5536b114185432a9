/*
 * Connects a native scanning engine to the service client. The constructor wraps private handler
 * methods in delegates and turns them into function pointers. It registers the quarantine and
 * real-time pointers with the engine through tasks sent to EngineDispacher.Shared. The two
 * on-demand pointers are only cached, and are put into each CreateScanner task instead. Every
 * handler forwards to SsClient.Instance and falls back to false when that is null. InitEngine
 * prepares real time and sends the anti-ransomware path lists taken from the settings.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using ElreRo.Hub.Comunication.ServiceService;
using ElreRo.Common;

namespace ElreRo.Hub.EngineGate
{
    public class EngineClient
    {
        private delegate void QuarFileRegistrator(string value);
        /// <summary>
        /// Kept in a field so the delegate stays reachable while native code holds its function
        /// pointer; if the delegate were collected, the engine would call into a freed thunk. The
        /// same holds for every delegate field below.
        /// </summary>
        private QuarFileRegistrator quarFileRegistrator;

        private delegate void OndemandMesegesRegistrator(int key, string value);
        private OndemandMesegesRegistrator ondemandMesegesRegistrator;
        /// <summary>
        /// Not registered here. StartTaskEngine puts this pointer into Param0 of every
        /// CreateScanner task.
        /// </summary>
        private IntPtr ondemandMesegesRegistratorPtr;

        private delegate bool OndemandIsWhiteListed(string path, bool remote);
        private OndemandIsWhiteListed ondemandIsWhiteListed;
        private IntPtr ondemandIsWhiteListedPtr;

        private delegate void RealTimeEngineCallback(int key, string value);
        private RealTimeEngineCallback realTimeEngineCallback;
        
        private delegate bool RealTimeIsWhiteListed(string path, bool remote);
        private RealTimeIsWhiteListed realTimeIsWhiteListed;

        private delegate bool RealTimeBlockProcess(string processPath, string accessPath);
        private RealTimeBlockProcess realTimeBlockProcess;

        private delegate void RealTimeDebugMesegesRegistrator(int key, string value);
        private RealTimeDebugMesegesRegistrator realTimeDebugMesegesRegistrator;

        public EngineClient()
        {
            //Quarantine
            quarFileRegistrator = new QuarFileRegistrator(Quarantine_QuarFileRegistrator);
            // The function pointer travels as Param0 of a registration task, and the returned task
            // is ignored.
            StartTaskEngine(EngineTaskType.RegisterQuarantineCallBack, Marshal.GetFunctionPointerForDelegate(quarFileRegistrator));
            //Ondemand
            ondemandMesegesRegistrator = new OndemandMesegesRegistrator(Ondemand_OndemandMesegesRegistrator);
            ondemandMesegesRegistratorPtr = Marshal.GetFunctionPointerForDelegate(ondemandMesegesRegistrator);
            ondemandIsWhiteListed = new OndemandIsWhiteListed(Ondemand_OndemandCheckIsWhiteListed);
            ondemandIsWhiteListedPtr = Marshal.GetFunctionPointerForDelegate(ondemandIsWhiteListed);
            //Realtime
            realTimeEngineCallback = new RealTimeEngineCallback(Realtime_MesegesRegistrator);
            StartTaskEngine(EngineTaskType.RegisterRTMessageCallBack, Marshal.GetFunctionPointerForDelegate(realTimeEngineCallback));            
            realTimeIsWhiteListed = new RealTimeIsWhiteListed(Realtime_CheckIsWhiteListed);
            StartTaskEngine(EngineTaskType.RegisterRTIsWhiteListedCallBack, Marshal.GetFunctionPointerForDelegate(realTimeIsWhiteListed));            
            realTimeBlockProcess = new RealTimeBlockProcess(Realtime_BlockProcessAction);
            StartTaskEngine(EngineTaskType.RegisterRTBlockProcessCallBack, Marshal.GetFunctionPointerForDelegate(realTimeBlockProcess));
            realTimeDebugMesegesRegistrator = new RealTimeDebugMesegesRegistrator(Realtime_DebugMesegesRegistratorAction);
            StartTaskEngine(EngineTaskType.SetDelegateForMesageRegister, Marshal.GetFunctionPointerForDelegate(realTimeDebugMesegesRegistrator));
        }
        
        /// <summary>
        /// Packs up to five loose parameters into an EngineTask and hands it to the EngineTask
        /// overload, so the CreateScanner rewrite there applies to these calls as well.
        /// </summary>
        public EngineTask StartTaskEngine(EngineTaskType type, object param0 = null, object param1 = null, object param2 = null, object param3 = null, object param4 = null)
        {
            var task = new EngineTask()
            {
                Type = type,
                Param0 = param0,
                Param1 = param1,
                Param2 = param2,
                Param3 = param3,
                Param4 = param4
            };
            return StartTaskEngine(task);
        }

        public bool InitEngine()
        {
            FileLogger.Log(LogType.FILE_AND_UI, "engineClient.InitEngine start");
            // Unboxes Result0, so the cast throws if the engine did not leave a bool there.
            var res = (bool)StartTaskEngine(EngineTaskType.PrepareRealTime).Result0;
            if (!res)
            {
                FileLogger.Log(LogType.FILE_AND_UI, "engineClient.InitEngine PrepareRealTime Failed");
                return false;
            }
            FileLogger.Log(LogType.FILE_AND_UI, "engineClient.InitEngine PrepareRealTime done");
            var settings = SsClient.Instance.GetSettings();
            FileLogger.Log(LogType.FILE_AND_UI, "engineClient.InitEngine got settings ");
            if (settings.AntiRansomwareEnabled && settings.IsPremiumFeaturesAvailable())
            {
                FileLogger.Log(LogType.FILE_AND_UI, "engineClient.InitEngine PremiumFeaturesAvailable ");
                // Paths are sent as one semicolon-joined string, for example ["C:\A", "D:\B"]
                // becomes "C:\A;D:\B".
                StartTaskEngine(EngineTaskType.AddArwProtectedPaths, string.Join(";", settings.ProtectedPaths.ToArray()));
                StartTaskEngine(EngineTaskType.AddArwTrustedPaths, string.Join(";", settings.TrustedPaths.ToArray()));
                FileLogger.Log(LogType.FILE_AND_UI, "engineClient.InitEngine paths set  ");
            }
            else
            {
                FileLogger.Log(LogType.FILE_AND_UI, "engineClient.InitEngine paths PremiumFeaturesAvailable NOT   ");
                // Without the feature an empty protected-path string is sent, and no trusted paths
                // are sent at all.
                StartTaskEngine(EngineTaskType.AddArwProtectedPaths, "");
                FileLogger.Log(LogType.FILE_AND_UI, "engineClient.InitEngine empty paths set  ");
            }

            // PrepareRealTime is issued a second time, after the path lists are set, and this
            // result is not checked.
            StartTaskEngine(EngineTaskType.PrepareRealTime);
            FileLogger.Log(LogType.FILE_AND_UI, "engineClient.InitEngine end");
            return true;
        }

        /// <summary>
        /// For CreateScanner, the caller's Param0 and Param1 move to slots 2 and 3, and slot 4
        /// copies slot 2 as it was just set. Slots 0 and 1 then take the on-demand message and
        /// whitelist pointers. After dispatch, slot 0 gets the caller's first parameter back and
        /// slots 1 and 2 are nulled, so the returned task no longer carries the callback pointers.
        /// </summary>
        public EngineTask StartTaskEngine(EngineTask task)
        {
            if (task.Type == EngineTaskType.CreateScanner)
            {
                FileLogger.Log(LogType.FILE_ONLY, "engineClient.StartTaskEngine CreateScanner received");
                task.Param2 = task.Param0;
                task.Param3 = task.Param1;
                task.Param4 = task.Param2;
                task.Param0 = ondemandMesegesRegistratorPtr;
                task.Param1 = ondemandIsWhiteListedPtr;
                FileLogger.Log(LogType.FILE_ONLY, "engineClient.StartTaskEngine CreateScanner added callback ptr");
            }
            // The task returned by the dispatcher replaces the local one, and its Result0 is what
            // callers such as InitEngine read.
            task = EngineDispacher.Shared.AddTask(task);
            if (task.Type == EngineTaskType.CreateScanner)
            {
                FileLogger.Log(LogType.FILE_ONLY, $"engineClient.StartTaskEngine CreateScanner finished sucess :{task.Result0}");
                task.Param0 = task.Param2;
                task.Param1 = null;
                task.Param2 = null;
            }

            return task;
        }

        private void Quarantine_QuarFileRegistrator(string message)
        {
            SsClient.Instance?.Quarantine_QuarFileRegistrator(message);
        }

        private void Ondemand_OndemandMesegesRegistrator(int msgType, string message)
        {
            SsClient.Instance?.Ondemand_MesegesRegistrator(msgType, message);
        }

        private bool Ondemand_OndemandCheckIsWhiteListed(string data, bool remote)
        {
            // When no client instance exists, the path counts as not whitelisted.
            return SsClient.Instance?.Ondemand_CheckIsWhiteListed(data, remote) ?? false;
        }

        private void Realtime_MesegesRegistrator(int msgType, string message)
        {
            // Hands the message to the thread pool so the native caller's thread returns at once.
            // As a result, messages from separate calls may reach the client out of order.
            Task.Run(() => {
                SsClient.Instance?.RealTime_MesegesRegistrator(msgType, message);
            });
        }

        private bool Realtime_CheckIsWhiteListed(string path, bool remote)
        {
            return SsClient.Instance?.RealTime_CheckIsWhiteListed(path, remote) ?? false;
        }

        private bool Realtime_BlockProcessAction(string processPath, string accessPath)
        {
            // Returns false, meaning no block, when there is no client.
            return SsClient.Instance?.RealTime_BlockProcessAction(processPath, accessPath) ?? false;
        }

        private void Realtime_DebugMesegesRegistratorAction(int msgType, string message)
        {
            // Same fire-and-forget handoff as the real-time message callback.
            Task.Run(() => {
                SsClient.Instance?.RealTime_DebugMesegesRegistratorAction(msgType, message);
            });
        }
    }
}
