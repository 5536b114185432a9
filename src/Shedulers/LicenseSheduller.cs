/*
 * Checks the stored license when the object is constructed and again an hour after each check
 * finishes. It uses a one-shot timer that the tick's final delegate restarts. Each tick loads
 * settings and skips free or unlicensed installs. It then decrypts the license, stores its expiry
 * as TrialUntil and requests activation. The activation callback either clears an expired license
 * when no response arrives or replaces the license with the parsed response, then saves the
 * settings.
 */
using ElreRo.Common.Database;
using ElreRo.Common.LicenseHelper;
using System;
using System.Timers;
using static ElreRo.Common.FileLogger;
using ElreRo.Common;
using ElreRo.Common.Entities;
using ElreRo.Common.Enums;
using Microsoft.AppCenter.Crashes;
using System.Collections.Generic;
using ElreRo.Common.Extensions;

namespace ElreRo.Hub.Shedulers
{
    class LicenseSheduller
    {
        #region Declarations
        /// <summary>
        /// Because AutoReset is false, this timer fires once per Start, so timer_Elapsed restarts
        /// it in its final delegate.
        /// </summary>
        private Timer _timer;
        #endregion Declarations
        public LicenseSheduller()
        {
            _timer = new Timer();
            _timer.Interval = 3600000; // one hour
            _timer.Elapsed += timer_Elapsed;
            _timer.AutoReset = false;
            _timer.Start();
            // Runs the first check right away on the constructing thread instead of waiting the
            // first hour.
            timer_Elapsed(_timer, null);
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TryCatch.Exec(() =>
            {
                Log(LogType.FileOnly, $"LicenseSheduller timer_Elapsed");
                var settingsModel = DbClient.Instance.GetSettings();
                if (String.IsNullOrEmpty(settingsModel.License) || settingsModel.AppStatus == AppStatus.Free)
                {
                    Log(LogType.FileOnly, $"LicenseSheduller no licence app status free, exiting");
                    return;
                }
                LicenceInfo info = null;
                try
                {
                    // A decryption failure is tracked with only the license length and the app
                    // status, not the license text. info then stays null, and the activation_key
                    // check below ends the tick.
                    info = LicenseValidator.Decrypt(settingsModel.License);
                }
                catch (Exception ex)
                {
                    AppCenterHelper.TrackError(new ApplicationException("LicenseSheduller failed to decrypt", ex),
                        new Dictionary<string, string>
                        {
                            { "data", $"length:{settingsModel.License.Length}" },
                            { "appStatus", $"{settingsModel.AppStatus}" },
                        });
                }
                if (string.IsNullOrEmpty(info?.activation_key))
                {
                    Log(LogType.FileOnly, $"LicenseSheduller no activation_key");
                    return;
                }
                // Stored before activation so the callback's no-response branch can compare the
                // expiry with the current time.
                settingsModel.TrialUntil = info.valid_until_ms.ConvertToUTCDate();
                LicenseValidator.ActivateAsync(info.activation_key, response =>
                {
                    if (response == null)
                    {
                        // A missing TrialUntil counts as DateTime.MinValue, so with no response
                        // and no expiry the license is cleared too.
                        if ((settingsModel.TrialUntil ?? DateTime.MinValue) < DateTime.UtcNow)
                        {//if validation failed (no internet connection) and trialUntil is there and expired: invalidate license
                            settingsModel.License = string.Empty;
                            LicenseTrialExpired(settingsModel);
                        }
                        // if validation failed (no internet and trialUntil is there and NOT expired) we can still do our job having no connection
                    }
                    else
                    {
                        if (response.status_code == StatusCode.TrialExpired)
                        {
                            LicenseTrialExpired(settingsModel);
                        }
                        // A TrialExpired response sets the notify flag and still replaces the
                        // license with the parsed response.
                        settingsModel.License = LicenseValidator.ParseLicenseInfo(response, true);
                    }
                    Log(LogType.FileOnly, $"LicenseSheduller SaveSettings");
                    // Saving happens inside the callback, so TrialUntil and the other changes are
                    // written only when ActivateAsync calls back.
                    DbClient.Instance.SaveSettings(settingsModel);
                    Log(LogType.FileOnly, $"LicenseSheduller SaveSettings Success");
                });
            },
            ex =>
            {
                Log(LogType.Error, $"LicenseSheduller exception: {ex}");
            },
            () =>
            {
                _timer.Start(); //restart scheduller
            });
        }

        /// <summary>
        /// Only marks the model; the caller's SaveSettings persists the flag.
        /// </summary>
        private void LicenseTrialExpired(SettingsModel settingsModel)
        {
            settingsModel.NotifyTrialExpired = true;
        }
    }
}
