/*
 * Runs the browser part of the hub. GetScanResults collects suspicious push-notification entries
 * from Chrome, Edge and Firefox, and suspicious extensions from Chrome and Edge, for one user, and
 * turns each into a ScanedItem. RemoveRequested handles a BrowsersCleanUp message by removing the
 * unresolved items named in a DisinfectionRequest. Both methods create fresh per-user scanner
 * objects on every call and share no state besides the inherited Station and action map. The
 * constructor must fill _actionMap so that BrowsersCleanUp is mapped to RemoveRequested.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElreRo.Common;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Messages;
using ElreRo.Common.Comunication.Requests;
using ElreRo.Common.Entities;
using ElreRo.Common.Enums;
using ElreRo.Hub.Browsers;
using ElreRo.Hub.Browsers.Extensions;
using ElreRo.Hub.Browsers.Notifications;

namespace ElreRo.Hub.Stations
{
    public class BrowsersStation : BaseStation
    {
        public BrowsersStation()
        {
            FileLogger.Log(LogDebug, "BrowsersStation contructor");

            // An error while setting up goes to the handler passed to TryCatch.Exec, which logs it
            // with the station name; BrowsersCleanUp is the only message type mapped here.
            TryCatch.Exec(() =>
            {
                Station = Station.Browsers;
                _actionMap = new Dictionary<MessageType, Action<Envelope>>();
                _actionMap.Add(MessageType.BrowsersCleanUp, RemoveRequested);
            }, (ex) => FileLogger.Log(LogError, String.Format("{0} constructor Exception:{1}", Station, ex)), null);
        }
        
        /// <summary>
        /// Builds one set from five scans in a fixed order: Chrome, Edge and Firefox notifications,
        /// then Chrome and Edge extensions. Every item starts NotResolved in both status fields and
        /// is selected. Notification items use the returned string as both ThreatName and FileName.
        /// Extension items keep Name as ThreatName and Id as FileName, which RemoveRequested later
        /// turns back into a BrowserExtensionModel.
        /// </summary>
        public HashSet<ScanedItem> GetScanResults(string currentuser)
        {
            HashSet<ScanedItem> listOfScanItems = null;

            TryCatch.Exec
            (
                () =>
                {

                    // using browsers data 

                    ChromeNotifications chromeNotifications = new ChromeNotifications(currentuser);
                    // ToHashSet creates the set from the Chrome results, and later scans add into
                    // it with UnionWith. An item that ScanedItem's own equality finds equal to one
                    // already present is kept only once.
                    listOfScanItems = chromeNotifications.FindMalicious().Select((h) => new ScanedItem()
                    {
                        Browser = Browser.Chrome,
                        Type = TypeType.PushNotification,
                        Path = chromeNotifications.GetPath(),
                        MainPath = "Google Chrome",
                        ThreatType = ThreatType.PushNotification,
                        ThreatName = h,
                        FileName = h,
                        Status = StatusType.NotResolved,
                        EngineStatus = StatusType.NotResolved,
                        Selected = true
                    }).ToHashSet();//creating List

                    EdgeNotifications edgeNotifications = new EdgeNotifications(currentuser);
                    listOfScanItems.UnionWith(edgeNotifications.FindMalicious().Select((h) => new ScanedItem()
                    {
                        Browser = Browser.Edge,
                        Type = TypeType.PushNotification,
                        Path = edgeNotifications.GetPath(),
                        MainPath = "Microsoft Edge",
                        ThreatType = ThreatType.PushNotification,
                        ThreatName = h,
                        FileName = h,
                        Status = StatusType.NotResolved,
                        EngineStatus = StatusType.NotResolved,
                        Selected = true
                    }));//Merging

                    FirefoxNotifications firefoxNotifications = new FirefoxNotifications(currentuser);
                    listOfScanItems.UnionWith(firefoxNotifications.FindMalicious().Select((h) => new ScanedItem()
                    {
                        Browser = Browser.Firefox,
                        Type = TypeType.PushNotification,
                        Path = firefoxNotifications.GetPath(),
                        MainPath = "Mozilla Firefox",
                        ThreatType = ThreatType.PushNotification,
                        ThreatName = h,
                        FileName = h,
                        Status = StatusType.NotResolved,
                        EngineStatus = StatusType.NotResolved,
                        Selected = true
                    }));//Merging


                    // using extensions

                    ChromeExtensions  chromeExtensions = new ChromeExtensions(currentuser);
                    // For extensions, each found model gives Name and Id. Id goes into FileName so
                    // that removal can rebuild the same Name/Id pair.
                    listOfScanItems.UnionWith(chromeExtensions.FindMalicious().Select((i) => new ScanedItem()
                    {
                        Browser = Browser.Chrome,
                        Type = TypeType.Extension,
                        Path = chromeExtensions.GetPath(),
                        MainPath = "Google Chrome",
                        ThreatType = ThreatType.Extension,
                        ThreatName = i.Name,
                        FileName = i.Id,
                        Status = StatusType.NotResolved,
                        EngineStatus = StatusType.NotResolved,
                        Selected = true
                    }));

                    EdgeExtensions edgeExtensions = new EdgeExtensions(currentuser);
                    listOfScanItems.UnionWith(edgeExtensions.FindMalicious().Select((i) => new ScanedItem()
                    {
                        Browser = Browser.Edge,
                        Type = TypeType.Extension,
                        Path = edgeExtensions.GetPath(),
                        MainPath = "Microsoft Edge",
                        ThreatType = ThreatType.Extension,
                        ThreatName = i.Name,
                        FileName = i.Id,
                        Status = StatusType.NotResolved,
                        EngineStatus = StatusType.NotResolved,
                        Selected = true
                    }));

                },
                (ex) =>
                {
                    FileLogger.Log(LogError, String.Format("{0} GetScanResults Exception:{1}", Station, ex));
                    // If any scan throws, the partial set is dropped and the caller gets an empty
                    // set rather than null. Results from scans that succeeded before the failure
                    // are dropped too.
                    listOfScanItems = new HashSet<ScanedItem>();

                }, null);

            return listOfScanItems;
        }

        /// <summary>
        /// Reads a DisinfectionRequest from the envelope, removes unresolved threats by browser and
        /// kind, and may report one restart message. Nothing is removed or reported when no threat
        /// is both browser-type and unresolved.
        /// </summary>
        private void RemoveRequested(Envelope envelope)
        {
            TryCatch.Exec(() =>
            {

                var request = envelope.GetData<DisinfectionRequest>();

                if (!request.Threats.Any(t => t.Type.IsBrowserType() && t.Resolved == false))
                {
                    return;
                }

                string currentuser = request.UserName;

                // Whether each browser is running is read before any removal, so the restart
                // decision reflects each browser's state when cleanup began rather than after the
                // scanners changed its data.
                bool chromeWasOpened = ChromeBase.IsChromeOpened();
                bool edgeWasOpened = EdgeBase.IsEdgeOpened();
                bool mozillaWasOpened = FirefoxBase.IsFireFoxOpened();

                var chromeNotifications = new ChromeNotifications(currentuser);
                // Each RemoveMalicious call receives only the still-unresolved threats matching
                // its browser and kind. Notifications are identified by FileName alone, and
                // extensions by a rebuilt Name/Id pair. Example: one unresolved Chrome extension
                // plus one resolved Edge notification gives ChromeExtensions one model and every
                // other call an empty sequence.
                chromeNotifications.RemoveMalicious(request.Threats.Where((i) => i.Type.Equals(TypeType.PushNotification) && i.Browser == Browser.Chrome && i.Resolved == false).Select(i => i.FileName));
                var chromeExtensions = new ChromeExtensions(currentuser);
                chromeExtensions.RemoveMalicious(request.Threats.Where((i) => i.Type.Equals(TypeType.Extension) && i.Browser == Browser.Chrome && i.Resolved == false).Select(i => new BrowserExtensionModel { Name = i.ThreatName, Id = i.FileName }));

                var edgeNotifications = new EdgeNotifications(currentuser);
                edgeNotifications.RemoveMalicious(request.Threats.Where((i) => i.Type.Equals(TypeType.PushNotification) && i.Browser == Browser.Edge && i.Resolved == false).Select(i => i.FileName));
                var edgeExtensions = new EdgeExtensions(currentuser);
                edgeExtensions.RemoveMalicious(request.Threats.Where((i) => i.Type.Equals(TypeType.Extension) && i.Browser == Browser.Edge && i.Resolved == false).Select(i => new BrowserExtensionModel { Name = i.ThreatName, Id = i.FileName }));

                var firefoxNotifications = new FirefoxNotifications(currentuser);
                firefoxNotifications.RemoveMalicious(request.Threats.Where((i) => i.Type.Equals(TypeType.PushNotification) && i.Browser == Browser.Firefox && i.Resolved == false).Select(i => i.FileName));

                #region Message - MessageType.ChromeRestartRequired for Chrome
                // The three checks run in the order Chrome, Edge, Firefox, and the first match
                // returns. At most one ChromeRestartRequired message is reported per request,
                // whichever browser triggered it. A match counts any browser-type threat for that
                // browser, resolved or not, but only if that browser was running before removal.
                if (chromeWasOpened)
                {
                    if (request.Threats.Any(t => t.Type.IsBrowserType() && t.Browser == Browser.Chrome))
                    {
                        Report(GetEnvelopeBase("", MessageType.ChromeRestartRequired));
                        return;
                    }
                }
                #endregion

                #region Message - MessageType.ChromeRestartRequired for Edge
                if (edgeWasOpened)
                {
                    if (request.Threats.Any(t => t.Type.IsBrowserType() && t.Browser == Browser.Edge))
                    {
                        Report(GetEnvelopeBase("", MessageType.ChromeRestartRequired));
                        return;
                    }
                }
                #endregion

                #region Message - MessageType.ChromeRestartRequired for Mozilla
                if (mozillaWasOpened)
                {
                    if (request.Threats.Any(t => t.Type.IsBrowserType() && t.Browser == Browser.Firefox))
                    {
                        // Firefox is checked last, so no return is needed after its report.
                        Report(GetEnvelopeBase("", MessageType.ChromeRestartRequired));
                    }
                }
                #endregion

            },
    (ex) => FileLogger.Log(LogError, String.Format("{0} RemoveRequested Exception:{1}", Station, ex)), null);
        }
    }
}
