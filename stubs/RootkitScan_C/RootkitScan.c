/* Stand-in for the native rootkit scanner RootkitScan_C.dll that RootKitStation.cs imports: it exports the same
 * three functions with matching signatures but scans nothing and finds no rootkits; the real scan runs on Windows
 * only. Under Mono, StartRootKit's [MarshalAs(UnmanagedType.SafeArray)] string[] throws MarshalDirectiveException
 * before the call, so only RootkitProgressDelegate and StopRootKit are ever reached here. */
#include <stdint.h>

typedef void (*ReportProgress)(int32_t filesScanned, const char *currentFile);

static ReportProgress progress; /* kept for a scan that never reports: there is nothing to walk */
static volatile int stopRequested;

/* drives: SAFEARRAY of BSTR (the drives to scan), driveCount: its length. Returns 0, the scan's "ended" code. */
int StartRootKit(void *drives, int64_t driveCount)
{
    (void)drives; (void)driveCount;
    stopRequested = 0;
    return 0;
}

int StopRootKit(void)
{
    stopRequested = 1;
    return 0;
}

void RootkitProgressDelegate(ReportProgress callback)
{
    progress = callback;
}
