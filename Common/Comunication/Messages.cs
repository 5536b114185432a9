/*
 * Payload types that travel inside an Envelope as JSON. They carry on-demand scan progress,
 * real-time state, engine info, definitions download samples, removable disk events, disinfection
 * and quarantine requests, and rootkit scan progress. The types hold no behaviour, except that
 * UpdateProgressResponse derives a download speed from the previous sample.
 */
using System;
using System.Collections.Generic;
using ElreRo.Common.Comunication.Enums;
using ElreRo.Common.Entities;
using ElreRo.Common.Logs;

namespace ElreRo.Common.Comunication.Response
{
    public class OnDemandResponse
    {
        public long ItemsScaned { get; set; }
        public float? Progres { get; set; }
        public string CurrentFile { get; set; }
        public long ItemsInfected { get; set; }
        public long SuspicousItems { get; set; }
        /// <summary>
        /// This is a HashSet of ScanedItem, whose equality ignores letter case and ids. The same
        /// threat reported twice is therefore kept only once.
        /// </summary>
        public HashSet<ScanedItem> InfectedFiles { get; set; }
        public TimeSpan Duration { get; set; }
        public bool ScheduledScan { get; set; }
        public OndemandScanType ScanType { get; set; }
    }

    public class RealTimeResponse
    {
        public bool Arw { get; set; }
        public bool Initialized { get; set; }
        public bool Started { get; set; }
        public Guid RealtimeChangeHash { get; set; }
        public string InfoMsg { get; set; }
    }

    public class EngineInfoResponse
    {
        public EngineInfoModel EngineInfo { get; set; }
        public HistoryModel History { get; set; }
    }

    /// <summary>
    /// One definitions download sample: the progress and bytes so far, taken now.
    /// </summary>
    public class UpdateProgressResponse
    {
        public float Progress { get; set; }
        public float Downloaded { get; set; }
        public float Speed { get; set; }
        /// <summary>
        /// The initializer runs before either constructor body, so DateTime is always the moment
        /// the sample was created. The speed calculation relies on this.
        /// </summary>
        public DateTime DateTime { get; set; } = DateTime.Now;

        public UpdateProgressResponse()
        {
        }

        /// <summary>
        /// Speed is the change in Downloaded units per second since the previous sample. Example:
        /// 10 then 15 two seconds later gives 2.5. With no previous sample the speed is 0. The
        /// interval is floored at 0.001 s to avoid dividing by zero, so 0.5 more at the same
        /// instant gives 500.
        /// </summary>
        public UpdateProgressResponse(UpdateProgressResponse last, float progress, float downloaded)
        {
            Progress = progress;
            Downloaded = downloaded;
            Speed = last == null ? 0 : (downloaded - last.Downloaded) / (float)Math.Max(0.001, (DateTime - last.DateTime).TotalSeconds);
        }
    }

    public class RemovableDiskResponse
    {
        public RemovableDiskAction Action { get; set; }
        public string DiskPath { get; set; }
    }

}

namespace ElreRo.Common.Comunication.Requests
{
    public class DisinfectionRequest
    {
        public List<ScanedItem> Threats { get; set; }
        public string UserName { get; set; }
    }

    public class QuarantineRequest
    {
        public List<string> IdsToExtarct { get; set; }
        public string ExtractTo { get; set; }
    }
}

namespace ElreRo.Common.Comunication.Request
{
    public class RootKitResponse
    {
        public float Progres { get; set; }
        public string CurrentFile { get; set; }
    }
}
