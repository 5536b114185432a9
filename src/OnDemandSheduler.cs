/*
 * Checks the scheduled-scan settings every 15 seconds and, when a scan is due, hands the station a
 * POST_SCHEDULED_SCAN envelope. A tick is skipped in game mode or when the station is not READY.
 * The start date must have passed, and a per-frequency predicate from actiopnMap then gives the
 * final decision. The timer is one-shot and restarted by the tick's last callback, so ticks never
 * overlap.
 */
using ElreRo.Common.Comunication.Enums;
using System;
using System.Collections.Generic;
using ElreRo.Common;
using ElreRo.Hub.Stations;
using ElreRo.Common.Entities;
using ElreRo.Common.Comunication;
using ElreRo.Common.Database;
using Microsoft.AppCenter.Crashes;

namespace ElreRo.Hub
{
    public class OnDemandSheduler
    {
        System.Timers.Timer _timer;
        OnDemandScanStation _station;

        /// <summary>
        /// A Frequency value with no entry makes the indexer in MustStart throw
        /// KeyNotFoundException, which the tick's error callback logs.
        /// </summary>
        readonly Dictionary<ScheduledScanFrequency, Func<OnDemandModel, bool>> actiopnMap;

        public OnDemandSheduler(OnDemandScanStation station)
        {
            actiopnMap = new Dictionary<ScheduledScanFrequency, Func<OnDemandModel, bool>>
            {
                { ScheduledScanFrequency.NEVER,     MustStartNever },
                { ScheduledScanFrequency.ONCE,      MustStartOnce },
                { ScheduledScanFrequency.DAILY,     MustStartDaily },
                { ScheduledScanFrequency.WEEKLY,    MustStartWeekly },
                { ScheduledScanFrequency.MONTHLY,   MustStartMonthly }};

            _station = station;
            _timer = new System.Timers.Timer();
            // The first tick comes 15 s after construction. AutoReset false stops the timer firing
            // again until it is restarted.
            _timer.Interval = 15000;
            _timer.Elapsed += timer_Elapsed;
            _timer.AutoReset = false;
            _timer.Start();
        }

        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            TryCatch.Exec(() =>
            {
                var settings = DbClient.Instance.GetSettings();
                // Requiring READY also stops a scheduled scan from starting while the station is
                // busy.
                if (settings.GameMode || _station.GetStatus() != StationStatus.READY) //check in game mode
                    return;

                var model = settings.ScheduledScan;
                if (settings.ScheduledScanEnabled && MustStart(model))
                {
                    StartScheduledScan(model);
                }
            },
            (ex) =>
            {
                FileLogger.Log(LogType.ERROR, $"OnDemandScheduler  exception:{ex}");
                AppCenterHelper.TrackError(new Exception("OnDemandScheduler  exception", ex));
            },
            () =>
            {
                // Restarting here means each 15-second wait begins only after the previous tick's
                // work has ended.
                _timer.Start();
            });
        }

        private bool MustStart(OnDemandModel model)
        {

            if (IsStartDateMet(model))
            {
                return actiopnMap[model.Frequency].Invoke(model);
            }
            return false;
        }

        private bool MustStartNever(OnDemandModel model)
        {
            return false;
        }

        private bool MustStartOnce(OnDemandModel model)
        {
            // With StartDate at 09:00 and LastScanDate earlier than that, this returns true on
            // every tick until LastScanDate reaches StartDate.
            return model.LastScanDate < model.StartDate;
        }

        private bool MustStartDaily(OnDemandModel model)
        {
            return true;
        }

        private bool MustStartWeekly(OnDemandModel model)
        {
            return true;
        }

        private bool MustStartMonthly(OnDemandModel model)
        {
            return true;
        }

        private bool IsStartDateMet(OnDemandModel model)
        {
            // Compares against local time, so StartDate must also be local for the check to hold.
            return model.StartDate <= DateTime.Now;
        }

        private void StartScheduledScan(OnDemandModel model)
        {
            var envelope = new Envelope
            {
                Sender = Station.SETUP,
                Receiver = Station.HUB,
                Type = MessageType.POST_SCHEDULED_SCAN
            };

            // This changes the settings' own ScheduledScan object before it is serialized into the
            // envelope. Progress is reset to 0 so the scan starts from zero.
            model.AddPaths();
            model.Scheduled = true;
            model.Progress = 0;
            envelope.SetData(model);
            _station.EnvelopeRecieved(envelope);
        }

        public void ScanStoppped()
        {

        }
    }
}
