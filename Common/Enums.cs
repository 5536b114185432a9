namespace ElreRo.Common.Enums
{
    /// <summary>
    /// Numbers fixed: the native engine sends them.
    /// </summary>
    public enum StatusType
    {
        NONE = 0,
        NotResolved = 1,
        Quarantined = 2,
        Deleted = 3,
        DeletionPostponed = 4,
        Kept = 5,
        NotFound = 6
    }

    /// <summary>
    /// Numbers fixed: AddToQuarantine returns them.
    /// </summary>
    public enum QuarStatus
    {
        OKED = 0,
        Quarantined = 1,
        Failed = 2,
        NotExist = 3,
        ERROR_WHILE_ADDING = 4,
        EXCEPTION = 5
    }

    public enum TypeType
    {
        File,
        Registry,
        AcrobatCache,
        MemoryProcess,
        PushNotification,
        Extension
    }

    public enum ThreatType
    {
        Virus,
        Suspicious,
        PushNotification,
        Extension
    }

    public enum AppStatus
    {
        Free,
        Trial,
        Premium
    }

}

namespace ElreRo.Common.Comunication.Enums
{
    public enum OndemandScanType
    {
        Quick,
        Full,
        Custom,
        FILE_SCAN
    }

    public enum ScheduledScanFrequency
    {
        /// <summary>
        /// Only DAILY, WEEKLY and MONTHLY are rescheduled by SetNextStartDate.
        /// </summary>
        NEVER,
        ONCE,
        DAILY,
        WEEKLY,
        MONTHLY
    }

    public enum WebThreatType
    {
        NA,
        Malware,
        Phishing,
        Fraud
    }

    /// <summary>
    /// Undefined (0) means not set yet.
    /// </summary>
    public enum UpdateType
    {
        Undefined,
        Automatic,
        Manual
    }

    public enum RtChangeType
    {
        NoChange,
        Pause,
        Simple,
        Restart
    }

    public enum WebChangeType
    {
        None,
        Restart
    }
}

namespace ElreRo.Common.Entities
{
    public enum Browser
    {
        None,
        Chrome,
        Edge,
        Firefox
    }
}

namespace ElreRo.Common.Comunication.Messages
{
    public enum TrackEvent
    {
        ApplicationFirstStart,
        ApplicationStart
    }
}

namespace ElreRo.Common.Logs
{
    /// <summary>
    /// What happened to a removable disk, as logged and reported to the GUI.
    /// </summary>
    public enum RemovableDiskAction
    {
        Insert,
        Remove
    }
}

namespace ElreRo.Common.Enums
{
    using ElreRo.Common.Comunication.Enums;

    public static class TypeExtensions
    {
        public static bool IsBrowserType(this TypeType type) => type == TypeType.PushNotification || type == TypeType.Extension;

        public static bool IsQuarantinableType(this TypeType type) => type == TypeType.File;

        public static bool IsFixableType(this TypeType type) => type == TypeType.File || type == TypeType.Registry;

        public static bool IsSuspiciosType(this ThreatType type) => type == ThreatType.Suspicious;

        /// <summary>
        /// Only DeletionPostponed waits for a reboot; RecheckReboot relies on this.
        /// </summary>
        public static bool IsRebootType(this StatusType status) => status == StatusType.DeletionPostponed;

        /// <summary>
        /// OKED and Quarantined count as success; every other value counts as failure.
        /// </summary>
        public static bool IsSucessType(this QuarStatus status) => status == QuarStatus.OKED || status == QuarStatus.Quarantined;

        /// <summary>
        /// Not range-checked: any int becomes a QuarStatus, even one with no name.
        /// </summary>
        public static QuarStatus ToQuarStatus(this int value) => (QuarStatus)value;

        /// <summary>
        /// Web protection threat codes: 1 malware, 2 phishing, 3 fraud, anything else NA.
        /// </summary>
        public static WebThreatType ToWebThreatType(this int value) => value >= 1 && value <= 3 ? (WebThreatType)value : WebThreatType.NA;
    }
}
