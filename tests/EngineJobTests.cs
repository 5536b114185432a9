using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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
    readonly Hub _hub = Hub.Instance;

    /// <summary>A new folder with the infected files named and `clean` clean files.</summary>
    static string Folder(int clean, params string[] infected)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ej-" + Guid.NewGuid());
        Directory.CreateDirectory(dir);
        foreach (var name in infected)
            File.WriteAllText(Path.Combine(dir, name), "x ELRERO-TEST-INFECTED-FILE y");
        for (var i = 0; i < clean; i++)
            File.WriteAllText(Path.Combine(dir, $"clean{i}.txt"), "clean");
        return dir;
    }

    static void Start(OndemandScanType type, params string[] paths) =>
        Hub.Send(Station.FolderScanStation, MessageType.StartRequestedUser, new OnDemandModel { ScanType = type, Paths = paths.ToList() });

    bool Scan(Envelope e, MessageType type, StationStatus status) => e.Sender == Station.FolderScanStation && e.Type == type && e.StationStatus == status;

    /// <summary>The final report (sent under Stopping, with the infections), then the station back to Stopped.</summary>
    OnDemandResponse Finished()
    {
        var result = _hub.WaitFor(e => Scan(e, MessageType.RequestStationStatus, StationStatus.Stopping) && e.GetData<OnDemandResponse>()?.InfectedFiles != null);
        _hub.WaitFor(e => Scan(e, MessageType.Loger, StationStatus.Stopped));
        return result.GetData<OnDemandResponse>();
    }

    static string[] Paths(IEnumerable<ScanedItem> items) => items.Select(i => i.Path).OrderBy(p => p).ToArray();

    [Fact]
    public void CustomScanReportsProgressInfectionsAndHistory()
    {
        var dir = Folder(3, "a.exe", "b.doc");
        Start(OndemandScanType.Custom, dir);
        var progress = _hub.WaitFor(e => Scan(e, MessageType.RequestStationStatus, StationStatus.Started) && e.SerializedData != null).GetData<OnDemandResponse>();
        Assert.True(progress.ItemsScaned > 0);
        var result = Finished();
        var expected = new[] { Path.Combine(dir, "a.exe"), Path.Combine(dir, "b.doc") };
        Assert.Equal(expected, Paths(result.InfectedFiles));
        Assert.All(result.InfectedFiles, i => Assert.Equal("ElreRo.Test.Infected", i.ThreatName));
        Hub.Send(Station.DBService, MessageType.OnDemandFullScanResults);
        var history = _hub.WaitFor(e => e.Type == MessageType.OnDemandFullScanResults).GetData<HistoryModel>();
        Assert.Equal(expected, Paths(history.ThreatsOnLastScan));
        Assert.Equal(new[] { dir }, history.Paths);
    }

    [Fact]
    public void DefinitionsCacheIsCreated()
    {
        var stations = (List<BaseStation>)typeof(SgServer).GetField("_stations", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_hub.SgServer);
        var station = stations.OfType<OnDemandScanStation>().Single();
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
        Hub.Send(Station.FolderScanStation, MessageType.ScanPathsReceived, new OnDemandModel { Paths = { received } });
        var settings = DbClient.Instance.GetSettings();
        settings.GameMode = false;
        settings.ScheduledScanEnabled = true;
        settings.ScheduledScan = new OnDemandModel { ScanType = OndemandScanType.Custom, Paths = { Folder(1) }, Frequency = ScheduledScanFrequency.ONCE, StartDate = DateTime.Now.AddMinutes(-1) };
        DbClient.Instance.SaveSettings(settings);
        var result = Finished();
        Assert.True(result.ScheduledScan);
        Assert.Equal(new[] { Path.Combine(received, "s.exe") }, Paths(result.InfectedFiles));
        settings = DbClient.Instance.GetSettings();
        Assert.True(settings.ScheduledScan.LastScanDate > settings.ScheduledScan.StartDate);
        settings.ScheduledScanEnabled = false;
        DbClient.Instance.SaveSettings(settings);
    }

    /// <summary>The station reports Ready just before its worker ends, and drops a request that comes while the worker is busy.</summary>
    Envelope QuarantineReady()
    {
        var ready = _hub.WaitFor(e => e.Sender == Station.Quarantine && e.StationStatus == StationStatus.Ready && e.Type == MessageType.RequestStationStatus);
        Task.Delay(300).Wait();
        return ready;
    }

    List<QuarFile> QuarantineList()
    {
        Hub.Send(Station.Quarantine, MessageType.QuarantineListStartRequest, "all");
        return QuarantineReady().GetData<List<QuarFile>>();
    }

    HistoryModel Disinfect(MessageType type, IEnumerable<ScanedItem> threats)
    {
        Hub.Send(Station.Quarantine, type, new DisinfectionRequest { Threats = threats.ToList() });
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
        var list = QuarantineList().Where(q => q.SweepedPath.StartsWith(dir)).OrderBy(q => q.SweepedPath).ToList();
        Assert.Equal(new[] { Path.Combine(dir, "m1.exe"), Path.Combine(dir, "m2.exe") }, list.Select(q => q.SweepedPath));
        var to = Path.Combine(dir, "out");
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
        Disinfect(MessageType.DisinfectRequest, new[] { ScanedItem.Parse("1|1|1|0|ElreRo.Test.Infected|" + file) });
        Assert.False(File.Exists(file));
        Assert.DoesNotContain(QuarantineList(), q => q.SweepedPath == file);
    }

    [Fact]
    public void WhitelistedInfectedFileIsNotReported()
    {
        var dir = Folder(1, "w.exe");
        DbClient.Instance.AddToWhiteList(new HashSet<WhiteListItem> { new WhiteListItem { Path = dir } });
        DbClient.Instance.Update();
        Start(OndemandScanType.Custom, dir);
        Assert.Empty(Finished().InfectedFiles);
    }

    [Fact]
    public void StopPartWayEndsTheScanWithAReport()
    {
        var dir = Folder(0, Enumerable.Range(0, 60).Select(i => $"z{i}.exe").ToArray());
        Start(OndemandScanType.Custom, dir);
        _hub.WaitFor(e => Scan(e, MessageType.Loger, StationStatus.Started));
        Hub.Send(Station.FolderScanStation, MessageType.StopRequestedUser);
        Assert.True(Finished().InfectedFiles.Count < 60);
    }

    [Fact]
    public void EmptyPathListStartsNothing()
    {
        Start(OndemandScanType.Custom);
        Hub.Send(Station.FolderScanStation, MessageType.StopRequestedUser);
        var first = _hub.WaitFor(e => e.Sender == Station.FolderScanStation);
        Assert.Equal((MessageType.Loger, StationStatus.Stopped), (first.Type, first.StationStatus));
    }

    [Fact]
    public void RestoreRecreatesAMissingFolder()
    {
        var file = Path.Combine(Folder(0, "r.exe"), "r.exe");
        Disinfect(MessageType.DisinfectStatusRequest, new[] { ScanedItem.Parse("1|1|1|0|ElreRo.Test.Infected|" + file) });
        Directory.Delete(Path.GetDirectoryName(file), true);
        Hub.Send(Station.Quarantine, MessageType.QuarantineRestoreRequest, new List<string> { QuarantineList().Single(q => q.SweepedPath == file).Id });
        QuarantineReady();
        Assert.True(File.Exists(file));
    }
}
