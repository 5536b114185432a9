/*
 * Refreshes four stored keys from a web service at most once a day. A one-shot timer fires hourly
 * and also runs once synchronously in the constructor. Each run reads the settings and exits if
 * the keys were updated less than a day ago. Otherwise it fetches the arw, dci, sdk and url
 * values, stores them with the current time and saves the settings. Because AutoReset is off, the
 * last callback given to TryCatch.Exec restarts the timer, which schedules the next run.
 */
using ElreRo.Common;
using ElreRo.Common.Database;
using System;
using System.Timers;

namespace ElreRo.Hub.Shedulers
{
    public class SettingsSheduler
    {
        private Timer _timer;

        public SettingsSheduler()
        {
            _timer = new Timer();
            _timer.Interval = 60 * 60 * 1000;
            _timer.Elapsed += timer_Elapsed;
            _timer.AutoReset = false;
            _timer.Start();
            // The first check runs on the constructing thread, after the timer has already been
            // started.
            timer_Elapsed(_timer, null);
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TryCatch.Exec(() =>
            {
                FileLogger.Log(LogType.FILE_ONLY, "SettingsSheduler timer_Elapsed");
                _timer.Interval = 60 * 60 * 1000;
                var settings = DbClient.Instance.GetSettings();
                // A missing timestamp becomes DateTime.MinValue, so the first run always fetches.
                var lastKeysUpdate = settings.LastKeysUpdate ?? DateTime.MinValue;
                FileLogger.Log(LogType.FILE_ONLY, $"SettingsSheduler lastKeysUpdate:{lastKeysUpdate}");
                // For example, keys updated 20 hours ago give about 0.83 days, so the run exits
                // without fetching.
                if ((DateTime.Now-lastKeysUpdate).TotalDays < 1)
                {
                    FileLogger.Log(LogType.FILE_ONLY, "SettingsSheduler no need for update, exiting");
                    return;
                }
                var webKeys = (new WebClient()).GetSettings();
                if (webKeys == null)
                {
                    // On a null reply the timer retries in 10 seconds (each run sets the hour back
                    // first); this repeats for as long as the service returns null.
                    _timer.Interval = 10000;
                    return;
                }
                // Formatting with "{0}" turns a null value into an empty string instead of storing
                // null.
                var newARW = string.Format("{0}",webKeys["arw"]);
                var newDCI = string.Format("{0}", webKeys["dci"]);
                var newSDK = string.Format("{0}", webKeys["sdk"]);
                var newURL = string.Format("{0}", webKeys["url"]);

                settings.ARW = newARW;
                settings.DCI = newDCI;
                settings.SDK = newSDK;
                settings.URL = newURL;
                settings.LastKeysUpdate = DateTime.Now;
                FileLogger.Log(LogType.FILE_ONLY, "SettingsSheduler SaveSettings");
                DbClient.Instance.SaveSettings(settings);
            }, 
            ex =>
            {
                FileLogger.Log(LogType.FILE_AND_UI,$"SettingsSheduler exception: {ex}");
            }, 
            () =>
            {
                _timer.Start();
            });
        }
    }
}
