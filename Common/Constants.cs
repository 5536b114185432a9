using System;
using System.Configuration;
using System.IO;

namespace ElreRo.Common
{
    /// <summary>
    /// Paths and addresses of this installation, read from the program's App.config.
    /// </summary>
    public static class Constants
    {
        static string Setting(string key, string fallback)
        {
            var value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        static string Folder(string path)
        {
            var full = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
            return full.EndsWith(Path.DirectorySeparatorChar.ToString()) ? full : full + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// The installation folder; the engine folders lie under it.
        /// </summary>
        public static string BasePath => Folder(Setting("BasePath", "."));

        /// <summary>
        /// Where the database, the logs and the quarantine are kept.
        /// </summary>
        public static string DataPath => Folder(Setting("DataFolder", "data"));

        public static string QuarantinePath => Path.Combine(DataPath, "Quarantine");

        public static string ServicesWebUrl => Setting("ServicesWebUrl", "http://localhost:8765").TrimEnd('/');

        /// <summary>
        /// The public half (RSA key XML) of the key that signs app updates; an update's own
        /// SignaturePubKey is not trusted.
        /// </summary>
        public static string AppUpdatePublicKey => Setting("AppUpdatePublicKey", "");

        /// <summary>
        /// The product's own domains, which web protection never blocks.
        /// </summary>
        public static string[] GetDomains()
        {
            return new[] { new Uri(ServicesWebUrl).Host, "product-site.example" };
        }
    }
}
