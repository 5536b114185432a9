// Stand-in for the Microsoft.AppCenter SDK (not served by NuGet): the members the hub calls,
// writing what would be sent to appcenter.log in the data folder instead of a crash service.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        internal static bool Enabled = true;

        public static Task SetEnabledAsync(bool enabled)
        {
            Enabled = enabled;
            Write($"enabled {enabled}");
            return Task.FromResult(0);
        }

        internal static void Write(string line)
        {
            try
            {
                var folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["DataFolder"] ?? "data", "Logs");
                Directory.CreateDirectory(folder);
                lock (typeof(AppCenter))
                    File.AppendAllText(Path.Combine(folder, "appcenter.log"), $"{DateTime.Now:o} {line}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        /// <summary>
        /// The properties are ignored and the error only becomes a local log line, unlike App
        /// Center, which sends the error with its properties to the service.
        /// </summary>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            if (AppCenter.Enabled)
                AppCenter.Write($"error {exception.GetType().Name}: {exception.Message}");
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name)
        {
            if (AppCenter.Enabled)
                AppCenter.Write($"event {name}");
        }
    }
}
