/*
 * Tests the big-file and duplicate finder stations and FileCounter directly, without the hub. Each
 * station's report action is _got.Add, and Send hands it an envelope as if the UI had sent it.
 * WaitFor takes reports in arrival order and discards any that don't match, so each test must wait
 * for reports in the order the station sends them. Each test gets its own temporary folder with
 * a/b already created, and Dispose deletes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Requests;
using ElreRo.Common.Comunication.Response;
using ElreRo.Common.Entities;
using ElreRo.Hub.Stations;
using Xunit;
using Counter = ElreRo.Hub.FileCounter.FileCounter;

public class FileCounterTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh folder.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "fct-" + Guid.NewGuid().ToString("N"));
    readonly BlockingCollection<Envelope> _got = new BlockingCollection<Envelope>();

    public FileCounterTests() => Directory.CreateDirectory(Path.Combine(_dir, "a", "b"));
    public void Dispose() => Directory.Delete(_dir, true);

    string Write(string name, int size, byte fill)
    {
        var path = Path.Combine(_dir, name);
        // Every byte is the same value, so size and fill alone decide whether two files are equal.
        File.WriteAllBytes(path, Enumerable.Repeat(fill, size).ToArray());
        return path;
    }

    void Send(BaseStation station, MessageType type, object data)
    {
        // The envelope goes straight to EnvelopeRecieved on the calling thread, with no hub or
        // client involved.
        var envelope = new Envelope { Sender = Station.UI, Receiver = station.Station, Type = type };
        envelope.SetData(data);
        station.EnvelopeRecieved(envelope);
    }

    Envelope WaitFor(Func<Envelope, bool> match)
    {
        // TryTake gives up after 30 s with nothing new, which ends in TimeoutException. Envelopes
        // that don't match are consumed and lost.
        while (_got.TryTake(out var envelope, 30000))
            if (match(envelope))
                return envelope;
        throw new TimeoutException();
    }

    /// <summary>
    /// Done matches the last report of a run; Found matches the Stopping report that carries the
    /// duplicate groups.
    /// </summary>
    bool Done(Envelope e) => e.Type == MessageType.RequestStationStatus && e.StationStatus == StationStatus.Stopped;
    bool Found(Envelope e) => e.Type == MessageType.RequestStationStatus && e.StationStatus == StationStatus.Stopping
        && e.GetData<HashSet<CcFile>>() != null;

    [Fact]
    public void BigFilesFinder_FindsRemovesAndRefusesSecondStart()
    {
        var big = Write("a/big", 5000, 1);
        Write("a/b/big2", 6000, 1);
        Write("a/b/small", 10, 1);
        var station = new BigFilesFinderStation();
        station.SetReportAction(_got.Add);
        // With BigSize 5000, the 5000-byte and 6000-byte files count, so the limit is inclusive,
        // and the 10-byte file doesn't.
        var request = new BigFileFinderRequest { Paths = new List<string> { _dir }, BigSize = 5000 };
        Send(station, MessageType.StartRequest, request);
        // A second start while the first run is busy must be refused with an Error; the first run
        // still finishes normally.
        Send(station, MessageType.StartRequest, request);
        WaitFor(e => e.Type == MessageType.Error);
        Assert.NotNull(WaitFor(e => e.Type == MessageType.Progress).GetData<BigFileResponse>());
        var found = WaitFor(Done).GetData<List<CcFile>>();
        Assert.Equal(new[] { 5000L, 6000L }, found.Select(f => f.FileSize).OrderBy(s => s));

        // The remove request reuses BigFileFinderRequest, with Paths naming the files to delete.
        Send(station, MessageType.RemoveBigFilesRequest, new BigFileFinderRequest { Paths = new List<string> { big } });
        var removed = WaitFor(e => e.Type == MessageType.RemoveBigFilesResponse).GetData<BigFileResponse>();
        Assert.Equal(new[] { big }, removed.RemovedPaths);
        Assert.False(File.Exists(big));

        Send(station, MessageType.StartRequest, null); // no request: the scan fails and says so
        WaitFor(e => e.Type == MessageType.Error);
        WaitFor(Done);
    }

    [Fact]
    public void BigFilesFinder_StopPartWay()
    {
        Write("a/big", 5000, 1);
        var station = new BigFilesFinderStation();
        station.SetReportAction(_got.Add);
        Send(station, MessageType.StartRequest, new BigFileFinderRequest { Paths = new List<string> { _dir }, BigSize = 1 });
        // The stop comes straight after the start, so the result must be empty even with BigSize
        // 1.
        Send(station, MessageType.StopRequest, null);
        Assert.Empty(WaitFor(Done).GetData<List<CcFile>>());
    }

    [Fact]
    public void DuplicateFinder_FindsSameContentAndRemoves()
    {
        var first = Write("a/x", 100, 7);
        var copy = Write("a/b/y", 100, 7);
        Write("a/z", 100, 8);
        Write("a/w", 50, 7);
        var station = new DuplicateFinderStation();
        station.SetReportAction(_got.Add);
        // The two search roots overlap, since a is inside _dir, yet the single group must hold
        // each of x and y only once.
        Send(station, MessageType.StartRequest, new DuplicatesRequest { Paths = new List<string> { _dir, Path.Combine(_dir, "a") } });
        // x and y are equal; z has the same size but a different fill; w has the same fill but
        // only 50 bytes. So exactly one group forms.
        WaitFor(e => e.Type == MessageType.OperationProgress);
        var result = WaitFor(Found).GetData<HashSet<CcFile>>();
        var duplicates = Assert.Single(result).Duplicates.Select(f => f.FullPath);
        Assert.Equal(new[] { first, copy }.OrderBy(p => p), duplicates.OrderBy(p => p));
        WaitFor(Done);

        // Only the copy is removed, and the response lists just that path.
        Send(station, MessageType.RemoveRequest, new DuplicatesRequest { Paths = new List<string> { copy } });
        Assert.Equal(new[] { copy }, WaitFor(e => e.Type == MessageType.RemoveResponse).GetData<DuplicatesResponse>().RemovedPaths);
        Assert.False(File.Exists(copy));

        Send(station, MessageType.StartRequest, null); // no request: the search fails and says so
        WaitFor(e => e.Type == MessageType.Error);
        WaitFor(Done);
    }

    [Fact]
    public void DuplicateFinder_StopPartWay()
    {
        Write("a/x", 100, 7);
        Write("a/y", 100, 7);
        var station = new DuplicateFinderStation();
        station.SetReportAction(_got.Add);
        Send(station, MessageType.StartRequest, new DuplicatesRequest { Paths = new List<string> { _dir } });
        Send(station, MessageType.StopRequest, null);
        Assert.Empty(WaitFor(Found).GetData<HashSet<CcFile>>());
        WaitFor(Done);
    }

    [Fact]
    public void Counter_SizeFilterCountsAndSystemFirst()
    {
        var big = Write("a/big", 300, 1);
        Write("a/b/small", 3, 1);
        var counter = new Counter();
        // Both files are counted (2), but with a limit of 300 only the 300-byte file is returned,
        // so the limit is inclusive here too.
        counter.GetBigFiles(new List<string> { _dir }, 300);
        Assert.Equal(2, counter.getFileCount());
        Assert.Equal(big, Assert.Single(counter.GetFiles()).FullPath);

        var paths = new Counter();
        // The count of 3 covers the "<System>" entry, which must come first, and two more entries
        // found under the folder.
        paths.GetJustPaths(new List<string> { _dir, "<System>" }, false);
        Assert.Equal(3, paths.getFileCount());
        Assert.Equal(new[] { "<System>" }, paths.FoundPaths.Take(1));
        Assert.Equal(3, paths.FoundPaths.Count);
    }

    [Fact]
    public void Counter_EmptyMissingAndStopped()
    {
        var counter = new Counter();
        // An empty folder tree and a folder that doesn't exist give a count of 0 and an empty
        // list, with no exception.
        counter.GetAllFiles(new List<string> { Path.Combine(_dir, "a"), Path.Combine(_dir, "missing") });
        Assert.Equal(0, counter.getFileCount());
        Assert.Empty(counter.GetFiles());

        Write("a/f", 1, 1);
        // After Stop, scanning the folder counts nothing even though a/f now exists.
        counter.Stop();
        counter.ScanFolder(_dir);
        Assert.Equal(0, counter.getFileCount());
    }
}
