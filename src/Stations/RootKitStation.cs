/*
 * Runs a native rootkit scan from RootkitScan_C.dll over the drives named in a StartRequest, and
 * streams its progress to the hub. The constructor registers ProgressRegistrator with the native
 * library as a callback. StartRequested starts a BackgroundFileCounter over the same drives, runs
 * the native StartRootKit call on a BackgroundWorker, and starts a one-shot 200 ms timer. The
 * native callback queues RootKitResponse envelopes in _messages, with a percentage computed
 * against the counted total. timer_Elapsed drains that queue through Report and rearms itself
 * until the worker is idle and the queue is empty, then sets the status to Ready. StopRequested
 * calls StopRootKit and discards the queued progress.
 */
using ElreRo.Common;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Request;
using ElreRo.Common.Comunication.Response;
using ElreRo.Hub.FileCounter;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Threading;
using System.Timers;
using System.Runtime.InteropServices;

namespace ElreRo.Hub.Stations
{
    using Newtonsoft.Json;

    internal class RootKitStation : BaseStation, IDisposable
    {
        /// <summary>
        /// On Windows the runtime marshals the string array as a SAFEARRAY of BSTR, and arrayLen
        /// carries the count.
        /// </summary>
        [DllImport(assemblyName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int StartRootKit([MarshalAs(UnmanagedType.SafeArray)] string[] array, Int64 arrayLen);

        // Mono marshals no SafeArray: off Windows the same entry point takes the SAFEARRAY built by StartRootKit(List).
        [DllImport(assemblyName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "StartRootKit")]
        private static extern int StartRootKit(IntPtr array, Int64 arrayLen);

        /// <summary>
        /// Mirrors the native SAFEARRAY header field by field, so the order and types must not
        /// change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SafeArray
        {
            public UInt16 cDims, fFeatures;
            public UInt32 cbElements, cLocks;
            public IntPtr pvData;
            public UInt32 cElements;
            public Int32 lLbound;
        }

        [DllImport(assemblyName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int StopRootKit();

        /// <summary>
        /// Hands the native library the function pointer it calls to report progress.
        /// </summary>
        [DllImport(assemblyName, CallingConvention = CallingConvention.Cdecl)]
        private static extern void RootkitProgressDelegate(IntPtr callback);

        const string assemblyName = "RootkitScan_C.dll";

        /// <summary>
        /// Shared by the native callback thread, which adds, and the timer thread, which sends and
        /// removes.
        /// </summary>
        private SynchronizedCollection<Envelope> _messages = new SynchronizedCollection<Envelope>();

        private BackgroundFileCounter _backgroundFileCounter;
        private BackgroundWorker _bw;
        /// <summary>
        /// Kept in a field so the delegate is not garbage-collected while native code still holds
        /// its function pointer.
        /// </summary>
        private ReportProgress _reportProgressDelegate;
        public RootKitStation()
        {
            Station = Station.RootKit;
            _backgroundFileCounter = new BackgroundFileCounter();
            FileLogger.Log(BaseStation.LogDebug, "RootKitManager constructor");
            TryCatch.Exec(() =>
            {
                this._actionMap = new System.Collections.Generic.Dictionary<MessageType, Action<Envelope>>();
                this._actionMap.Add(MessageType.StartRequest, StartRequested);
                this._actionMap.Add(MessageType.StopRequest, StopRequested);

                this._bw = new BackgroundWorker();
                this._bw.DoWork += _bw_DoWork;
                this._bw.RunWorkerCompleted += _bw_RunWorkerCompleted;
                _reportProgressDelegate = new ReportProgress(ProgressRegistrator);
                RootkitProgressDelegate(Marshal.GetFunctionPointerForDelegate(_reportProgressDelegate));
            }, ex =>
            {
                FileLogger.Log(BaseStation.LogError, $"Exception at RootKitManager contructor :{ex}");
                Report(this.GetEnvelopeBase($"Exception at RootKitManager contructor:{ex}", MessageType.None));
            }, null);
        }

        private void StartRequested(Envelope envelope)
        {
            // A station that is not Ready refuses to start, so a second StartRequest during a scan
            // only gets a message.
            if (this.GetStatus() != StationStatus.Ready)
            {
                Report(this.GetEnvelopeBase($"Can't start engine with status {this.GetStatus()}"));
                return;
            }

            SetStatus(StationStatus.Starting);

            List<String> drivesList = envelope.GetData<List<String>>();
            // The count runs in the background, so early percentages are computed against a
            // partial total.
            _backgroundFileCounter.Count(drivesList);

            // The envelope is passed on so that the worker reads the drive list from it again.
            this._bw.RunWorkerAsync(envelope);

            StartTimer();
        }

        private void StopRequested(Envelope envelope)
        {
            // A stop is accepted only while Processing, which is set by the first progress
            // callback or the first timer tick.
            if (!this.GetStatus().Equals(StationStatus.Processing))
            {
                Report(this.GetEnvelopeBase($"Can't Stop engine with status {this.GetStatus()}"));
                return;

            }
            StopRootKit();
            // Signalled before the report, and the progress not yet sent is dropped: under Mono the
            // GUI channel takes about 20 envelopes a second, and a report waits behind those queued.
            _messages.Clear();
            SetStatus(StationStatus.Stopping);
        }

        #region ProgressReport
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ReportProgress(Int32 filesScanned, String currentFile);

        private void ProgressRegistrator(int filesScanned, string currentFile)
        {

            var response = new RootKitResponse();
            // Once the status is Stopping, callbacks leave it there until the timer sets Ready.
            if (GetStatus() != StationStatus.Stopping)
            {
                SetStatus(StationStatus.Processing);
            }

            var fileCount = _backgroundFileCounter.GetFileCount();
            // The total is raised to at least filesScanned, so the percentage never passes 100
            // while the counter lags behind.
            fileCount = fileCount < filesScanned ? filesScanned : fileCount;

            // Integer percent. For example, 250 scanned of 1000 counted gives 25; 1200 scanned
            // with 1000 counted lifts the total to 1200 and gives 100; a zero total gives 0.
            response.Progres = fileCount == 0 ? 0 : 100 * filesScanned / fileCount;
            response.CurrentFile = currentFile;

            // Only queued here. The timer sends it, so Report is never called on the native
            // callback thread.
            _messages.Add(GetEnvelopeBase(response));

        }
        #endregion

        #region async processing 
        private void _bw_DoWork(object sender, DoWorkEventArgs e)
        {
            TryCatch.Exec(() =>
            {
                List<String> drivesList = ((Envelope)e.Argument).GetData<List<String>>();
                // Off Windows the SAFEARRAY is built by hand; on Windows the runtime marshals the
                // string array. The worker thread waits in this call for the scan's status code.
                int status = Environment.OSVersion.Platform != PlatformID.Win32NT ? StartRootKit(drivesList) : StartRootKit(drivesList.ToArray(), drivesList.Count);
                FileLogger.Log(LogDebug, $"StartRootKit STopping:{status}");
                Report(GetEnvelopeBase($"STOPPED WITH CODE:{status}"));
            }, ex =>
            {
                FileLogger.Log(LogError, $"Exception at _bw_DoWork :{ex}");
                Report(GetEnvelopeBase($"Exception at _bw_DoWork{ex}", MessageType.None));
            }, null);
        }

        /// <summary>
        /// Builds the one-dimensional SAFEARRAY of BSTR (fFeatures FADF_BSTR) that Windows marshals for
        /// StartRootKit, makes the call and frees what it allocated.
        /// </summary>
        private static int StartRootKit(List<String> drivesList)
        {
            // Each drive name becomes a BSTR, and data holds their pointers as the array's element
            // buffer.
            IntPtr[] bstrs = drivesList.Select(Marshal.StringToBSTR).ToArray();
            IntPtr data = Marshal.AllocHGlobal(IntPtr.Size * bstrs.Length);
            IntPtr array = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SafeArray)));
            try
            {
                Marshal.Copy(bstrs, 0, data, bstrs.Length);
                // lLbound and cLocks stay 0, so the array is zero-based and unlocked, and
                // cbElements is the size of one pointer.
                Marshal.StructureToPtr(new SafeArray { cDims = 1, fFeatures = 0x100, cbElements = (UInt32)IntPtr.Size, pvData = data, cElements = (UInt32)bstrs.Length }, array, false);
                return StartRootKit(array, bstrs.Length);
            }
            finally
            {
                // Everything is freed once the call returns, so the native side must not keep the
                // array or its strings afterwards.
                Marshal.FreeHGlobal(array);
                Marshal.FreeHGlobal(data);
                foreach (IntPtr bstr in bstrs)
                    Marshal.FreeBSTR(bstr);
            }
        }

        private void _bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            FileLogger.Log(LogDebug, "ENGINE STOPED!!!!");
        }
        #endregion

