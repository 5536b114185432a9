using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Enums;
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
    }

    [Fact]
    public void RootKitStartRequestAnswered()
    {
        Hub.Send(Station.RootKit, MessageType.StartRequest, new[] { Path.Combine(Hub.Root, "stubs") });
        // Mono cannot marshal StartRootKit's SafeArray string[]: the station's own error path reports it.
        Assert.Contains("MarshalDirectiveException", _hub.WaitFor(e => e.Sender == Station.RootKit && e.Type == MessageType.None).Text);
        _hub.WaitFor(e => e.Sender == Station.RootKit && e.StationStatus == StationStatus.Ready);
        Hub.Send(Station.RootKit, MessageType.StopRequest);
        Assert.Equal($"Can't Stop engine with status {StationStatus.Stopped}", _hub.WaitFor(e => e.Sender == Station.RootKit).Text);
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
