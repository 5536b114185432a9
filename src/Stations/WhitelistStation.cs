/*
 * Serves whitelist requests from the hub: a start request returns the stored whitelist, and add
 * and remove requests change it in the database. Each handler sets Starting and does its database
 * work inside TryCatch.Exec. Its final delegate sets Idle with the re-read list, which stays null
 * if the work threw. Add and remove then call UpdateDbClient on the SsServer instance.
 */
using ElreRo.Common.Comunication;
using ElreRo.Common.Entities;
using ElreRo.Common.Comunication.Enums;
using System;
using static ElreRo.Common.FileLogger;
using ElreRo.Common;
using ElreRo.Hub.Comunication;

namespace ElreRo.Hub.Stations
{
    class WhitelistStation : BaseStation, IDisposable
    {
        #region Ctor and base class implementation
        public WhitelistStation()
        {
            Station = Station.WhitelistStation;
            FileLogger.Log(LogDebug, $"{Station}:WhitelistStation constructor");
            TryCatch.Exec(() =>
            {
                // Only these three message types are mapped; there is no stop or settings entry.
                _actionMap = new System.Collections.Generic.Dictionary<MessageType, System.Action<Envelope>>();
                _actionMap.Add(MessageType.WhiteListAdd, WhiteListAdd);
                _actionMap.Add(MessageType.WhiteListRemove, WhiteListRemove);
                _actionMap.Add(MessageType.StartStationRequest, StartRequest);
            },
            ex =>
            {
                FileLogger.Log(LogError, $"{Station}:Exception at WhitelistStation contructor :{ex}");
            });
        }
        private void StartRequest(Envelope envelope)
        {
            // Declared outside the lambda so the final delegate can pass it on; it stays null when
            // the database read throws.
            System.Collections.Generic.HashSet<WhiteListItem> wList = null;
            TryCatch.Exec(() =>
            {
                SetStatus(StationStatus.Starting);
                wList = Common.Database.DbClient.Instance.GetWhiteList();
            },
            ex =>
            {
                FileLogger.Log(LogError, $"{Station}StartRequest Exception :{ex}");
            },
            () =>
            {
                SetStatus(StationStatus.Idle, wList);
            });
        }
        private void WhiteListAdd(Envelope envelope)
        {
            System.Collections.Generic.HashSet<WhiteListItem> wList = null;
            TryCatch.Exec(() =>
            {
                SetStatus(StationStatus.Starting);
                // The payload is read as a set of WhiteListItem, and each item's Id and Path are
                // logged before saving.
                var data = envelope.GetData<System.Collections.Generic.HashSet<WhiteListItem>>();
                FileLogger.Log(LogDebug, $"{Station}WhiteListAdd :{data.Count}");
                foreach (var wl in data)
                {
                    FileLogger.Log(LogDebug, $"{Station}WhiteListAdd {wl.Id} :{wl.Path}");
                }
                Common.Database.DbClient.Instance.AddToWhiteList(data);
                // The list is read back after adding, so the Idle status carries the stored
                // whitelist rather than only the items in the request.
                wList = Common.Database.DbClient.Instance.GetWhiteList();
                FileLogger.Log(LogDebug, $"{Station}WhiteListAdd GetWhiteList :{wList.Count}");
            },
            ex =>
            {
                FileLogger.Log(LogError, $"{Station}WhiteListAdd Exception :{ex}");
            },
            () =>
            {
                SetStatus(StationStatus.Idle, wList);
                // Runs after the Idle status is set, once the stored whitelist has changed.
                SsServer.Instance.UpdateDbClient();
            });
        }
        private void WhiteListRemove(Envelope envelope)
        {
            System.Collections.Generic.HashSet<WhiteListItem> wList = null;
            TryCatch.Exec(() =>
            {
                SetStatus(StationStatus.Starting);
                // Same flow as WhiteListAdd, without logging the items.
                var data = envelope.GetData<System.Collections.Generic.HashSet<WhiteListItem>>();
                Common.Database.DbClient.Instance.RemoveFromWhiteList(data);
                wList = Common.Database.DbClient.Instance.GetWhiteList();
            },
            ex =>
            {
                FileLogger.Log(LogError, $"{Station}WhiteListRemove Exception :{ex}");
            },
            () =>
            {
                SetStatus(StationStatus.Idle, wList);
                SsServer.Instance.UpdateDbClient();
            });
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Holds nothing to release.
        /// </summary>
        protected virtual void Dispose(bool clean)
        {

        }
        #endregion Dispose
    }
}
