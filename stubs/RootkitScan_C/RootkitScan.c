/* Stand-in for the native rootkit scanner RootkitScan_C.dll that RootKitStation.cs imports: it exports the same
 * three functions with matching signatures. StartRootKit takes the folders as a one-dimensional SAFEARRAY of BSTR
 * (which the station builds itself off Windows), walks each folder all the way down without following symbolic
 * links, and calls the registered progress callback with the count of files so far and each file's path. It stops
 * once StopRootKit is called and returns 0 when it walked everything, 1 when it was stopped. It stands in for the
 * scanner only: it looks into no file and finds no rootkits. */
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>

typedef void (*ReportProgress)(int32_t filesScanned, const char *currentFile);

/* SAFEARRAY with its one bound, laid out as Windows defines it. */
typedef struct
{
    uint16_t cDims, fFeatures;
    uint32_t cbElements, cLocks;
    void *pvData;
    uint32_t cElements;
    int32_t lLbound;
} SafeArray;

static ReportProgress progress;
static volatile int stopRequested;
static int32_t filesScanned;

/* Writes the UTF-16 BSTR (its length in bytes in the 4 bytes before it) into path as UTF-8; returns its length. */
static size_t ToUtf8(const uint16_t *bstr, char *path)
{
    uint32_t units = bstr ? ((const uint32_t *)bstr)[-1] / 2 : 0, i, c;
    char *o = path;
    for (i = 0; i < units && o - path + 4 < PATH_MAX; i++)
    {
        c = bstr[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < units && bstr[i + 1] >= 0xDC00 && bstr[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (bstr[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD;
        if (c < 0x80) { *o++ = c; }
        else if (c < 0x800) { *o++ = 0xC0 | (c >> 6); *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | (c >> 12); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | (c >> 18); *o++ = 0x80 | ((c >> 12) & 0x3F); *o++ = 0x80 | ((c >> 6) & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return o - path;
}

/* Reports path (len bytes long in a PATH_MAX buffer) if it is a file, walks it if it is a folder, skips a link. */
static void Walk(char *path, size_t len)
{
    struct stat st;
    struct dirent *entry;
    DIR *dir;
    if (lstat(path, &st) != 0 || S_ISLNK(st.st_mode))
        return;
    if (!S_ISDIR(st.st_mode))
    {
        if (progress)
            progress(++filesScanned, path);
        return;
    }
    if (!(dir = opendir(path)))
        return;
    while (!stopRequested && (entry = readdir(dir)))
    {
        if (strcmp(entry->d_name, ".") == 0 || strcmp(entry->d_name, "..") == 0 || len + strlen(entry->d_name) + 2 > PATH_MAX)
            continue;
        path[len] = '/';
        strcpy(path + len + (len > 0 && path[len - 1] == '/' ? 0 : 1), entry->d_name);
        Walk(path, strlen(path));
    }
    closedir(dir);
    path[len] = 0;
}

/* drives: SAFEARRAY of BSTR (the folders to scan), driveCount: its length. */
int StartRootKit(SafeArray *drives, int64_t driveCount)
{
    char path[PATH_MAX];
    uint32_t i;
    (void)driveCount; /* the same count as drives->cElements */
    stopRequested = 0;
    filesScanned = 0;
    for (i = 0; i < drives->cElements && !stopRequested; i++)
        Walk(path, ToUtf8(((uint16_t **)drives->pvData)[i], path));
    return stopRequested ? 1 : 0;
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
