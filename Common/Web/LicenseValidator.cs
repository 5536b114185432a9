using System;
using System.Threading.Tasks;
using ElreRo.Common.Encryptors;
using ElreRo.Common.Extensions;
using ElreRo.Common.SystemInfo;

namespace ElreRo.Common.LicenseHelper
{
    /// <summary>
    /// The licence status the web services answer with; anything unstated reads as Invalid.
    /// </summary>
    public enum StatusCode
    {
        Invalid = 0,
        TrialExpired = 1
    }

    /// <summary>
    /// The licence as the web services answer it and as the settings keep it (encrypted).
    /// </summary>
    public class LicenceInfo
    {
        public string activation_key { get; set; }
        public long? valid_until_ms { get; set; }
        public StatusCode status_code { get; set; }
    }

    /// <summary>
    /// Reads the stored licence and asks the web services to activate its key. Nothing here makes a
    /// licence: the stored text only ever holds what the services answered.
    /// </summary>
    public static class LicenseValidator
    {
        /// <summary>
        /// The stored licence is bound to this machine.
        /// </summary>
        static string LocalKey => "ElreRo.Licence|" + Environment.MachineName;

        /// <summary>
        /// Throws when the text is not a licence stored on this machine.
        /// </summary>
        public static LicenceInfo Decrypt(string licence)
        {
            return EncryptorHelper.Decrypt(licence, LocalKey).JsonDeserialize<LicenceInfo>();
        }

        /// <summary>
        /// Posts the key to the services and hands their answer to onResponse on a worker thread; the
        /// answer is null when the services cannot be reached or answer with something unreadable.
        /// </summary>
        public static Task ActivateAsync(string activationKey, Action<LicenceInfo> onResponse)
        {
            return Task.Run(() =>
            {
                var answer = new WebClient().Post("/licence/activate",
                    new { activation_key = activationKey, app_version = SystemData.GetAppVersion() });
                var info = TryCatch.Exec(() => answer?.JsonDeserialize<LicenceInfo>(), ex =>
                {
                    FileLogger.Log(LogType.FILE, $"LicenseValidator.ActivateAsync unreadable answer:{ex.Message}");
                    return null;
                });
                onResponse(info);
            });
        }

        /// <summary>
        /// The licence text to store for a services answer: empty (the stored licence is dropped) when
        /// the answer has no key or says Invalid, otherwise the answer as JSON, encrypted for this
        /// machine when encrypt is set.
        /// </summary>
        public static string ParseLicenseInfo(LicenceInfo info, bool encrypt)
        {
            if (string.IsNullOrEmpty(info?.activation_key) || info.status_code == StatusCode.Invalid)
            {
                return string.Empty;
            }
            var json = info.JsonSerialize();
            return encrypt ? EncryptorHelper.Encrypt(json, LocalKey) : json;
        }
    }
}
