using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ElreRo.Common;
using ElreRo.Common.CCDB;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Enums;
using ElreRo.Common.Comunication.Requests;
using ElreRo.Common.Database;
using ElreRo.Common.Entities;
using ElreRo.Common.Enums;
using ElreRo.Common.LicenseHelper;
using ElreRo.Common.SystemInfo;
using ElreRo.Hub.Shedulers;
using ElreRo.Hub.Stations;
using Xunit;

// The web services stand-in on the tests' port, serving a copy of its data folder with the version
// and package size given; keeps the request lines it prints.
sealed class WebServices : IDisposable
{
    public readonly string Data = Path.Combine(Constants.DataPath, "web-" + Guid.NewGuid().ToString("N"));
    readonly List<string> _lines = new List<string>();
    readonly Process _process;

    public WebServices(Version served = null, int packageBytes = 0)
    {
        var stub = Path.Combine(Hub.Root, "stubs/WebServices/");
        Directory.CreateDirectory(Path.Combine(Data, "setups"));
        foreach (var file in Directory.GetFiles(stub + "data", "*", SearchOption.AllDirectories))
            File.Copy(file, Data + file.Substring(stub.Length + 4));
        if (served != null)
            File.WriteAllText(Path.Combine(Data, "appupdate.json"), $"{{'Version':'{served}','ChangeLog':'log','UrlCCSetup':'AppUpdate.zip','UrlSetupIss':'Setup.iss'}}");
        if (packageBytes > 0)
            File.WriteAllBytes(Path.Combine(Data, "setups/AppUpdate.zip"), new byte[packageBytes]);
        _process = Process.Start(new ProcessStartInfo("mono", $"{stub}bin/Debug/net48/Stubs.WebServices.exe {new Uri(Constants.ServicesWebUrl).Port} {Data}") { UseShellExecute = false, RedirectStandardOutput = true });
        _process.OutputDataReceived += (s, e) => { lock (_lines) _lines.Add(e.Data ?? ""); };
        _process.BeginOutputReadLine();
        ServicesTests.Until(() => Requests("stand-in on") > 0, 300);
    }

    public int Requests(string text)
    {
        lock (_lines) return _lines.Count(l => l.Contains(text));
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(Data, true);
    }
}

public class ServicesTests
{
    readonly Hub _hub = Hub.Instance;
    static readonly Version Current = Version.Parse(SystemData.GetAppVersion());
    static readonly string Package = Constants.BasePath + "AppUpdate.zip";
    const string Listed = "aaaabbbbccccddddeeeeffffgggghhhh", OtherListed = "ppppoooonnnnmmmmllllkkkkjjjjiiii", Unlisted = "unlistedunlistedunlistedunlisted";

    static void Settings(Action<SettingsModel> change)
    {
        var s = DbClient.Instance.GetSettings();
        change(s);
        DbClient.Instance.SaveSettings(s);
    }

    static string Logged(Action action)
    {
        var mark = File.ReadAllText(FileLogger.LogPath).Length;
        action();
        return File.ReadAllText(FileLogger.LogPath).Substring(mark);
    }

    internal static void Until(Func<bool> done, int tries = 100)
    {
        for (var i = 0; i < tries && !done(); i++)
            Thread.Sleep(100);
    }

    Envelope FromUpdater(MessageType type) => _hub.WaitFor(e => e.Sender == Station.Updater && e.Type == type);

    AppUpdateModel UpdateAvailable()
    {
        Hub.Send(Station.Updater, MessageType.RequestUpdateAvailable);
        return FromUpdater(MessageType.RequestUpdateAvailable).GetData<AppUpdateModel>();
    }

    List<float> ProgressUntilStopped()
    {
        var progress = new List<float>();
        for (Envelope e; (e = _hub.WaitFor(x => x.Sender == Station.Updater && (x.Type == MessageType.Progress || x.Type == MessageType.RequestStationStatus && x.StationStatus == StationStatus.Stopped))).Type == MessageType.Progress;)
            progress.Add(e.GetData<float>());
        return progress;
    }

