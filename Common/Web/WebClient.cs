using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using ElreRo.Common.Extensions;
using ElreRo.Common.SystemInfo;
using Newtonsoft.Json.Linq;

namespace ElreRo.Common
{
    /// <summary>
    /// Talks to the web services at Constants.ServicesWebUrl. Routes: GET /keys, POST /licence/activate,
    /// GET /appupdate?version=, GET /setups/Installer_Ralriro/{name}, GET /ccdb, GET /whitelist.
    /// </summary>
    public class WebClient
    {
        static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Set while a completion handler runs after a cancelled or failed download, so a download
        /// chained from that handler ends at once instead of starting.
        /// </summary>
        bool _chainStopped;

        /// <summary>
        /// The client of the download in progress; CancelAsync on it stops the download.
        /// </summary>
        public System.Net.WebClient WClient { get; private set; }

        /// <summary>
        /// The engine keys, indexable by "arw", "dci", "sdk" and "url"; null when unreachable.
        /// </summary>
        public JObject GetSettings()
        {
            return GetJson<JObject>("/keys");
        }

        /// <summary>
        /// The update envelope (AppUpdateEnvelopeModel JSON) for a newer version than this build;
        /// "{}" when there is none, empty when unreachable.
        /// </summary>
        public string GetAppUpdateInfo()
        {
            return Get($"/appupdate?version={Uri.EscapeDataString(SystemData.GetAppVersion() ?? "")}") ?? string.Empty;
        }

        /// <summary>
        /// File paths that the services whitelist; null when unreachable.
        /// </summary>
        public List<string> GetRemoteWhiteList()
        {
            return GetJson<List<string>>("/whitelist");
        }

        /// <summary>
        /// Downloads url in the background. The update package (a .zip) goes to
        /// Constants.BasePath + "AppUpdate.zip", where the hub checks it; any other file goes into
        /// savePath when that is a folder, to savePath itself otherwise, or into the data folder when
        /// savePath is empty. completed runs when the download ends, whatever the outcome; a partial
        /// file is removed on failure or cancel.
        /// </summary>
        public void DownloadAppUpdate(string url, Action<int> progress, Action completed, string savePath)
        {
            if (_chainStopped)
            {
                FileLogger.Log(LogType.FILE, $"WebClient.DownloadAppUpdate skipped after a stopped download:{url}");
                completed?.Invoke();
                return;
            }
            var name = Path.GetFileName(new Uri(url).LocalPath);
            var target = name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? Constants.BasePath + "AppUpdate.zip"
                : string.IsNullOrEmpty(savePath) ? Path.Combine(Constants.DataPath, name)
                : Directory.Exists(savePath) ? Path.Combine(savePath, name) : savePath;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
            var part = target + ".part";
            var client = new System.Net.WebClient();
            client.DownloadProgressChanged += (s, e) => progress?.Invoke(e.ProgressPercentage);
            client.DownloadFileCompleted += (s, e) =>
            {
                _chainStopped = e.Cancelled || e.Error != null;
                TryCatch.Exec(() =>
                {
                    if (_chainStopped)
                    {
                        FileLogger.Log(LogType.FILE, $"WebClient.DownloadAppUpdate {(e.Cancelled ? "cancelled" : "failed: " + e.Error.Message)}:{url}");
                        File.Delete(part);
                        return;
                    }
                    File.Delete(target);
                    File.Move(part, target);
                    FileLogger.Log(LogType.FILE, $"WebClient.DownloadAppUpdate saved {target}");
                }, ex => FileLogger.Log(LogType.ERROR, $"WebClient.DownloadAppUpdate exception:{ex}"));
                TryCatch.Exec(() => completed?.Invoke(), null, () => _chainStopped = false);
                client.Dispose();
            };
            WClient = client;
            client.DownloadFileAsync(new Uri(url), part);
        }

        /// <summary>
        /// The body of a GET on the services route, or null when unreachable or not 2xx.
        /// </summary>
        internal string Get(string route)
        {
            return Send(() => _http.GetAsync(Constants.ServicesWebUrl + route), route);
        }

        internal string Post(string route, object body)
        {
            return Send(() => _http.PostAsync(Constants.ServicesWebUrl + route,
                new StringContent(body.JsonSerialize(), Encoding.UTF8, "application/json")), route);
        }

        internal T GetJson<T>(string route) where T : class
        {
            var body = Get(route);
            return body == null ? null : TryCatch.Exec(() => body.JsonDeserialize<T>(), ex =>
            {
                FileLogger.Log(LogType.FILE, $"WebClient {route} unreadable answer:{ex.Message}");
                return null;
            });
        }

        static string Send(Func<System.Threading.Tasks.Task<HttpResponseMessage>> request, string route)
        {
            return TryCatch.Exec(() =>
            {
                using (var response = request().Result)
                {
                    if (response.IsSuccessStatusCode)
                    {
                        return response.Content.ReadAsStringAsync().Result;
                    }
                    FileLogger.Log(LogType.FILE, $"WebClient {route} answered {(int)response.StatusCode}");
                    return null;
                }
            }, ex =>
            {
                FileLogger.Log(LogType.FILE, $"WebClient {route} unreachable:{ex.GetBaseException().Message}");
                return null;
            });
        }
    }
}
