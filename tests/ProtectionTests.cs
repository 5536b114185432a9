/*
 * Tests real-time protection, web protection and definitions updates by driving stations through
 * the hub. Each test saves settings through DBService, sends envelopes to a station, and blocks in
 * WaitFor until a matching reply appears among the envelopes the hub has received. The constructor
 * clears leftover envelopes. Dispose waits for the Update station to answer, restores the settings
 * saved when the test began, and deletes the temporary folders and every engine folder except "1".
 * The real-time tests share StartRealTime, and the update tests share Update.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using ElreRo.Common;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Enums;
using ElreRo.Common.Comunication.Response;
using ElreRo.Common.Database;
using ElreRo.Common.Entities;
using ElreRo.Common.Enums;
using ElreRo.Common.Extensions;
using Xunit;

/// <summary>
/// Real time, web protection and definitions update through the hub and the engine stand-in.
/// </summary>
public class ProtectionTests : IDisposable
{
    /// <summary>
    /// The engine reports a file holding Infected as ElreRo.Test.Infected. NewThreat is only
    /// detected once the update installs a definition built from its bytes.
    /// </summary>
    const string Infected = "x ELRERO-TEST-INFECTED-FILE x", NewThreat = "ELRERO-NEW-DEFINITION";
    static readonly string Base = AppDomain.CurrentDomain.BaseDirectory, Source = Path.Combine(Base, "UpdateSource");
    readonly Hub _hub = Hub.Instance;
    /// <summary>
    /// xUnit builds a new instance for each test, so each test's starting settings are captured
    /// here and restored in Dispose.
    /// </summary>
    readonly SettingsModel _saved = DbClient.Instance.GetSettings();
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "prot-" + Guid.NewGuid())).FullName;

    public ProtectionTests()
    {
        // Drops envelopes left over from earlier tests so that WaitFor only matches replies to
        // this test's requests.
        while (_hub.Received.TryTake(out _)) { }
    }

    public void Dispose()
    {
        // The hub takes one envelope at a time: this answer comes once the earlier requests (a Restart) have ended.
        Hub.Send(Station.Update, MessageType.EngineInfoResponse);
        From(Station.Update, e => e.Type == MessageType.EngineInfoResponse);
        DbClient.Instance.SaveSettings(_saved);
        // Keeps only engine "1", so that a version installed by one test cannot make later tests
        // see version 2.
        foreach (var dir in new[] { _dir, Source, Path.Combine(Base, "Update") }.Concat(Directory.GetDirectories(Path.Combine(Base, "Engine")).Where(d => Path.GetFileName(d) != "1")))
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
    }

    /// <summary>
    /// Saves a settings change as the GUI does and waits for the hub's notice of it, after which the GUI sends SettingsUpdated.
    /// </summary>
    void Change(Action<SettingsModel> change)
    {
        var settings = DbClient.Instance.GetSettings();
        change(settings);
        Hub.Send(Station.DBService, MessageType.SettingsRequired, settings);
        // Compares the serialized settings so that only the notice carrying exactly this change
        // counts, not an earlier settings notice.
        _hub.WaitFor(e => e.Receiver == Station.Forwarding && e.GetData<SettingsModel>().JsonSerialize() == settings.JsonSerialize());
    }

    /// <summary>
    /// Filtering on the sender keeps a reply of the same type from another station from satisfying
    /// the wait.
    /// </summary>
    Envelope From(Station station, Func<Envelope, bool> match) => _hub.WaitFor(e => e.Sender == station && match(e));

    string Folder(string name) => Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;

    static string Write(string folder, string name, string text)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, name), text);
        // Returns the full path, which is the form the stations report it in.
        return Path.Combine(folder, name);
    }

    /// <summary>
    /// Takes the next threat real time reports, whatever its file, so the test can check which file
    /// came first.
    /// </summary>
    string Threat() => From(Station.RealTimeManger, e => e.Type == MessageType.Threat).GetData<ScanedItem>().Path;

    /// <summary>
    /// Real time on (premium, ARW guarding one folder, another watched through ELRERO_RT_PATHS) and restarted so the
    /// engine watches the new folders.
    /// </summary>
    (string watched, string guarded) StartRealTime()
    {
        string watched = Folder("watched"), guarded = Folder("guarded");
        // Set before the Restart below, so the restarted engine also watches this folder.
        Environment.SetEnvironmentVariable("ELRERO_RT_PATHS", watched);
        // Enables real time, clears any pause, and sets premium status with ARW guarding only the
        // guarded folder.
        Change(s => (s.RealTimeScanEnabled, s.RealTimePausedTill, s.AppStatus, s.AntiRansomwareEnabled, s.ProtectedPaths) = (true, null, AppStatus.Premium, true, new List<string> { guarded }));
        Hub.Send(Station.RealTimeManger, MessageType.SettingsUpdated);
        Hub.Send(Station.RealTimeManger, MessageType.Restart);
        // A restart is expected to report Stopped, then Running with ARW on, then Stared. Files
        // are written only after Stared so that the watcher is already active.
        From(Station.RealTimeManger, e => e.StationStatus == StationStatus.Stopped);
        Assert.True(From(Station.RealTimeManger, e => e.StationStatus == StationStatus.Running).GetData<RealTimeResponse>().Arw);
        From(Station.RealTimeManger, e => e.Type == MessageType.Stared);
        return (watched, guarded);
    }

    [Fact]
    public void RealTimeReportsThreatsAndArwBlocksAndStops()
    {
        var (watched, guarded) = StartRealTime();
        var infected = Write(watched, "a.txt", Infected);
        // Matches on the path so that a threat reported for some other file does not end the wait.
        Assert.Equal("ElreRo.Test.Infected", From(Station.RealTimeManger, e => e.Type == MessageType.Threat && e.GetData<ScanedItem>().Path == infected).GetData<ScanedItem>().ThreatName);
        var doc = Write(guarded, "doc.txt", "text");
        // Writing into the guarded folder must be reported as blocked by ARW.
        From(Station.RealTimeManger, e => e.Type == MessageType.ArwBlocked && e.GetData<ArwBlocked>().FilePath == doc);
        Hub.Send(Station.RealTimeManger, MessageType.StopRequested);
        From(Station.RealTimeManger, e => e.StationStatus == StationStatus.Stopped);
    }

    [Fact]
    public void RealTimeSkipsWhitelistedFiles()
    {
        var (watched, _) = StartRealTime();
        // Whitelists the "safe" folder. The Update call reloads the whitelist before the file is
        // written into it.
        DbClient.Instance.AddToWhiteList(new HashSet<WhiteListItem> { new WhiteListItem { Path = Path.Combine(watched, "safe") } });
        DbClient.Instance.Update();
        Write(Path.Combine(watched, "safe"), "a.txt", Infected);
        // Because Threat() returns whichever threat comes next, b.txt arriving first shows that
        // safe/a.txt was never reported.
        Assert.Equal(Write(watched, "b.txt", Infected), Threat());
        Assert.Equal(Write(watched, "c.txt", Infected), Threat());
    }

    [Fact]
    public void RealTimePausesAndResumesFromSettings()
    {
        var (watched, _) = StartRealTime();
        // A pause ten minutes ahead must stop the station.
        Change(s => s.RealTimePausedTill = DateTime.Now.AddMinutes(10));
        Hub.Send(Station.RealTimeManger, MessageType.SettingsUpdated);
        From(Station.RealTimeManger, e => e.StationStatus == StationStatus.Stopped);
        Write(watched, "paused.txt", Infected);
        Change(s => s.RealTimePausedTill = null);
        Hub.Send(Station.RealTimeManger, MessageType.SettingsUpdated);
        From(Station.RealTimeManger, e => e.Type == MessageType.Stared);
        // The first threat after resuming must be after.txt, so paused.txt, written during the
        // pause, was not reported.
        Assert.Equal(Write(watched, "after.txt", Infected), Threat());
    }

    [Fact]
    public void WebProtectionRefusesListedHostsAndStops()
    {
        var port = ConfigurationManager.AppSettings["WebProxyPort"];
        Change(s => (s.AppStatus, s.WebProtectionEnabled) = (AppStatus.Premium, true));
        Hub.Send(Station.WebProtectionStation, MessageType.StartStationRequest);
        From(Station.WebProtectionStation, e => e.StationStatus == StationStatus.Listening);
        // WebClient sends the request through the local proxy on the configured port. The 403
        // answer surfaces as a WebException that carries the response.
        var client = new System.Net.WebClient { Proxy = new WebProxy("127.0.0.1", int.Parse(port)) };
        var refused = Assert.Throws<WebException>(() => client.DownloadString("http://blocked.elrero.test/page"));
        Assert.Equal(HttpStatusCode.Forbidden, ((HttpWebResponse)refused.Response).StatusCode);
        From(Station.WebProtectionStation, e => e.Type == MessageType.WebBlocked && e.GetData<WebBlocked>().Url == "http://blocked.elrero.test/page");
        // Any settings change works here. The station must restart, reporting Stopped and then
        // Listening.
        Change(s => s.WebProtectionProtectEmails = !s.WebProtectionProtectEmails);
        Hub.Send(Station.WebProtectionStation, MessageType.SettingsUpdated);
        From(Station.WebProtectionStation, e => e.StationStatus == StationStatus.Stopped);
        From(Station.WebProtectionStation, e => e.StationStatus == StationStatus.Listening);
        Hub.Send(Station.WebProtectionStation, MessageType.StopStationRequest);
        From(Station.WebProtectionStation, e => e.StationStatus == StationStatus.Stopped);
    }

    /// <summary>
    /// Null definitions leaves any earlier definitions file in UpdateSource, if there is one. The
    /// result is the envelope of the expected type that also reports Stopped.
    /// </summary>
    EngineInfoResponse Update(string version, string definitions, MessageType result)
    {
        Write(Source, "version", version);
        if (definitions != null)
            Write(Source, "definitions.txt", definitions);
        Hub.Send(Station.Update, MessageType.StartRequested, UpdateType.Manual);
        return From(Station.Update, e => e.Type == result && e.StationStatus == StationStatus.Stopped).GetData<EngineInfoResponse>();
    }

    [Fact]
    public void UpdateInstallsNewDefinitionsThatScansUseAndRefreshesBrowserDataAndRemoteWhitelist()
    {
        var ccdb = Path.Combine(Constants.DataPath, "ccdb.json");
        var hadCcdb = File.Exists(ccdb);
        // Runs the web services executable on the port taken from ServicesWebUrl. It is killed in
        // the finally block even if the update throws.
        var services = Process.Start(new ProcessStartInfo("mono", $"{Hub.Root}/stubs/WebServices/bin/Debug/net48/Stubs.WebServices.exe {new Uri(Constants.ServicesWebUrl).Port}") { UseShellExecute = false });
        EngineInfoResponse info;
        try
        {
            // Polls at most 100 times, 100 ms apart, which is about 10 seconds, until the remote
            // whitelist answers.
            for (var i = 0; i < 100 && new ElreRo.Common.WebClient().GetRemoteWhiteList() == null; i++)
                Thread.Sleep(100);
            // Hex-encodes the ASCII bytes of NewThreat, so "AB" becomes "4142". The new FILE line
            // is appended to the version 1 definitions, so the old threats still match.
            var hex = string.Concat(Encoding.ASCII.GetBytes(NewThreat).Select(b => b.ToString("X2")));
            info = Update("2", File.ReadAllText(Path.Combine(Base, "Engine/1/definitions.txt")) + $"FILE ElreRo.Test.New {hex}\n", MessageType.UpdateSuccess);
        }
        finally
        {
            services.Kill();
        }
        Assert.Equal(2, info.EngineInfo.Version);
        Assert.Equal(info.EngineInfo.Path, DbClient.Instance.GetSettings().EnginePath);
        Assert.Contains("aaaabbbbccccddddeeeeffffgggghhhh", File.ReadAllText(ccdb));
        Assert.True(DbClient.Instance.IsWhiteListed("/opt/elrero/samples/remote-whitelisted.bin", true));
        // Removes ccdb.json only if this test created it.
        if (!hadCcdb)
            File.Delete(ccdb);
        Hub.Send(Station.Update, MessageType.StartRequested, UpdateType.Automatic);
        Hub.Send(Station.Update, MessageType.EngineInfoResponse);
        // After an automatic run, the engine info the station reports must still be version 2.
        Assert.Equal(2, From(Station.Update, e => true).GetData<EngineInfoResponse>().EngineInfo.Version);
        var file = Write(Folder("scan"), "new.bin", NewThreat);
        Hub.Send(Station.FolderScanStation, MessageType.StartRequestedUser, new OnDemandModel { Paths = { Path.GetDirectoryName(file) }, ScanType = OndemandScanType.Custom });
        // Skips Folder Scan envelopes whose data has no infected files list, and waits for the one
        // that has it.
        var result = From(Station.FolderScanStation, e => e.GetData<OnDemandResponse>()?.InfectedFiles != null).GetData<OnDemandResponse>();
        Assert.Equal("ElreRo.Test.New", result.InfectedFiles.Single().ThreatName);
    }

    [Fact]
    public void UpdateFromTheSameVersionIsAlreadyUpToDate()
    {
        // The same version as the installed one gives UpdateAlreadyUpToDate and leaves version 1
        // in place.
        Assert.Equal(1, Update("1", "FILE X 00\n", MessageType.UpdateAlreadyUpToDate).EngineInfo.Version);
    }

    [Fact]
    public void FailedUpdateRemovesTheIncompleteFolder()
    {
        // A leftover 9.tmp folder exists before the update runs. With no definitions written, the
        // update to version 9 must fail and remove both this folder and Engine/9.
        Write(Path.Combine(Base, "Update/9.tmp"), "definitions.txt", "FILE");
        Assert.Equal(1, Update("9", null, MessageType.UpdateFailed).EngineInfo.Version);
        Assert.False(Directory.Exists(Path.Combine(Base, "Update/9.tmp")));
        Assert.False(Directory.Exists(Path.Combine(Base, "Engine/9")));
    }
}