    [Fact]
    public void AppUpdateOfferedDownloadedWithProgressAndChecked()
    {
        var served = new Version(Current.Major + 1, 0);
        var save = Directory.CreateDirectory(Path.Combine(Constants.DataPath, "save")).FullName;
        File.Delete(Package);
        using (var web = new WebServices(served, 300000))
        {
            var update = UpdateAvailable();
            Assert.Equal((served.ToString(), "log"), (update.Version, update.ChangeLog));
            Hub.Send(Station.Updater, MessageType.StartRequest);
            _hub.WaitFor(e => e.Sender == Station.Updater && e.Type == MessageType.RequestStationStatus && e.StationStatus == StationStatus.Stopped);
            Hub.Send(Station.Updater, MessageType.StartRequest, new AppUpdateModel { SavePath = save });
            Assert.NotEmpty(ProgressUntilStopped());
            Assert.Equal(File.ReadAllBytes(Path.Combine(web.Data, "setups/AppUpdate.zip")), File.ReadAllBytes(Package));
            Assert.True(File.Exists(Path.Combine(save, "Setup.iss")));
            File.WriteAllText(Path.Combine(web.Data, "signing-key.xml"), new System.Security.Cryptography.RSACryptoServiceProvider(2048).ToXmlString(true));
            Assert.Null(UpdateAvailable().Version);
        }
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-1)]
    public void AppUpdateNoneWhenServedVersionIsEqualOrOlder(int offset)
    {
        using (new WebServices(new Version(Current.Major + offset, Current.Minor, Current.Build, Current.Revision)))
            Assert.Null(UpdateAvailable().Version);
    }

    [Fact]
    public void AppUpdateDownloadCancelledPartWay()
    {
        File.Delete(Package);
        using (var web = new WebServices(new Version(Current.Major + 1, 0), 256 << 20))
        {
            Hub.Send(Station.Updater, MessageType.StartRequest, new AppUpdateModel());
            FromUpdater(MessageType.Progress);
            Hub.Send(Station.Updater, MessageType.StopRequest);
            Assert.DoesNotContain(100f, ProgressUntilStopped());
            Assert.False(File.Exists(Package) || File.Exists(Package + ".part"));
            Assert.Equal(0, web.Requests("Setup.iss"));
        }
    }

    [Fact]
    public void AppUpdateTimerRespectsManualType()
    {
        using (var station = new AppUpdateStation())
        {
            var reports = new List<Envelope>();
            station.SetReportAction(reports.Add);
            Action timer = () => typeof(AppUpdateStation).GetMethod("timer_Elapsed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(station, new object[2]);
            Settings(s => s.AppUpdateType = UpdateType.Manual);
            timer();
            Assert.Empty(reports);
            Settings(s => s.AppUpdateType = UpdateType.Automatic);
            timer();
            Until(() => reports.Any());
            Assert.Equal(MessageType.RequestUpdateAvailable, Assert.Single(reports).Type);
        }
    }

    [Fact]
    public void LicenceCheckSkipsFreeAndTracksUndecryptable()
    {
        Settings(s => (s.License, s.AppStatus) = ("", AppStatus.Trial));
        Assert.Contains("LicenseSheduller no licence app status free, exiting", Logged(() => new LicenseSheduller()));
        Settings(s => s.License = "not a licence");
        Assert.Matches("failed to decrypt(.|\\n)*LicenseSheduller no activation_key", Logged(() => new LicenseSheduller()));
        Assert.Equal("not a licence", DbClient.Instance.GetSettings().License);
        Settings(s => (s.License, s.AppStatus) = ("", AppStatus.Free));
    }

    [Fact]
    public void RefusedActivationDropsTheLicenceAndKeepsItsExpiry()
    {
        // A stored licence in the test's own database, as engine tests write their keys.
        var stored = LicenseValidator.ParseLicenseInfo(new LicenceInfo { activation_key = "test-key", status_code = StatusCode.TrialExpired, valid_until_ms = 4102444800000 }, true);
        Settings(s => (s.License, s.AppStatus, s.TrialUntil) = (stored, AppStatus.Trial, null));
        using (var web = new WebServices())
        {
            new LicenseSheduller();
            Until(() => DbClient.Instance.GetSettings().License == "");
            Assert.Equal(1, web.Requests("POST /licence/activate 200"));
        }
        var s = DbClient.Instance.GetSettings();
        Assert.Equal(("", new DateTime(2100, 1, 1)), (s.License, s.TrialUntil));
        Settings(s => s.AppStatus = AppStatus.Free);
    }

    [Theory]
    [InlineData(48, 1, "")]
    [InlineData(23, 0, "test-key")]
    public void KeysFetchedOnlyWhenADayPassedAndTheNoKeysAnswerStored(int hoursAgo, int fetched, string sdk)
    {
        Settings(s => s.LastKeysUpdate = DateTime.Now.AddHours(-hoursAgo));
        using (var web = new WebServices())
        {
            new SettingsSheduler();
            var s = DbClient.Instance.GetSettings();
            Assert.Equal((sdk, sdk, sdk, sdk, fetched), (s.SDK, s.ARW, s.URL, s.DCI, web.Requests("/keys")));
            Assert.Equal(fetched == 1, DateTime.Now - s.LastKeysUpdate < TimeSpan.FromMinutes(1));
        }
        Settings(s => s.SDK = s.ARW = s.URL = s.DCI = "test-key");
        // With the web services down the start is not held up; the keys stay.
        Settings(s => s.LastKeysUpdate = DateTime.Now.AddHours(-hoursAgo));
        Assert.True(Task.Run(() => new SettingsSheduler()).Wait(5000));
        Assert.Equal("test-key", DbClient.Instance.GetSettings().SDK);
        Settings(s => s.LastKeysUpdate = DateTime.Now);
    }

    // Loads the served browser data and makes a profile; the user is a rooted path, which Helper's
    // Path.Combine keeps in place of the profiles root, so the profile is not in a real home.
    static string Profile(out string home, string browser)
    {
        using (new WebServices())
            Assert.True(new Updater().Update());
        home = Path.Combine(Constants.DataPath, "home-" + Guid.NewGuid().ToString("N"));
        return Directory.CreateDirectory(Path.Combine(home, browser == "Firefox" ? ".config/Mozilla/Firefox/Profiles/t.default"
            : $".local/share/{(browser == "Edge" ? "Microsoft/Edge" : "Google/Chrome")}/User Data/Default")).FullName;
    }

    // Installed extensions, in the folder as the code names it (EXTENSIONS: Linux is case-sensitive).
    static Func<string, bool> Extensions(string profile, params string[] ids)
    {
        foreach (var id in ids)
            Directory.CreateDirectory(Path.Combine(profile, "EXTENSIONS", id));
        File.WriteAllText(Path.Combine(profile, "Secure Preferences"), $"{{'extensions':{{'settings':{{{string.Join(",", ids.Select(i => $"'{i}':{{}}"))}}}}}}}");
        return id => Directory.Exists(Path.Combine(profile, "EXTENSIONS", id));
    }

    // The full scan's browser part, on a worker thread as the scan runs it.
    static HashSet<ScanedItem> Scan(string home) => Task.Run(() => new BrowsersStation().GetScanResults(home)).Result;

    static void CleanUp(string home, IEnumerable<ScanedItem> threats, Func<bool> done = null)
    {
        Hub.Send(Station.Browsers, MessageType.BrowsersCleanUp, new DisinfectionRequest { UserName = home, Threats = threats.ToList() });
        Until(done ?? (() => true));
    }

    static object Sql(string db, string sql)
    {
        using (var connection = new SQLiteConnection($"Data Source={db};Enlist=False"))
        using (var command = new SQLiteCommand(sql, connection))
        {
            connection.Open();
            command.Parameters.AddWithValue("@p", "https://notify-ads.example");
            return command.ExecuteScalar();
        }
    }

    [Fact]
    public void BrowserDataLoadedListedChromeExtensionFoundAndRemoved()
    {
        var profile = Profile(out var home, "Chrome");
        var installed = Extensions(profile, Listed, Unlisted);
        var found = Scan(home);
        Assert.Equal(new[] { (Browser.Chrome, TypeType.Extension, Listed) }, found.Select(i => (i.Browser, i.Type, i.FileName)));
        CleanUp(home, found, () => !File.ReadAllText(Path.Combine(profile, "Secure Preferences")).Contains(Listed));
        Assert.Equal((false, true), (installed(Listed), installed(Unlisted)));
    }

    [Theory]
    [InlineData("Chrome")]
    [InlineData("Edge")]
    [InlineData("Firefox")]
    public void EachBrowsersMaliciousItemFoundAndRemoved(string browser)
    {
        var profile = Profile(out var home, browser);
        var file = Path.Combine(profile, browser == "Chrome" ? "Preferences" : browser == "Edge" ? "Secure Preferences" : "permissions.sqlite");
        Func<bool> present = () => File.ReadAllText(file).Contains(browser == "Edge" ? OtherListed : "push-spam");
        if (browser == "Edge")
            Extensions(profile, OtherListed);
        if (browser == "Chrome")
            File.WriteAllText(file, "{'profile':{'content_settings':{'exceptions':{'notifications':{'https://push-spam.example:443,*':{},'https://fine.example:443,*':{}}}}}}");
        if (browser == "Firefox")
        {
            Sql(file, "CREATE TABLE moz_perms (id INTEGER PRIMARY KEY, origin TEXT); INSERT INTO moz_perms (origin) VALUES (@p), ('https://fine.example'), ('https://mynotify-ads.example')");
            present = () => Sql(file, "SELECT count(*) FROM moz_perms WHERE origin = @p").ToString() == "1";
        }
        var found = Scan(home);
        Assert.Equal(browser, Assert.Single(found).Browser.ToString());
        CleanUp(home, found, () => !present());
        Assert.False(present());
        if (browser == "Firefox")
            return;
        // Preferences cut short are left as they are; the extension, removed after them, shows the request done.
        var preferences = Path.Combine(profile, "Preferences");
        File.WriteAllText(preferences, "{'profile':");
        var installed = Extensions(profile, Listed);
        CleanUp(home, new[] { TypeType.PushNotification, TypeType.Extension }.Select(t => new ScanedItem { Browser = found.Single().Browser, Type = t, FileName = t == TypeType.Extension ? Listed : "push-spam.example" }), () => !installed(Listed));
        Assert.Equal((false, "{'profile':"), (installed(Listed), File.ReadAllText(preferences)));
    }

    [Fact]
    public void EmptyThreatListRemovesNothing()
    {
        var profile = Profile(out var home, "Chrome");
        Assert.Empty(Scan(home));
        Extensions(profile, Listed, OtherListed);
        var found = Scan(home);
        CleanUp(home, new ScanedItem[0]);
        // Envelopes are handled in order: once the second request is done, so is the first.
        CleanUp(home, found.Where(i => i.FileName == OtherListed), () => File.ReadAllText(Path.Combine(profile, "Secure Preferences")) is var p && p.Contains(Listed) && !p.Contains(OtherListed));
        Assert.Equal(Listed, Assert.Single(Scan(home)).FileName);
    }
}
