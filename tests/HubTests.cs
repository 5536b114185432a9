/*
 * Hub is a process-wide singleton created on first use. Its constructor writes engine keys into
 * the settings database, starts the hub program in this process, and connects a client that puts
 * every envelope it receives into Received. Tests send as the UI with the static Send and block in
 * WaitFor, which discards envelopes that don't match, for up to 60 s each. GetStation and the
 * GuiInfo test read private SgServer fields by reflection. HubTests covers the database, whitelist
 * and hub-level messages; CommonRules checks parsing and whitelist matching without the hub.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ElreRo.Common.Comunication;
using ElreRo.Common.Database;
using ElreRo.Common.Entities;
using ElreRo.Hub.Comunication;
using Xunit;

/// <summary>
/// The hub as Program starts it, in this process, with the engine keys written into its own
/// settings database first, and a GUI-side SgClient connected to it.
/// </summary>
public class Hub
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
    /// <summary>
    /// HubMessagesGuiInfoAndRestartWindows deletes this file and then waits for the restart command
    /// to appear in it.
    /// </summary>
    public static readonly string CmdLog = Path.Combine(Path.GetTempPath(), "elrero-cmd.log");
    /// <summary>
    /// Lazy makes the hub start only once, however many test classes touch Instance, including
    /// concurrently.
    /// </summary>
    static readonly Lazy<Hub> _instance = new Lazy<Hub>(() => new Hub());
    public static Hub Instance => _instance.Value;
    public readonly BlockingCollection<Envelope> Received = new BlockingCollection<Envelope>();
    public SgServer SgServer;

    Hub()
    {
        // Set before Program.Start, so the hub running in this process can read it.
        Environment.SetEnvironmentVariable("ELRERO_CMD_LOG", CmdLog);
        // The keys and their update time are saved before Program.Start, so the hub finds them in
        // its database when it starts.
        var settings = DbClient.Instance.GetSettings();
        settings.SDK = settings.ARW = settings.URL = settings.DCI = "test-key";
        settings.LastKeysUpdate = DateTime.Now;
        DbClient.Instance.SaveSettings(settings);
        SgServer = ElreRo.Hub.Program.Start();
        // The client is not kept in a field: sending and the Ready check use SgClient's static
        // members.
        new SgClient().EnvelopeReceived += (s, e) => Received.Add(e);
        // The engine's real time and web protection starts block until stopped, and the on-demand station's CPU timer
        // re-arms itself (a pass left waiting held the unload once): stopped here so the runner can unload.
        AppDomain.CurrentDomain.DomainUnload += (s, e) => { ElreRo.Hub.EngineGate.EngineGate.UnloadRtEngine(); ElreRo.Hub.EngineGate.EngineGate.StopWEBEngine(); GetStation<ElreRo.Hub.Stations.OnDemandScanStation>().Dispose(); Task.Delay(200).Wait(); };
    }

    /// <summary>The hub's running station of type T.</summary>
    public T GetStation<T>() => ((List<ElreRo.Hub.Stations.BaseStation>)typeof(SgServer).GetField("_stations", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SgServer)).OfType<T>().Single();

    public static void Send(Station receiver, MessageType type, object data = null)
    {
        var envelope = new Envelope { Sender = Station.UI, Receiver = receiver, Type = type };
        // Without data, the envelope carries none; WhitelistAddRemoveAndEmptyPayload relies on
        // this to send an empty add.
        if (data != null)
            envelope.SetData(data);
        SgClient.SendEnvelope(envelope);
    }

    public Envelope WaitFor(Func<Envelope, bool> match)
    {
        // Envelopes that don't match are taken out of the queue and dropped, so a later wait
        // cannot see them.
        while (Received.TryTake(out var envelope, 60000))
            if (match(envelope))
                return envelope;
        throw new TimeoutException();
    }
}

public class HubTests
{
    readonly Hub _hub = Hub.Instance;

    [Fact]
    public void SettingsAreSavedReadAndNoticed()
    {
        var settings = DbClient.Instance.GetSettings();
        settings.GameMode = true;
        // Saving goes through DBService; the forwarded notice must show GameMode set, not an older
        // save.
        Hub.Send(Station.DBService, MessageType.SettingsRequired, settings);
        // The change notice comes a second after the last save: one for an earlier save (the start's, another test's) may come first.
        _hub.WaitFor(e => e.Type == MessageType.SettingsRequired && e.Receiver == Station.Forwarding && e.GetData<SettingsModel>().GameMode);
        // A request with no data gets the current settings back, addressed to the UI.
        Hub.Send(Station.DBService, MessageType.SettingsRequired);
        Assert.True(_hub.WaitFor(e => e.Type == MessageType.SettingsRequired && e.Receiver == Station.UI).GetData<SettingsModel>().GameMode);
    }

    [Fact]
    public void HistoryIsListed()
    {
        // ThreatsFound = 7 identifies this entry in the listed history.
        DbClient.Instance.UpdateHistory(new HistoryModel { ScanDate = new DateTime(2026, 1, 2), ThreatsFound = 7 });
        Hub.Send(Station.DBService, MessageType.RequestHistory);
        var list = _hub.WaitFor(e => e.Type == MessageType.RequestHistory).GetData<List<HistoryModel>>();
        Assert.Contains(list, h => h.ThreatsFound == 7);
    }

    [Fact]
    public void WhitelistAddRemoveAndEmptyPayload()
    {
        var folder = Path.Combine(Path.GetTempPath(), "wl-" + Guid.NewGuid());
        Hub.Send(Station.WhitelistStation, MessageType.WhiteListAdd, new[] { new WhiteListItem { Path = folder } });
        // The "== true" check treats missing data as no match, so only a list containing the
        // folder ends the wait.
        var added = _hub.WaitFor(e => e.Sender == Station.WhitelistStation && e.GetData<HashSet<WhiteListItem>>()?.Any(i => i.Path == folder) == true);
        // Whitelisting the folder also covers files under it.
        Assert.True(DbClient.Instance.IsWhiteListed(Path.Combine(folder, "a.exe"), false));
        Hub.Send(Station.WhitelistStation, MessageType.WhiteListRemove, added.GetData<HashSet<WhiteListItem>>().Where(i => i.Path == folder));
        _hub.WaitFor(e => e.Sender == Station.WhitelistStation && e.GetData<HashSet<WhiteListItem>>()?.Any(i => i.Path == folder) == false);
        Assert.False(DbClient.Instance.IsWhiteListed(Path.Combine(folder, "a.exe"), false));
        Hub.Send(Station.WhitelistStation, MessageType.WhiteListAdd);
        // An add with no data must still be answered, with status Idle and data that serializes as
        // "null".
        _hub.WaitFor(e => e.Sender == Station.WhitelistStation && e.StationStatus == StationStatus.Idle && e.SerializedData == "null");
    }

    [Fact]
    public void HubMessagesGuiInfoAndRestartWindows()
    {
        // GuiInfo is handled in the hub itself; the process id is read back from the server's
        // private _guiInfo field.
        _hub.SgServer.EnvelopeToServer(new Envelope { Receiver = Station.Hub, Type = MessageType.GuiInfo, SerializedData = "{\"GuiProcessId\":42}" });
        Assert.Equal(42, ((GuiInfo)typeof(SgServer).GetField("_guiInfo", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_hub.SgServer)).GuiProcessId);
        // Deleting the log first keeps an older restart line from passing the check.
        File.Delete(Hub.CmdLog);
        _hub.SgServer.EnvelopeToServer(new Envelope { Receiver = Station.Hub, Type = MessageType.RestartWindows });
        Assert.True(DbClient.Instance.GetSettings().Restart);
        // Polls up to 50 × 100 ms = 5 s for the command to be written.
        for (var i = 0; i < 50 && !File.Exists(Hub.CmdLog); i++)
            Task.Delay(100).Wait();
        Assert.Contains("shutdown -f -r -t 0", File.ReadAllText(Hub.CmdLog));
    }
}

public class CommonRules
{
    [Fact]
    public void ScanedItemParse()
    {
        // Everything after the fifth '|' is the path, so "/tmp/a|b.txt" stays whole; a 0 in the
        // fourth field gives Resolved false.
        var item = ScanedItem.Parse("4|2|1|0|Test.Virus|/tmp/a|b.txt");
        Assert.Equal((4, 2, "Test.Virus", "/tmp/a|b.txt", false), (item.Id, item.ScannerId, item.ThreatName, item.Path, item.Resolved));
        // Too few fields, or a third field that isn't a number, gives null rather than an
        // exception.
        Assert.Null(ScanedItem.Parse("garbage"));
        Assert.Null(ScanedItem.Parse("1|2|x|0|n|/p"));
    }

    [Fact]
    public void QuarFileParse()
    {
        var file = QuarFile.Parse("17|Test.Virus|0|12|/home/u/a.txt");
        // Id stays a string, the fourth field is the size, and the fifth is the path.
        Assert.Equal(("17", 12L, "/home/u/a.txt"), (file.Id, file.Size, file.SweepedPath));
        Assert.Null(QuarFile.Parse("17|Test.Virus|x|12|/a"));
    }

    [Fact]
    public void WhitelistMatchesPathAndFolderOnly()
    {
        DbClient.Instance.AddToWhiteList(new HashSet<WhiteListItem> { new WhiteListItem { Path = "/srv/safe" } });
        DbClient.Instance.Update();
        // A whitelisted folder matches itself and anything below it, but not a sibling whose name
        // merely starts the same way.
        Assert.True(DbClient.Instance.IsWhiteListed("/srv/safe", false));
        Assert.True(DbClient.Instance.IsWhiteListed("/srv/safe/x/y.bin", false));
        Assert.False(DbClient.Instance.IsWhiteListed("/srv/safer/y.bin", false));
        // Passing true makes the same file count as not whitelisted.
        Assert.False(DbClient.Instance.IsWhiteListed("/srv/safe/y.bin", true));
    }

    [Fact]
    public void EnvelopeDataRoundTrip()
    {
        var envelope = new Envelope();
        envelope.SetData(new OnDemandModel { Paths = { "/a", "/b" }, Scheduled = true });
        var model = envelope.GetData<OnDemandModel>();
        Assert.Equal(new[] { "/a", "/b" }, model.Paths);
        Assert.True(model.Scheduled);
        // An envelope with no data gives null from GetData rather than throwing.
        Assert.Null(new Envelope().GetData<OnDemandModel>());
    }
}
