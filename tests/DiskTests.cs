using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Enums;
using ElreRo.Common.Comunication.Request;
using ElreRo.Common.Comunication.Response;
using ElreRo.Common.Database;
using ElreRo.Common.Entities;
using ElreRo.Common.Logs;
using ElreRo.Hub.Comunication;
using ElreRo.Hub.Stations;
using Xunit;

/// <summary>
/// The removable disk job (a folder made in "testdisks", the test App.config's RemovableMountFolder, is an inserted
/// disk; the WMI stand-in polls it every 2 s, as the station's WITHIN 2 asks) and the rootkit job.
/// </summary>
public class DiskTests
{
    readonly Hub _hub = Hub.Instance;

    public DiskTests()
    {
        while (!SgClient.Ready) // a report made before the GUI side is connected reaches no one
            Task.Delay(100).Wait();
    }

    static T Data<T>(Envelope e) { try { return e.GetData<T>(); } catch { return default(T); } }

    /// <summary>A disk made aside and moved into the mount folder, so that it appears with its files.</summary>
    static string MakeDisk(int cleanFiles = 0, long bigFile = 0)
    {
        var name = Guid.NewGuid().ToString("N");
        var aside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testdisks-aside", name);
        Directory.CreateDirectory(aside);
        for (var i = 0; i < cleanFiles; i++)
            File.WriteAllText(Path.Combine(aside, $"clean{i}.txt"), "clean");
        using (var big = File.Create(Path.Combine(aside, "big.bin")))
            big.SetLength(bigFile); // sparse: made at once, read by the engine at about 1 GB/s
        File.WriteAllText(Path.Combine(aside, "bad.txt"), "x ELRERO-TEST-INFECTED-FILE x");
        var disk = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "testdisks", name);
        Directory.CreateDirectory(Path.GetDirectoryName(disk));
        Directory.Move(aside, disk);
        return disk;
    }

    void Inserted(string disk) => _hub.WaitFor(e => e.Sender == Station.RemovableDisk
        && Data<RemovableDiskResponse>(e) is RemovableDiskResponse r && r.Action == RemovableDiskAction.Insert && r.DiskPath == disk);

    /// <summary>The GUI side answers an inserted disk with the custom scan of its path.</summary>
    static void Scan(string disk) => Hub.Send(Station.FolderScanStation, MessageType.StartRequestedUser,
        new OnDemandModel { ScanType = OndemandScanType.Custom, Paths = { disk } });

    OnDemandResponse ScanResults() => _hub.WaitFor(e => e.Sender == Station.FolderScanStation && e.StationStatus == StationStatus.Stopping
        && Data<OnDemandResponse>(e)?.Progres == 100).GetData<OnDemandResponse>();

    /// <summary>The envelopes that arrive in the next seconds.</summary>
    List<Envelope> During(int seconds)
    {
        var list = new List<Envelope>();
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end;)
            if (_hub.Received.TryTake(out var e, 100))
                list.Add(e);
        return list;
    }

    [Fact]
    public void InsertedDiskIsScanned()
    {
        var disk = MakeDisk(2);
        Inserted(disk);
        Scan(disk);
        var results = ScanResults();
        Assert.Equal(Path.Combine(disk, "bad.txt"), Assert.Single(results.InfectedFiles).Path);
        Assert.Equal(OndemandScanType.Custom, results.ScanType);
        _hub.WaitFor(e => e.Sender == Station.FolderScanStation && e.StationStatus == StationStatus.Stopped); // after the history is saved
        Assert.Equal(new[] { disk }, DbClient.Instance.GetHistory().Paths);
        Directory.Delete(disk, true);
        Assert.Contains(During(6), e => e.Sender == Station.RemovableDisk && Data<RemovableDiskResponse>(e) is RemovableDiskResponse r
            && r.Action == RemovableDiskAction.Remove && r.DiskPath == disk); // the removal, with the path found at the insert
    }

    /// <summary>Starts the rootkit scan of the folders, then calls started; the station's envelopes until it is back to Ready.</summary>
    List<Envelope> RootKitScan(string[] folders, Action started = null)
    {
        Hub.Send(Station.RootKit, MessageType.StartRequest, folders);
        started?.Invoke();
        var list = new List<Envelope>();
        while (!list.Any(e => e.Text.StartsWith("STOPPED WITH CODE:")) || list.Last().StationStatus != StationStatus.Ready)
            list.Add(_hub.WaitFor(e => e.Sender == Station.RootKit));
        return list;
    }

    [Fact]
    public void RootKitScanReportsEachFileAndStops()
    {
        var root = Path.Combine(Path.GetTempPath(), "rootkit-" + Guid.NewGuid().ToString("N"));
        var files = new[] { "a/1.txt", "b/2.txt", "b/sub/3.txt" }.Select(f => Path.Combine(root, f)).ToList();
        for (var i = 0; i < 30000; i++)
            files.Add(Path.Combine(root, "many", $"{i % 100}", $"{i}.txt"));
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "");
        }
        Hub.Send(Station.RootKit, MessageType.StopRequest);
        Assert.Equal($"Can't Stop engine with status {StationStatus.Stopped}", _hub.WaitFor(e => e.Sender == Station.RootKit).Text);

        var reports = RootKitScan(new[] { Path.Combine(root, "a"), Path.Combine(root, "b") });
        var progress = reports.Select(Data<RootKitResponse>).Where(r => r != null).ToList();
        Assert.Equal(files.Take(3), progress.Select(r => r.CurrentFile).OrderBy(f => f));
        Assert.Equal(100, progress.Max(r => r.Progres));
        Assert.Contains(reports, e => e.Text == "STOPPED WITH CODE:0");

        // The stand-in walks these files in a fraction of a second, before an envelope of it reaches the GUI side
        // (about 20 a second under Mono): the stop is sent in process once the station runs.
        var station = _hub.GetStation<RootKitStation>();
        reports = RootKitScan(new[] { Path.Combine(root, "many") }, () =>
        {
            SpinWait.SpinUntil(() => station.GetStatus() == StationStatus.Processing, 60000);
            _hub.SgServer.EnvelopeToServer(new Envelope { Sender = Station.UI, Receiver = Station.RootKit, Type = MessageType.StopRequest });
        });
        Assert.Contains(reports, e => e.Text == "STOPPED WITH CODE:1");
        Assert.InRange(reports.Count(e => Data<RootKitResponse>(e) != null), 0, 29999);
        Directory.Delete(root, true);
    }

    [Fact]
    public void StopRequestStopsWatching()
    {
        var stopped = new RemovableDiskStation();
        var reports = new List<Envelope>();
        stopped.SetReportAction(reports.Add);
        stopped.EnvelopeRecieved(new Envelope { Receiver = Station.RemovableDisk, Type = MessageType.StopRequest });
        Assert.Equal(StationStatus.Ready, Assert.Single(reports).StationStatus);
        var disk = MakeDisk();
        Inserted(disk);
        During(3);
        Assert.Single(reports); // the stopped watchers saw nothing
        Directory.Delete(disk, true);
    }

    [Fact]
    public void DiskRemovedMidScanEndsTheScan()
    {
        var disk = MakeDisk(100, 4L << 30);
        Inserted(disk);
        Scan(disk);
        _hub.WaitFor(e => e.Sender == Station.FolderScanStation && e.StationStatus == StationStatus.Started);
        Directory.Delete(disk, true);
        Assert.Equal(OndemandScanType.Custom, ScanResults().ScanType); // the scan goes on over what is left and ends with its final report
        _hub.WaitFor(e => e.Sender == Station.FolderScanStation && e.StationStatus == StationStatus.Stopped); // after the history is saved
        Assert.Equal(new[] { disk }, DbClient.Instance.GetHistory().Paths);
    }
}