        /// <summary>
        /// Created anew by each StartTimer call, which replaces the previous reference.
        /// </summary>
        System.Timers.Timer _timer;

        #region progress
        private void StartTimer()
        {
            TryCatch.Exec(() =>
            {
                this._timer = new System.Timers.Timer();
                this._timer.Interval = 200;
                this._timer.Elapsed += timer_Elapsed;
                // Each tick is one-shot, and the next one is armed only after the drain, so drains
                // never overlap.
                this._timer.AutoReset = false;
                this._timer.Start();
            }, ex =>
            {
                Report(this.GetEnvelopeBase($"Exception at StartTimer:{ex}", MessageType.None));
            }, null);
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TryCatch.Exec(() =>
            {
                if (GetStatus() != StationStatus.Stopping)
                {
                    SetStatus(StationStatus.Processing);
                }

                while (_messages.Count > 0)
                {
                    // Sends in arrival order and removes each envelope only after Report, while
                    // the callback may keep appending.
                    var msg = _messages.First();
                    RootKitResponse progress = msg.GetData<RootKitResponse>();
                    Report(msg);
                    _messages.Remove(msg);


                }
            }, ex =>
            {
                FileLogger.Log(LogError, $"Error in timer_Elapsed: {ex}");
                Report(this.GetEnvelopeBase($"Error in timer_Elapsed:{ex}", MessageType.None));
            }, () =>
             {
                 // Keeps polling while the worker is busy or progress is still queued; after it
                 // ends, a last drain has run and the status goes back to Ready.
                 if (this._bw.IsBusy || _messages.Count > 0)
                 {
                     // Rearms the timer for another 200 ms.
                     this._timer.Start();
                 }
                 else
                 {
                     FileLogger.Log(LogDebug, "Scan Stopped");
                     // Ready is set only after the worker has finished and the queue is empty,
                     // which completes Stopping as well as a scan that ended by itself.
                     SetStatus(StationStatus.Ready);
                 }
             });

        }
        #endregion

        #region IDisposable
        public void Dispose()
        {

            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool clean)
        {
            this._bw.Dispose();
            // _timer is null when no scan was ever started, hence the null-conditional calls.
            this._timer?.Stop();
            this._timer?.Dispose();
        }
        #endregion
    }
}
