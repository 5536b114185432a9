/*
 * Operations an engine task can request, grouped by area. The areas are library disposal and
 * message delegate, real-time protection, web protection, memory cleanup, the scanner lifecycle,
 * quarantine, and definition updates.
 */
namespace ElreRo.Hub.EngineGate
{
    public enum EngineTaskType
    {
        /// <summary>
        /// Values are implicit and start at 0 in declaration order. Inserting or reordering a
        /// member renumbers every later one, which matters wherever the value is stored or sent as
        /// a number.
        /// </summary>
        DisposeThreatScannerLib,
        SetDelegateForMesageRegister,

        RegisterRTMessageCallBack,
        RegisterRTIsWhiteListedCallBack,
        RegisterRTBlockProcessCallBack,
        PrepareRealTime,
        AddArwProtectedPaths,
        AddArwTrustedPaths,
        IsRealTimeLoaded,
        UnloadRealTime,
        StartRealTime,
        IsRealTimeRuning,

        WebProtectionStop,
        SetWebProtectionSettings,
        WebProtectionStart,
        GetWebProtectionInfo,

        CleanUpMemory,

        CreateScanner,
        StartScanner,
        StopScanner,
        DisposeScanner,
        SetScannerSettings,

        RegisterQuarantineCallBack,
        QuarantineDelete,
        QuarantineAskForQuarantinedFiles,
        QuarantineRestore,
        QuarantineExtract,
        QuarantineAdd,
        QuarantineUnloadLibrary,

        UpdateStop,
        SetUpdateType,
        SetUpdatePath,
        UpdateDefinitions,
        UpdateProgress
    }
}
