/*
 * Drives the folder-scan and quarantine stations through the shared Hub. Tests send requests as
 * the UI with Hub.Send and block in Hub.WaitFor until an envelope from the right station, with the
 * right type and status, arrives. Folder builds temporary trees whose infected files all carry the
 * same marker text. Start launches a scan, and Finished waits for the final report and then the
 * Stopped log, so each scan has ended before the next request is sent. The quarantine helpers wait
 * for Ready and then pause, because the station queues a request that arrives while its worker is
 * still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Enums;
using ElreRo.Common.Comunication.Requests;
using ElreRo.Common.Comunication.Response;
using ElreRo.Common.Database;
using ElreRo.Common.Entities;
using ElreRo.Common.Enums;
using ElreRo.Hub.Comunication;
using ElreRo.Hub.Stations;
using Xunit;

/// <summary>On-demand, scheduled and quarantine jobs through the hub and the engine stand-in.</summary>
public class EngineJobTests
{
    /// <summary>
    /// Every test class shares this one instance, so its queue can still hold envelopes from
    /// earlier tests; for that reason each wait below filters by sender, type and status, not just
    /// by type.
    /// </summary>
    readonly Hub _hub = Hub.Instance;

    /// <summary>A new folder with the infected files named and `clean` clean files.</summary>
    static string Folder(int clean, params string[] infected)
    {
        // A Guid in the name gives every call its own folder, so repeated scans and parallel tests
        // never see each other's files.
        var dir = Path.Combine(Path.GetTempPath(), "ej-" + Guid.NewGuid());
        Directory.CreateDirectory(dir);
        // Only the content marks a file as infected; the name just decides which path the report
        // lists.
        foreach (var name in infected)
            File.WriteAllText(Path.Combine(dir, name), "x ELRERO-TEST-INFECTED-FILE y");
        for (var i = 0; i < clean; i++)
            File.WriteAllText(Path.Combine(dir, $"clean{i}.txt"), "clean");
        return dir;
    }

    /// <summary>
    /// With no paths this sends an empty list, which EmptyPathListStartsNothing uses to check that
    /// nothing is scanned.
    /// </summary>
    static void Start(OndemandScanType type, params string[] paths) =>
        Hub.Send(Station.FolderScanStation, MessageType.StartRequestedUser, new OnDemandModel { ScanType = type, Paths = paths.ToList() });

    /// <summary>
    /// Type and status together tell the reports apart: progress and results come as
    /// RequestStationStatus, and state changes come as Loger.
    /// </summary>
    bool Scan(Envelope e, MessageType type, StationStatus status) => e.Sender == Station.FolderScanStation && e.Type == type && e.StationStatus == status;

    /// <summary>The final report (sent under Stopping, with the infections), then the station back to Stopped.</summary>
    OnDemandResponse Finished()
    {
        // The InfectedFiles check skips any Stopping status envelope that has no result list, so
        // only the final report is returned.
        var result = _hub.WaitFor(e => Scan(e, MessageType.RequestStationStatus, StationStatus.Stopping) && e.GetData<OnDemandResponse>()?.InfectedFiles != null);
        // Waiting for the Stopped log as well means a Start sent right after this reaches a
        // station that has finished, and that the history is read only after the scan is over.
        _hub.WaitFor(e => Scan(e, MessageType.Loger, StationStatus.Stopped));
        return result.GetData<OnDemandResponse>();
    }

    /// <summary>
    /// Sorting makes the comparisons independent of the order in which files are scanned or
    /// reported.
    /// </summary>
    static string[] Paths(IEnumerable<ScanedItem> items) => items.Select(i => i.Path).OrderBy(p => p).ToArray();

    /// <summary>
    /// A stop while the engine reads big files (each infected at its end), then a tree of 7 files (two infected in
    /// different subfolders, a third in a whitelisted one) five times in a row, then 3,000 small files with 20 infected.
    /// </summary>
    [Fact]
    public void CustomScanReportsProgressInfectionsHistoryAndStops()
    {
        // Twelve 1 GiB files (1L << 30 = 1,073,741,824 bytes). SetLength makes each one that size
        // without writing the bytes.
        var big = Folder(0);
        for (var i = 0; i < 12; i++)
            using (var file = File.Create(Path.Combine(big, $"big{i}.bin")))
            {
                file.SetLength(1L << 30);
                // The 25 marker bytes go after the gap, so a file counts as infected only once the
                // engine has read it to the end.
                file.Position = file.Length;
                file.Write(System.Text.Encoding.ASCII.GetBytes("ELRERO-TEST-INFECTED-FILE"), 0, 25);
            }
        Start(OndemandScanType.Custom, big);
        _hub.WaitFor(e => Scan(e, MessageType.Loger, StationStatus.Started));
        // Timing starts only after Started is logged, so the 20 s limit measures how quickly the
        // stop takes effect, not how long start-up takes.
        var watch = Stopwatch.StartNew();
        Hub.Send(Station.FolderScanStation, MessageType.StopRequestedUser);
        // Fewer than 12 infections shows the stop cut the scan short before every big file was
        // read.
        Assert.True(Finished().InfectedFiles.Count < 12);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20));

        // The tree holds 7 files: two clean files in dir, a clean file plus a.exe in a, a clean
        // file plus b.doc in a/b, and w.exe alone in wl. Folder "a" must be moved in before "a/b"
        // can be moved into it.
        var dir = Folder(2);
        Directory.Move(Folder(1, "a.exe"), Path.Combine(dir, "a"));
        Directory.Move(Folder(1, "b.doc"), Path.Combine(dir, "a", "b"));
        Directory.Move(Folder(0, "w.exe"), Path.Combine(dir, "wl"));
        // w.exe is left out of expected, so this whitelist entry must make the scan skip the wl
        // folder.
        DbClient.Instance.AddToWhiteList(new HashSet<WhiteListItem> { new WhiteListItem { Path = Path.Combine(dir, "wl") } });
        DbClient.Instance.Update();
        var expected = new[] { Path.Combine(dir, "a", "a.exe"), Path.Combine(dir, "a", "b", "b.doc") };
        Start(OndemandScanType.Custom, dir);
        // A progress report with data during the scan must already count some scanned items.
        var progress = _hub.WaitFor(e => Scan(e, MessageType.RequestStationStatus, StationStatus.Started) && e.SerializedData != null).GetData<OnDemandResponse>();
        Assert.True(progress.ItemsScaned > 0);
        var result = Finished();
        Assert.Equal(expected, Paths(result.InfectedFiles));
        Assert.All(result.InfectedFiles, i => Assert.Equal("ElreRo.Test.Infected", i.ThreatName));
        // History is asked of DBService and must list the same two threats and, as its only path,
        // the folder scanned.
        Hub.Send(Station.DBService, MessageType.OnDemandFullScanResults);
        var history = _hub.WaitFor(e => e.Type == MessageType.OnDemandFullScanResults).GetData<HistoryModel>();
        Assert.Equal(expected, Paths(history.ThreatsOnLastScan));
        Assert.Equal(new[] { dir }, history.Paths);
        // Four more runs over the same tree must each report exactly the same two files.
        for (var i = 0; i < 4; i++)
        {
            Start(OndemandScanType.Custom, dir);
            Assert.Equal(expected, Paths(Finished().InfectedFiles));
        }

        // 2,980 clean files plus 20 infected ones make 3,000; all 20 must be found within 90 s.
        var many = Folder(2980, Enumerable.Range(0, 20).Select(i => $"m{i}.exe").ToArray());
        watch.Restart();
        Start(OndemandScanType.Custom, many);
        Assert.Equal(20, Finished().InfectedFiles.Count);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(90));
    }

    [Fact]
    public void DefinitionsCacheIsCreated()
    {
        var station = _hub.GetStation<OnDemandScanStation>();
        // The cache is built in the background: this polls up to 300 × 100 ms = 30 s, and the
        // station must be back to Stopped afterwards.
        station.CreateDefinitionsCache();
        for (var i = 0; i < 300 && !station.DefinitionsCacheCreated; i++)
            Task.Delay(100).Wait();
        Assert.True(station.DefinitionsCacheCreated);
        Assert.Equal(StationStatus.Stopped, station.GetStatus());
    }

    [Fact]
    public void ScheduledScanStartsWhenDueOnTheReceivedPaths()
    {
        var received = Folder(1, "s.exe");
        // These received paths are the only ones holding an infected file; the schedule below
        // names a folder with one clean file.
        Hub.Send(Station.FolderScanStation, MessageType.ScanPathsReceived, new OnDemandModel { Paths = { received } });
        var settings = DbClient.Instance.GetSettings();
        // Cleared because SettingsAreSavedReadAndNoticed turns GameMode on in the same shared
        // database.
        settings.GameMode = false;
        settings.ScheduledScanEnabled = true;
        // ONCE with a start a minute in the past makes the scan due as soon as the settings are
        // saved.
        settings.ScheduledScan = new OnDemandModel { ScanType = OndemandScanType.Custom, Paths = { Folder(1) }, Frequency = ScheduledScanFrequency.ONCE, StartDate = DateTime.Now.AddMinutes(-1) };
        DbClient.Instance.SaveSettings(settings);
        var result = Finished();
        Assert.True(result.ScheduledScan);
        // s.exe from the received folder in the result shows the scheduled scan ran over the
        // received paths, not the folder in the schedule.
        Assert.Equal(new[] { Path.Combine(received, "s.exe") }, Paths(result.InfectedFiles));
        settings = DbClient.Instance.GetSettings();
        Assert.True(settings.ScheduledScan.LastScanDate > settings.ScheduledScan.StartDate);
        // Turned off again so that this schedule does not fire during tests that run later.
        settings.ScheduledScanEnabled = false;
        DbClient.Instance.SaveSettings(settings);
    }

    /// <summary>The station reports Ready just before its worker ends, and queues a request that comes while the worker is busy.</summary>
    Envelope QuarantineReady()
    {
        var ready = _hub.WaitFor(e => e.Sender == Station.Quarantine && e.StationStatus == StationStatus.Ready && e.Type == MessageType.RequestStationStatus);
        // The 300 ms pause lets the worker finish after reporting Ready, so the next request
        // starts right away instead of being queued.
        Task.Delay(300).Wait();
        return ready;
    }

    List<QuarFile> QuarantineList()
    {
        Hub.Send(Station.Quarantine, MessageType.QuarantineListStartRequest, "all");
        // The quarantine list comes as the data of the Ready envelope.
        return QuarantineReady().GetData<List<QuarFile>>();
    }

    HistoryModel Disinfect(MessageType type, IEnumerable<ScanedItem> threats)
    {
        Hub.Send(Station.Quarantine, type, new DisinfectionRequest { Threats = threats.ToList() });
        // ScanDataResponse carries the updated history; the wait for Ready that follows keeps the
        // next request from being queued.
        var history = _hub.WaitFor(e => e.Type == MessageType.ScanDataResponse).GetData<HistoryModel>();
        QuarantineReady();
        return history;
    }

    [Fact]
    public void QuarantineMoveListExtractRestoreDelete()
    {
        var dir = Folder(1, "m1.exe", "m2.exe");
        Start(OndemandScanType.Custom, dir);
        var history = Disinfect(MessageType.DisinfectStatusRequest, Finished().InfectedFiles);
        Assert.All(history.ThreatsOnLastScan, i => Assert.Equal((StatusType.Quarantined, true), (i.Status, i.Resolved)));
        Assert.False(File.Exists(Path.Combine(dir, "m1.exe")) || File.Exists(Path.Combine(dir, "m2.exe")));
        Hub.Send(Station.Quarantine, MessageType.QuarantineListStopRequest);
        // Filtered to this test's folder because the quarantine also holds files from other tests;
        // sorting puts m1 at index 0 and m2 at index 1.
        var list = QuarantineList().Where(q => q.SweepedPath.StartsWith(dir)).OrderBy(q => q.SweepedPath).ToList();
        Assert.Equal(new[] { Path.Combine(dir, "m1.exe"), Path.Combine(dir, "m2.exe") }, list.Select(q => q.SweepedPath));
        var to = Path.Combine(dir, "out");
        // m1 is extracted to "out" first and then restored to its old path. m2 is deleted from
        // quarantine, so afterwards neither file is listed and m2 stays gone.
        Hub.Send(Station.Quarantine, MessageType.QuarantineExtractRequest, new QuarantineRequest { IdsToExtarct = new List<string> { list[0].Id }, ExtractTo = to });
        QuarantineReady();
        Assert.True(File.Exists(Path.Combine(to, "m1.exe")));
        Hub.Send(Station.Quarantine, MessageType.QuarantineRestoreRequest, new List<string> { list[0].Id });
        QuarantineReady();
        Assert.True(File.Exists(Path.Combine(dir, "m1.exe")));
        Hub.Send(Station.Quarantine, MessageType.QuarantineDeleteRequest, new List<string> { list[1].Id });
        QuarantineReady();
        Assert.DoesNotContain(QuarantineList(), q => q.SweepedPath.StartsWith(dir));
        Assert.False(File.Exists(Path.Combine(dir, "m2.exe")));
    }

    [Fact]
    public void DisinfectRequestDeletesTheFiles()
    {
        var file = Path.Combine(Folder(0, "d.exe"), "d.exe");
        // The parsed item has Id 1, ScannerId 1 and Resolved false, and everything after the fifth
        // '|' is the path. DisinfectRequest must delete the file and leave no quarantine entry.
        Disinfect(MessageType.DisinfectRequest, new[] { ScanedItem.Parse("1|1|1|0|ElreRo.Test.Infected|" + file) });
        Assert.False(File.Exists(file));
        Assert.DoesNotContain(QuarantineList(), q => q.SweepedPath == file);
    }

    [Fact]
    public void EmptyPathListStartsNothing()
    {
        Start(OndemandScanType.Custom);
        Hub.Send(Station.FolderScanStation, MessageType.StopRequestedUser);
        var first = _hub.WaitFor(e => e.Sender == Station.FolderScanStation);
        // With no paths, the first envelope the station sends must already be the Stopped log; a
        // Started before it would fail this check.
        Assert.Equal((MessageType.Loger, StationStatus.Stopped), (first.Type, first.StationStatus));
    }

    [Fact]
    public void RestoreRecreatesAMissingFolder()
    {
        var file = Path.Combine(Folder(0, "r.exe"), "r.exe");
        Disinfect(MessageType.DisinfectStatusRequest, new[] { ScanedItem.Parse("1|1|1|0|ElreRo.Test.Infected|" + file) });
        // The whole parent folder is removed, so the restore must create it again before writing
        // the file back.
        Directory.Delete(Path.GetDirectoryName(file), true);
        Hub.Send(Station.Quarantine, MessageType.QuarantineRestoreRequest, new List<string> { QuarantineList().Single(q => q.SweepedPath == file).Id });
        QuarantineReady();
        Assert.True(File.Exists(file));
    }
}
