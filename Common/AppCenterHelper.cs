/*
 * Sends errors and events to the file log and to AppCenter, and reads the installer's appSettings
 * with a default for each missing or unreadable value. It also finds the installed engine folder
 * and the running program's version. The helpers keep no state between calls, except the AppCenter
 * SDK's own enabled flag. EngineGetter reads the disk once, in its constructor, and nothing is
 * refreshed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using ElreRo.Common.Comunication.Messages;
using ElreRo.Common.Comunication.Enums;
using ElreRo.Common.Entities;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace ElreRo.Common
{
    /// <summary>
    /// Error and event reports: always to the log, and to AppCenter while the user allows it.
    /// </summary>
    public static class AppCenterHelper
    {
        /// <summary>
        /// The task from SetEnabledAsync is not awaited, so this returns before AppCenter has
        /// applied the change.
        /// </summary>
        public static void Enable(bool enabled)
        {
            AppCenter.SetEnabledAsync(enabled);
        }

        /// <summary>
        /// The file log is written first, so the error is kept locally even when AppCenter has been
        /// disabled. The properties go to Crashes unchanged, and may be null.
        /// </summary>
        public static void TrackError(Exception ex, IDictionary<string, string> properties = null)
        {
            FileLogger.Log(LogType.Error, $"{ex}");
            Crashes.TrackError(ex, properties);
        }

        /// <summary>
        /// The message becomes an ApplicationException that holds ex as its inner exception, and it
        /// is sent without properties.
        /// </summary>
        public static void TrackError(string message, Exception ex)
        {
            TrackError(new ApplicationException(message, ex));
        }

        /// <summary>
        /// The event is logged as LogType.File, not as an error, and the AppCenter event name is
        /// trackEvent.ToString().
        /// </summary>
        public static void TrackEvent(TrackEvent trackEvent)
        {
            FileLogger.Log(LogType.File, $"event {trackEvent}");
            Analytics.TrackEvent(trackEvent.ToString());
        }
    }

    /// <summary>
    /// Each getter has its own default for a key that is missing or cannot be parsed, so a
    /// half-written config still gives usable values.
    /// </summary>
    public static class IniReader
    {
        /// <summary>
        /// The installer's choices, kept as appSettings in the program's config.
        /// </summary>
        static string Value(string key) => ConfigurationManager.AppSettings[key];

        /// <summary>
        /// Opt-in: this is true only when the value parses as true. A missing key, "yes" or "1" all
        /// give false.
        /// </summary>
        public static bool GetSendAnonymousInfo() => bool.TryParse(Value("SendAnonymousInfo"), out var v) && v;

        /// <summary>
        /// Opt-out: this is false only when the value parses as false. A missing key or "no" gives
        /// true.
        /// </summary>
        public static bool GetLaunchAtStart() => !bool.TryParse(Value("LaunchAtStart"), out var v) || v;

        /// <summary>
        /// A missing or unparsable value falls back to UpdateType.Automatic.
        /// </summary>
        public static UpdateType GetAppUpdateType() => Enum.TryParse(Value("AppUpdateType"), out UpdateType v) ? v : UpdateType.Automatic;
    }

    /// <summary>
    /// The installed engine: the highest numbered folder under Engine in the base path that holds
    /// definitions, and the folder where definition updates are downloaded.
    /// </summary>
    public class EngineGetter
    {
        /// <summary>
        /// This stays null when the Engine folder is missing or no subfolder qualifies.
        /// </summary>
        public EngineInfoModel Engine { get; }

        /// <summary>
        /// The path ends with a directory separator, so callers can append file names to it
        /// directly.
        /// </summary>
        public string EnginePath => Engine?.Path;

        public string UpdatePath => Path.Combine(Constants.BasePath, "Update");

        public EngineGetter()
        {
            var root = new DirectoryInfo(Path.Combine(Constants.BasePath, "Engine"));
            if (!root.Exists)
                return;
            foreach (var dir in root.GetDirectories())
            {
                var definitions = Path.Combine(dir.FullName, "definitions.txt");
                // A folder counts only if its name is an integer and it contains definitions.txt.
                // Names are compared as numbers: with folders "3", "12" and "x", folder 12 wins
                // over 3, and x is skipped.
                if (int.TryParse(dir.Name, out var version) && File.Exists(definitions) && (Engine == null || version > Engine.Version))
                    Engine = new EngineInfoModel { Path = dir.FullName + Path.DirectorySeparatorChar, Version = version, Date = File.GetLastWriteTime(definitions) };
            }
        }
    }
}

namespace ElreRo.Common.SystemInfo
{
    public static class SystemData
    {
        public static string GetAppVersion()
        {
            // GetEntryAssembly can return null, for example when the code is hosted by unmanaged
            // code. In that case the version of the assembly holding SystemData is used.
            return (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
        }
    }
}
