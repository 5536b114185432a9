/*
 * Wraps one engine scanner identified by ScannerId, creating it through EngineServer at
 * construction and scanning paths on background tasks. Before each scan it derives a scan mode
 * from the path, and it sends that mode's scanner settings only when the mode differs from the one
 * last sent. Bussy is true from the start of ScanPath until the background scan finishes. A scan
 * whose task comes back Failed triggers one rebuild and rescan.
 */
using ElreRo.Common;
using ElreRo.Common.Database;
using ElreRo.Common.Helpers;
using System;
using System.Threading.Tasks;

namespace ElreRo.Hub.EngineGate
{
    class ScannerWrap
    {
        public bool Bussy { get; private set; }

        public bool Created { get; private set; }

        public int ScannerId { get; private set; }

        /// <summary>
        /// Set at construction; Quick forces the archive-scanning flag to 0 in every mode.
        /// </summary>
        Common.Comunication.Enums.OndemandScanType _scanType;
        /// <summary>
        /// Holds the mode whose settings were last sent; null forces the next scan to send
        /// settings.
        /// </summary>
        ScanerMode? _scanerMode;

        public ScannerWrap(int scannerId, Common.Comunication.Enums.OndemandScanType scanType)
        {
            _scanType = scanType;
            ScannerId = scannerId;
            // With an empty SDK setting no scanner is created and Created stays false.
            if (string.IsNullOrEmpty(DbClient.Instance.GetSettings().SDK))
            {
                return;
            }
            InitScannerEngine();
        }

        void InitScannerEngine()
        {
            // No mode yet: the first scan of a new or rebuilt scanner sends its mode's settings.
            _scanerMode = null;
            // Presetting Result0 to false makes StartTask<bool> return false when the call fails
            // or the reply has no bool, so Created is true only on a bool true reply.
            Created = EngineServer.StartTask<bool>(
                new EngineTask
                {
                    Type = EngineTaskType.CreateScanner,
                    Param0 = ScannerId,
                    Param1 = (int)_scanType,
                    Result0 = false
                }
                );
        }

        public void ScanPath(string path, ScanerMode? scanMode = null, bool rebuilt = false)
        {
            Bussy = true;
            // Settings are applied synchronously on the caller's thread before the scan starts, so
            // the scan runs with this path's mode.
            AdaptForTask(path, scanMode);
            var task = new EngineTask(EngineTaskType.StartScanner, ScannerId, path);
            // The scan runs on the thread pool so ScanPath returns immediately; callers watch
            // Bussy to see when it completes.
            Task.Run(() =>
            {
                var start = DateTime.Now;
                // Send failures are passed to the second delegate, which reports them to
                // AppCenterHelper with the path.
                Retryer.Retry(() =>
                {
                    EngineServer.StartVoidTask(task);
                },ex =>
                {
                    AppCenterHelper.TrackError($"ScannerWrap ScanPath failed(retryed) {path} ", ex);
                }
                ,  0);
                // A Failed status means the scanner is rebuilt and the same path scanned again,
                // once.
                if (task.Status == EngineTaskStatus.Failed && !rebuilt)
                {
                    InitScannerEngine();
                    ScanPath(path, scanMode, true);
                    return;
                }
                // Bussy is cleared only here. On a rebuild the nested ScanPath sets it again and
                // clears it when its own scan finishes.
                Bussy = false;
                // The elapsed time includes any retries. For example, a 21 s scan logs a LONG
                // SCANN diagnostic with the path.
                var elapsed = (DateTime.Now - start).TotalSeconds;
                if (elapsed > 20)
                {
                    Common.FileLogger.Log(Common.LogType.DIAGNOSTIC, $"LONG SCANN ({elapsed}s):{path}");
                }
            });
        }

        public void StopScan()
        {
            // Runs on a dedicated long-running task because StartTask can block while waiting for
            // the server to become ready.
            Task.Factory.StartNew(() =>
            {
                EngineServer.StartTask(EngineTaskType.StopScanner, ScannerId);
            },TaskCreationOptions.LongRunning);
        }

        public void Destroy()
        {
            // This call blocks until done; failures are caught and tracked inside
            // StartTask<object>, not thrown.
            EngineServer.StartTask(EngineTaskType.DisposeScanner, ScannerId);
        }

        void AdaptForTask(string path, ScanerMode? scanMode = null)
        {

            if (!scanMode.HasValue)
            {
                // Only the <System> marker, compared ignoring case, selects System mode; every
                // other string, including an empty one, is scanned in Path mode.
                if (path.Equals("<System>",StringComparison.InvariantCultureIgnoreCase))
                {
                    scanMode = ScanerMode.System;
                } else
                {
                    scanMode = ScanerMode.Path;
                }
            }
            setScanerMode(scanMode.Value);
        }

        void setScanerMode(ScanerMode scanerMode)
        {
            // Skipping an unchanged mode avoids resending settings on every scan;
            // InitScannerEngine clears the mode so a rebuilt scanner receives them again.
            if (scanerMode == _scanerMode) return;
            _scanerMode = scanerMode;
            var settings = DbClient.Instance.GetSettings();
            // The arguments after ScannerId are smart scan, archives, emails, deep scan, cookies,
            // registry, processes and action. System mode uses all settings, Path mode zeros
            // cookies, registry and processes, and Retry mode also zeros smart scan and the
            // action. For example, a Quick scan with ScanArchives on still sends 0 for archives.
            switch (_scanerMode)
            {
                case ScanerMode.System:
                    // The action slot carries ScanAction only when EnableScanActions is set, and 0
                    // otherwise.
                    EngineServer.StartTask(EngineTaskType.SetScannerSettings, ScannerId,
                        settings.SmartScan ? 1 : 0,
                        (_scanType == Common.Comunication.Enums.OndemandScanType.Quick ? 0 : settings.ScanArchives ? 1 : 0),
                        settings.ScanEmails ? 1 : 0,
                        settings.DeepScan ? 1 : 0,
                        settings.ScanCookies ? 1 : 0,
                        settings.ScanRegistry ? 1 : 0,
                        settings.ScanProcesses ? 1 : 0,
                        settings.EnableScanActions ? settings.ScanAction : 0);
                    break;
                case ScanerMode.Retry:
                    EngineServer.StartTask(EngineTaskType.SetScannerSettings, ScannerId,
                        0,
                       (_scanType == Common.Comunication.Enums.OndemandScanType.Quick? 0 : settings.ScanArchives ? 1 : 0),
                        settings.ScanEmails ? 1 : 0,
                        settings.DeepScan ? 1 : 0,
                        0,
                        0,
                        0,
                        0);
                    break;
                case ScanerMode.Path:
                    EngineServer.StartTask(EngineTaskType.SetScannerSettings, ScannerId,
                        settings.SmartScan ? 1 : 0,
                        (_scanType == Common.Comunication.Enums.OndemandScanType.Quick ? 0 : settings.ScanArchives ? 1 : 0),
                        settings.ScanEmails ? 1 : 0,
                        settings.DeepScan ? 1 : 0,
                        0,
                        0,
                        0,
                        settings.EnableScanActions ? settings.ScanAction : 0);
                    break;
            }
        }
    }
}
