/*
 * Runs quarantine work for the hub: listing, deleting, restoring and extracting quarantined items,
 * and quarantining or deleting threats from a disinfection request. Incoming envelopes are routed
 * through _actionMap to handlers. Each handler wraps the request in an InnerAction and either
 * starts the single BackgroundWorker or, when the station is not Ready or the worker is busy,
 * pushes it onto the tasks queue. _bw_DoWork sets the station Busy, runs actions one after another
 * until the queue is empty, then refreshes the engine's list and sets the station Ready, attaching
 * the list only when its count changed. QuarFileRegistrator, registered as an SsServer callback,
 * adds parsed items to _quarFiles under _quarFilesLock. Many steps clear that set, start
 * QuarantineAskForQuarantinedFiles on the engine, and then read a snapshot through CloneQuarFiles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using ElreRo.Common;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Requests;
using ElreRo.Common.Database;
using ElreRo.Common.Entities;
using ElreRo.Common.Enums;
using ElreRo.Common.Extensions;
using ElreRo.Common.Helpers;
using ElreRo.Hub.Comunication;
using ElreRo.Hub.EngineGate;
using LogLevel = ElreRo.Common.LogLevel;

namespace ElreRo.Hub.Stations
{
    public class QuarantineStation : BaseStation, IDisposable
    {
        /// <summary>
        /// The one worker that runs actions; handlers check IsBusy before starting it and queue the
        /// action otherwise.
        /// </summary>
        private BackgroundWorker _bw;
        private BrowsersStation _browsersStation;
        /// <summary>
        /// Pending actions that arrived while the station was not Ready or the worker was busy;
        /// drained by the DoWork loop and by _bw_RunWorkerCompleted.
        /// </summary>
        private ConcurrentQueue<InnerAction> tasks = new ConcurrentQueue<InnerAction>();
        /// <summary>
        /// Guards the add, clear and clone operations on _quarFiles.
        /// </summary>
        private object _quarFilesLock = new object();
        /// <summary>
        /// Items reported through QuarFileRegistrator since the last ClearQuarFiles; readers work
        /// on copies from CloneQuarFiles rather than on this set.
        /// </summary>
        private HashSet<QuarFile> _quarFiles = new HashSet<QuarFile>();
        /// <summary>
        /// Cap on engine quarantine entries; GetQuarantinedFiles asks the engine to delete the
        /// oldest entries beyond it.
        /// </summary>
        private const int MaxQuarFiles = 100000;
        /// <summary>
        /// Count of the list last attached to the Ready status; -1 matches no real count, so the
        /// next StopAndSendResponse attaches the list.
        /// </summary>
        private long _quarFilesCount = -1;
        public QuarantineStation(BrowsersStation browsersStation)
        {
            // Set outside TryCatch so the error handler's log and report can already name the
            // station.
            Station = Station.Quarantine;
            TryCatch.Exec(() =>
            {           
                _browsersStation = browsersStation;
                _bw = new BackgroundWorker();
                _bw.WorkerReportsProgress = false;
                _bw.DoWork += _bw_DoWork;
                _bw.RunWorkerCompleted += _bw_RunWorkerCompleted;

                // Maps each incoming message type to its handler; both disinfect message types go
                // to QuarantineAdd, which picks the action from the type.
                _actionMap = new Dictionary<MessageType, Action<Envelope>>();
                _actionMap.Add(MessageType.QuarantineListStartRequest, StartRequested);
                _actionMap.Add(MessageType.QuarantineListStopRequest, StopRequested);
                _actionMap.Add(MessageType.QuarantineDeleteRequest, QuarantineDelete);
                _actionMap.Add(MessageType.QuarantineRestoreRequest, QuarantineRestore);
                _actionMap.Add(MessageType.QuarantineExtractRequest, QuarantineExtract);
                _actionMap.Add(MessageType.DisinfectStatusRequest, QuarantineAdd);
                _actionMap.Add(MessageType.DisinfectRequest, QuarantineAdd);
                
                // From here on, items passed to this callback land in _quarFiles.
                SsServer.Instance.Quarantine_QuarFileRegistrator_Callback = QuarFileRegistrator;
            },
                ex =>
                {
                    // Construction errors are logged and reported as an Exception envelope, not
                    // rethrown.
                    FileLogger.Log(LogError,$"{Station}:Exception at QuarantineStation contructor :{ex}");
                    Report(GetEnvelopeBase($"Exception at QuarantineStation contructor :{ex}", MessageType.Exception));
                });
        }

        /// <summary>
        /// Builds the list sent to clients: one entry per SweepedPath, the one with the latest
        /// QuarantineDate. As a side effect it asks the engine to delete the other entries sharing
        /// a path with a listed one or, when there are none, the oldest entries beyond
        /// MaxQuarFiles. The returned set is built before those deletions.
        /// </summary>
        public HashSet<QuarFile> GetQuarantinedFiles()
        {
            FileLogger.Log(LogDebug,$"{Station}:GetQuarantinedFiles Start");
            HashSet<QuarFile> qList = null;
            // Retries every 100 ms until the set is built; if an exception comes after qList has
            // been assigned, the loop still exits with that set.
            while (qList == null)
            {
                FileLogger.Log(LogDebug, $"{Station}:GetQuarantinedFiles while");
                TryCatch.Exec(() =>
                {
                    // Grouping here is case-sensitive. Example: entry A quarantined earlier and
                    // entry B later, both at C:\a.exe, give just B.
                    qList = CloneQuarFiles().GroupBy(q => q.SweepedPath)
                        .Select(kv => kv.OrderByDescending(q => q.QuarantineDate).First()).ToHashSet();
                    FileLogger.Log(LogDebug, $"{Station}:GetQuarantinedFiles _quarFiles grouped by path");
                    // Looks up, ignoring case, every other entry that shares a path with a listed
                    // entry.
                    var dublicateItems = GetDublicateItemIds(qList.Select(q=>q.Id).ToList());
                    if (dublicateItems.Any())
                    {
                        FileLogger.Log(LogDebug, $"{Station}:GetQuarantinedFiles EngineTaskType.QuarantineDelete  duplicates");
                        EngineServer.StartTask(EngineTaskType.QuarantineDelete, string.Join(";", dublicateItems.ToArray()));
                        FileLogger.Log(LogDebug, $"{Station}:GetQuarantinedFiles EngineTaskType.QuarantineDelete  duplicates DONE");
                    }
                    else if (_quarFiles.Count > MaxQuarFiles)
                    {
                        FileLogger.Log(LogDebug, $"{Station}:GetQuarantinedFiles EngineTaskType.QuarantineDelete  toomany");
                        // Sorts the full snapshot newest first and skips the first MaxQuarFiles,
                        // leaving the oldest ids; 100005 entries yield 5 ids.
                        var totoDelete = CloneQuarFiles().OrderByDescending(q => q.QuarantineDate).Skip(MaxQuarFiles)
                            .Select(q => q.Id);
                        EngineServer.StartTask(EngineTaskType.QuarantineDelete, string.Join(";", totoDelete.ToArray()));
                        FileLogger.Log(LogDebug, $"{Station}:GetQuarantinedFiles EngineTaskType.QuarantineDelete toomany DONE");
                    }
                    FileLogger.Log(LogDebug, $"{Station}:GetQuarantinedFiles count : {qList.Count}");
                }, ex =>
                {
                    FileLogger.Log(LogError, $"{Station}:GetQuarantinedFiles failed will tray again ");
                    Task.Delay(100).Wait();
                });
            }
            return qList;
        }

        /// <summary>
        /// Disposing the station only disposes the background worker.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the worker whichever way it is called; clean is not checked.
        /// </summary>
        protected virtual void Dispose(bool clean)
        {   
            _bw.Dispose();
        }

        /// <summary>
        /// Re-delivers the envelope through EnvelopeRecieved on a pool thread after 500 ms, without
        /// blocking the caller.
        /// </summary>
        private void RetryEnvelope(Envelope envelope)
        {
            Task.Run(() =>
            {
                Task.Delay(500).Wait();
                EnvelopeRecieved(envelope);
            });
        }

        /// <summary>
        /// A list request is never queued: it is dropped when the station is not Ready or the
        /// worker is busy, unlike delete, restore, extract and add requests.
        /// </summary>
        private void StartRequested(Envelope envelope)
        {
            TryCatch.Exec(
                () =>
                {
                    FileLogger.Log(LogDebug,$"{Station}:StartRequested");
                    var action = new InnerAction() { Action = QuarAction.List};
                    // Any payload forces the next StopAndSendResponse to attach the list even if
                    // its count is unchanged.
                    if (!string.IsNullOrEmpty(envelope.SerializedData))
                    {
                        _quarFilesCount = -1;
                    }
                    if (GetStatus() != StationStatus.Ready)
                    {
                        Report(GetEnvelopeBase($"Can't start engine with status {GetStatus()}"));
                        FileLogger.Log(LogDebug,$"{Station}:Can't start engine with status {GetStatus()} ");
                        return;
                    }

                    if (_bw.IsBusy)
                    {
                        FileLogger.Log(LogDebug,$"{Station}:Can't start engine:_bw.IsBusy ");
                        return;
                    }
                    FileLogger.Log(LogDebug,$"{Station}:StartRequested will start backgroundWorker");
                    // Start engine
                    _bw.RunWorkerAsync(action);
                }, ex =>
                {
                    FileLogger.Log(LogError, $"{Station}:StartRequested error:{ex}");
                });
        }

        /// <summary>
        /// Only logs; the running action and queued ones continue.
        /// </summary>
        private void StopRequested(Envelope envelope)
        {
            FileLogger.Log(LogDebug,$"{Station}:StopRequested");
        }

        /// <summary>
        /// For each given id, finds every other quarantine id whose SweepedPath equals that item's
        /// path ignoring case. Example: ids [A], where A is at C:\App\x.exe and B at c:\app\x.exe,
        /// returns [B]. Ids missing from the set add nothing. An id is added once per given id that
        /// shares its path, so the result can repeat ids.
        /// </summary>
        private List<string> GetDublicateItemIds(List<string> ids)
        {
            FileLogger.Log(LogDebug, $"{Station}:GetDublicateItemIds start ");
            var dublicatedIds = new List<string>();
            if (!ids.Any())
            {
                FileLogger.Log(LogDebug, $"{Station}:GetDublicateItemIds profided ids list is empty");
                return dublicatedIds;
            }
            // An empty set triggers one request to the engine and a second check; only if it is
            // still empty does the method return no ids.
            if (_quarFiles.Count == 0)
            {
                FileLogger.Log(LogDebug, $"{Station}:GetDublicateItemIds start EngineTaskType.QuarantineAskForQuarantinedFiles");
                EngineServer.StartTask(EngineTaskType.QuarantineAskForQuarantinedFiles);
                FileLogger.Log(LogDebug, $"{Station}:GetDublicateItemIds start EngineTaskType.QuarantineAskForQuarantinedFiles FINISHED");
            }
            if (_quarFiles.Count == 0)
            {
                FileLogger.Log(LogDebug, $"{Station}:GetDublicateItemIds _quarFiles empty");
                return dublicatedIds;
            }

            // DistinctBy keeps the ToDictionary calls below from throwing on repeated ids.
            var quarFiles = CloneQuarFiles().DistinctBy(i => i.Id);
            // Keys are already lowercased by the GroupBy, so lookups must lowercase the path too.
            var mapByPath = quarFiles.GroupBy(q=>q.SweepedPath.ToLower()).ToDictionary(i => i.Key.ToLower(), j=>j.Select(k=>k.Id));
            var mapById = quarFiles.ToDictionary(i=>i.Id,j=>j);

            ids.ForEach(id =>
            {
                // A failure for one id is logged and the remaining ids are still processed.
                TryCatch.Exec(() =>
                {
                    var quarItem = mapById.ContainsKey(id) ? mapById[id]: null;
                    if (quarItem != null)
                    {
                        var path = quarItem.SweepedPath.ToLower();
                        if (mapByPath.ContainsKey(path))
                        {
                            // Compares ids ignoring case so the item itself is left out of its own
                            // duplicates.
                            dublicatedIds.AddRange(mapByPath[path].Where(i=>!i.Equals(quarItem.Id,StringComparison.InvariantCultureIgnoreCase)));
                        }
                    }
                }, e=> FileLogger.Log(LogError, $"{Station}:GetDublicateItemIds ForEach exception:{e}"));
            });

            FileLogger.Log(LogDebug, $"{Station}:GetDublicateItemIds dublicatedIds.count {dublicatedIds.Count}  done");

            return dublicatedIds;
        }
        /// <summary>
        /// When the station is not Ready it reports that and queues the action, which runs when a
        /// later worker run drains tasks; a busy worker also queues it.
        /// </summary>
        private void QuarantineDelete(Envelope envelope)
        {
            FileLogger.Log(LogDebug,$"{Station}:QuarantineDelete");
            var action = new InnerAction() { Action = QuarAction.Delete, IdList = envelope.GetData<List<string>>()};

            if (GetStatus() != StationStatus.Ready)
            {
                Report(GetEnvelopeBase($"Can't delete quarantined files when engine status {GetStatus()}"));
                FileLogger.Log(LogDebug,$"{Station}:Can't delete quarantined files when engine status {GetStatus()}  ");
                tasks.Enqueue(action);
                return;
            }
            if (_bw.IsBusy)
            {
                tasks.Enqueue(action);
                return;
            }

            _bw.RunWorkerAsync(action);
        }

        /// <summary>
        /// Same queue-or-run pattern as QuarantineDelete, with a Restore action.
        /// </summary>
        private void QuarantineRestore(Envelope envelope)
        {
            FileLogger.Log(LogDebug,$"{Station}:QuarantineRestore");
            var action = new InnerAction() { Action = QuarAction.Restore, IdList = envelope.GetData<List<string>>() };

            if (GetStatus() != StationStatus.Ready)
            {
                Report(GetEnvelopeBase($"Can't RESTORE quarantined files when engine status  {GetStatus()}"));
                FileLogger.Log(LogDebug,$"{Station}:Can't RESTORE quarantined files when engine status {GetStatus()}  ");
                tasks.Enqueue(action);
                return;
            }
            if (_bw.IsBusy)
            {
                tasks.Enqueue(action);
                return;
            }

            _bw.RunWorkerAsync(action);
        }

        /// <summary>
        /// DisinfectRequest becomes DeleteFiles and DisinfectStatusRequest becomes
        /// MoveToQuarantine. The payload is read before the envelope type is overwritten below.
        /// </summary>
        private void QuarantineAdd(Envelope envelope)
        {
            FileLogger.Log(LogDebug,$"{Station}:QuarantineAdd");
            var action = new InnerAction()
            {
                Action = envelope.Type == MessageType.DisinfectRequest ? QuarAction.DeleteFiles : QuarAction.MoveToQuarantine,
                DisinfectionRequest = envelope.GetData<DisinfectionRequest>()
            };

            // Forwards the envelope to the browsers station as a DisinfectRequest whatever its
            // original type, and before the status check, so that station gets it even when this
            // action is queued.
            envelope.Type = MessageType.DisinfectRequest;
            _browsersStation.EnvelopeRecieved(envelope);


            if (GetStatus() != StationStatus.Ready)
            {
                Report(GetEnvelopeBase($"{Station}: Can't move files to quarantine when engine status  {GetStatus()}"));
                tasks.Enqueue(action);
                return;
            }
            if (_bw.IsBusy)
            {
                tasks.Enqueue(action);
                return;
            }

            _bw.RunWorkerAsync(action);
        }

        /// <summary>
        /// IdsToExtarct is copied into IdList, and ExtractTo becomes the engine task's second
        /// parameter.
        /// </summary>
        private void QuarantineExtract(Envelope envelope)
        {
            FileLogger.Log(LogDebug,$"{Station}:QuarantineExtract");
            var data = envelope.GetData<QuarantineRequest>();
            var action = new InnerAction() { Action = QuarAction.Extract, IdList = data.IdsToExtarct.ToList() ,ExtractTo = data.ExtractTo};
            //Here we will check station state (Busy | ready)
            if (GetStatus() != StationStatus.Ready)
            {
                Report(GetEnvelopeBase($"Can't extract quarantined files when engine status  {GetStatus()}"));

                tasks.Enqueue(action);
                return;
            }
            if (_bw.IsBusy)
            {
                tasks.Enqueue(action);
                return;
            }

            _bw.RunWorkerAsync(action);
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can run LINQ over it while the callback
        /// keeps adding.
        /// </summary>
        private HashSet<QuarFile> CloneQuarFiles()
        {
            lock (_quarFilesLock)
            {
                return _quarFiles.Clone();
            }
        }

        private void ClearQuarFiles()
        {
            lock (_quarFilesLock)
            {
                _quarFiles.Clear();
            }
        }

        /// <summary>
        /// Receives one message per item; messages QuarFile.Parse returns null for are ignored, and
        /// HashSet.Add skips items equal to one already held.
        /// </summary>
        private void QuarFileRegistrator(string message)
        {
            var qFile = QuarFile.Parse(message);
            if (qFile == null)
            {
                return;
            }
            lock (_quarFilesLock)
            {
                _quarFiles.Add(qFile);
            }
        }

        /// <summary>
        /// Catches actions queued after the DoWork loop's last look at tasks; only one is dequeued
        /// here because the new run drains the rest.
        /// </summary>
        private void _bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!tasks.IsEmpty && tasks.TryDequeue(out var nextAction))
            {
                _bw.RunWorkerAsync(nextAction);
            }
        }

        private void _bw_DoWork(object sender, DoWorkEventArgs e)
        {
            TryCatch.Exec(
                // Start engine task
                () =>
                {
                    FileLogger.Log(LogDebug,$"{Station}:_bw_DoWork");
                    // While Busy, new delete, restore, extract and add requests go to the queue.
                    SetStatus(StationStatus.Busy);
                    var action = (InnerAction)e.Argument;
                    // Runs the first action, then keeps taking queued actions until the queue is
                    // empty.
                    do
                    {
                       // Every action other than List makes the final StopAndSendResponse attach
                       // the list.
                       if (action.Action != QuarAction.List)
                        {
                            _quarFilesCount = -1;
                        }
                        // Cleared at the start of each action, so later reads hold only what the
                        // engine reports afterwards.
                        ClearQuarFiles();
                        // Holds the engine's last result for the action; only the Restore branch
                        // logs it.
                        int taskResult = -999;
                        switch (action.Action)
                        {
                            case QuarAction.List:
                                ClearQuarFiles();
                               break;
                            case QuarAction.Delete:
                                // Because the set was just cleared, GetDublicateItemIds first asks
                                // the engine for its entries. It then appends every other id at
                                // the same path, so deleting one entry deletes all copies of that
                                // file.
                                action.IdList.AddRange(GetDublicateItemIds(action.IdList));
                                taskResult = EngineServer.StartTask<int>(new EngineTask
                                {
                                    Type = EngineTaskType.QuarantineDelete,
                                    Param0 = string.Join(";", action.IdList.ToArray()),
                                    Result0 = -888
                                });
                                ClearQuarFiles();
                               // Refills the set after the delete and reports the trimmed list to
                               // the client.
                               EngineServer.StartTask(EngineTaskType.QuarantineAskForQuarantinedFiles);
                                Report(GetEnvelopeBase(GetQuarantinedFiles()));
                                break;
                            case QuarAction.Restore:
                                // Other entries at the same path are deleted first, so only the
                                // requested entries remain for that file.
                                var dublicateItemIds = GetDublicateItemIds(action.IdList);
                                if (dublicateItemIds.Any())
                                {
                                  taskResult=  EngineServer.StartTask<int>(new EngineTask
                                  {
                                      Type = EngineTaskType.QuarantineDelete,
                                      Param0 = string.Join(";", dublicateItemIds.ToArray()),
                                      Result0 = -888
                                  });
                                }
                                // Creates each target's parent folder before restoring, using the
                                // set filled by GetDublicateItemIds; ids not found in it get no
                                // folder.
                                CreateFolders(action.IdList);
                                FileLogger.Log(LogError,$"requesting QuarantineRestore {string.Join(";", action.IdList.ToArray())}");
                                taskResult = EngineServer.StartTask<int>(new EngineTask
                                {
                                    Type = EngineTaskType.QuarantineRestore,
                                    Param0 = string.Join(";", action.IdList.ToArray()),
                                    Result0 = -888
                                });
                                FileLogger.Log(LogError,$"responed QuarantineRestore {taskResult}");

                                ClearQuarFiles();
                                EngineServer.StartTask(EngineTaskType.QuarantineAskForQuarantinedFiles);
                                Report(GetEnvelopeBase(GetQuarantinedFiles()));
                                break;
                            // Extract neither refreshes nor reports the list here; the stopped
                            // routine refreshes it.
                            case QuarAction.Extract:
                                taskResult =  EngineServer.StartTask<int>(new EngineTask
                                {
                                    Type = EngineTaskType.QuarantineExtract,
                                    Param0 = string.Join(";", action.IdList.ToArray()),
                                    Param1 = action.ExtractTo,
                                    Result0 = -888
                                });

                                break;
                            case QuarAction.DeleteFiles:
                                // Only unresolved quarantinable threats are handled; registry
                                // items have their key deleted, others have MainPath deleted
                                // directly.
                                action.DisinfectionRequest.Threats.Where(t=>t.Type.IsQuarantinableType() && !t.Resolved).ForEach(i =>
                                {
                                    if (i.Type == TypeType.Registry)
                                    {
                                        DesinfectRegistry(i);
                                    }
                                    else
                                    {
                                        TryCatch.Exec(() =>
                                        {
                                            var mainPath = i.MainPath;
                                            // A missing file counts as handled: QuarStatus
                                            // Quarantined lets SetDesinfectionStatuses mark it
                                            // Deleted.
                                            if (!File.Exists(mainPath))
                                            {
                                                i.QuarStatus = QuarStatus.Quarantined;
                                                return;
                                            }
                                            // If File.Delete throws, QuarStatus is not set here
                                            // and DeleteReboot handles the item instead.
                                            File.Delete(mainPath);
                                            i.QuarStatus = QuarStatus.Quarantined;
                                        }, ex => DeleteReboot(i));

                                    }
                                });
                                ClearQuarFiles();
                                // Every unresolved item with QuarStatus Quarantined becomes
                                // Deleted and resolved; NotExist items become NotFound.
                                SetDesinfectionStatuses(action.DisinfectionRequest.Threats,StatusType.Deleted);
                                // Writes the outcome into the stored last-scan history and reports
                                // that history.
                                UpdateLastScanHistory(action.DisinfectionRequest.Threats);

                                break;
                            case QuarAction.MoveToQuarantine:
                                // Counted only for the log line below; MoveToQuarantine does its
                                // own filtering.
                                var notReso = action.DisinfectionRequest.Threats.Where(t => !t.Resolved).ToList();
                                FileLogger.Log(LogDebug, $"{ Station }:MoveToQuarantine BEFORE NOT Resolved.Count =  {notReso.Count}");
                                var infections = action.DisinfectionRequest.Threats.Where(t => t.Type.IsQuarantinableType() && !t.Resolved).OrderByDescending(t=>t.Type).ToList();
                                FileLogger.Log(LogDebug,$"{Station}:MoveToQuarantine total {infections.Count}");

                                // Runs a second time only when threats remain unresolved; items
                                // resolved in the first pass are skipped by the second.
                                MoveToQuarantine(action.DisinfectionRequest.Threats);

                                notReso = action.DisinfectionRequest.Threats.Where(t => !t.Resolved).ToList();
                                if (notReso.Any())
                                {
                                    FileLogger.Log(LogDebug, $"{ Station }:MoveToQuarantine failed {notReso.Count} item,s to move to QUARANTINE  !!!Will Try one more time");
                                    MoveToQuarantine(action.DisinfectionRequest.Threats);
                                }

                                UpdateLastScanHistory(action.DisinfectionRequest.Threats);
                                notReso = action.DisinfectionRequest.Threats.Where(t => !t.Resolved).ToList();
                                FileLogger.Log(LogDebug, $"{Station}:MoveToQuarantine AFTER NOT Resolved.Count =  {notReso.Count}");

                                // Refreshes the set from the engine and reports the new list.
                                ClearQuarFiles();
                                EngineServer.StartTask(EngineTaskType.QuarantineAskForQuarantinedFiles);
                                Report(GetEnvelopeBase(GetQuarantinedFiles()));
                                break;
                        }
                        // Reset, so the loop ends unless another action is waiting in tasks.
                        action = null;
                        if (!tasks.IsEmpty)
                        {
                            tasks.TryDequeue(out action);
                        }
                    } while (action != null);
                },
                // Error handler
                ex =>
                {
                    // An exception ends the loop; actions still in tasks are left for
                    // _bw_RunWorkerCompleted.
                    FileLogger.Log(LogError,$"{Station}:Exception at _bw_DoWork :{ex}");
                    Report(GetEnvelopeBase($"{Station}:Exception at _bw_DoWork:{ex}", MessageType.Exception));
                },
                // Stopped routine
                () =>
                {
                    // Refreshes the set from the engine, so StopAndSendResponse reads current
                    // entries.
                    FileLogger.Log(LogDebug,$"{Station}:tasks list empty, exiting");
                    ClearQuarFiles();
                    EngineServer.StartTask(EngineTaskType.QuarantineAskForQuarantinedFiles);
                    FileLogger.Log(LogDebug,$"{Station}:setting status STOPPED");

                    StopAndSendResponse();
                    FileLogger.Log(LogDebug,$"{Station}:STOPPED");
                    
                });
        }

        /// <summary>
        /// Returns the station to Ready and attaches the list only when its count differs from the
        /// last one sent. Example: after a delete _quarFilesCount is -1, so a 12-item list is sent
        /// and 12 stored; a later plain List run with 12 items sets Ready without the list.
        /// </summary>
        private void StopAndSendResponse()
        {
            var currentQuque = GetQuarantinedFiles();
            if (_quarFilesCount == currentQuque.Count)
            {
                SetStatus(StationStatus.Ready);
                return;
            }
            _quarFilesCount = currentQuque.Count();
            SetStatus(StationStatus.Ready, currentQuque);
        }

        /// <summary>
        /// Processes unresolved quarantinable items in descending Type order, then calls
        /// SetDesinfectionStatuses on the whole sequence, so unresolved browser-type items are
        /// resolved too.
        /// </summary>
        private void MoveToQuarantine(IEnumerable<ScanedItem> scanedItems)
        {
            // Both values here are only used for logging.
            var notReso = scanedItems.Where(t => !t.Resolved).ToList();
            FileLogger.Log(LogDebug, $"{Station}:MoveToQuarantine BEFORE NOT Resolved.Count =  {notReso.Count}");
            var infections = scanedItems.Where(t => t.Type.IsQuarantinableType() && !t.Resolved).OrderByDescending(t=>t.Type).ToList();
            FileLogger.Log(LogDebug,$"{Station}:MoveToQuarantine total {infections.Count}");

            infections.ForEach(i =>
            {
                TryCatch.Exec(() =>
                {
                    FileLogger.Log(LogDebug,$"{Station}:MoveToQuarantine type:{i.Type} PAth: {i.Path} ");
                    switch (i.Type)
                    {
                        case TypeType.Registry:
                            DesinfectRegistry(i);
                            // Registry items return straight after DesinfectRegistry, skipping the
                            // SetDesinfectionStatus call below.
                            return;
                        default:
                            // An item with the same Type and MainPath (ignoring case) that is
                            // already resolved supplies its outcome, so one file goes to the
                            // engine only once. Resolved is read as the loop goes: for two threats
                            // in C:\a.exe, the first is quarantined and resolved, and the second
                            // copies its QuarStatus, Resolved and Status.
                            var sameParent = infections.FirstOrDefault(f => f.MainPath.Equals(i.MainPath, StringComparison.InvariantCultureIgnoreCase) && f.Type.Equals(i.Type) && f.Resolved);
                            if (sameParent != null)
                            {
                                FileLogger.Log(LogDebug,$"{Station}:MoveToQuarantine type:{i.Type} PAth: {i.Path} Same ParentFound RESOLVED ");
                                i.QuarStatus = sameParent.QuarStatus;
                                i.Resolved = sameParent.Resolved;
                                i.Status = sameParent.Status;
                            }
                            else
                            {
                                MoveToQuarantine(i);
                            }
                            break;
                    }
                    // Resolves the item when QuarStatus is Quarantined or NotExist; other outcomes
                    // leave it unresolved for the caller's second pass.
                    SetDesinfectionStatus(i, StatusType.Quarantined);
                },
                ex => FileLogger.Log(LogError,$"{Station}:MoveToQuarantine failed:{ex}"));
            });

            // Also resolves items whose QuarStatus was set to Quarantined without engine work.
            SetDesinfectionStatuses(scanedItems, StatusType.Quarantined);
        }

        /// <summary>
        /// Cleans a threat path for the engine and file checks: drops the "&lt;System&gt;=&gt;"
        /// prefix, strips invalid path characters, and cuts the extension at its first space.
        /// Example: "C:\x\app.exe -k" has extension ".exe -k", cut to ".exe", giving
        /// "C:\x\app.exe".
        /// </summary>
        private string SweepPath(string path)
        {
            try
            {
                path = path.Replace("<System>=>", "");
                // The bare marker is returned unchanged, with no further cleaning.
                if (path == "<System>") return "<System>";
                foreach (var invalidChar in Path.GetInvalidPathChars())
                {
                    path = path.Replace($"{invalidChar}", "");
                }

                var extention = Path.GetExtension(path).Split(' ')[0];
                return Path.ChangeExtension(path, extention);
            }
            catch (Exception e)
            {
                // The error is tracked and the path is returned as far as it was cleaned before
                // the exception.
                AppCenterHelper.TrackError(new ApplicationException("QuarantineStation.SweepPath failed to Sweep:" + path, e));
                return path;
            }
        }

        /// <summary>
        /// Asks the engine to quarantine the path under threatName; any status other than
        /// Quarantined triggers one more try with the swept path, and that second result is
        /// returned whatever it is.
        /// </summary>
        private QuarStatus CallEngineQuarantine(string path, string threatName)
        {
            var status = EngineServer.StartTask<QuarStatus>(new EngineTask
            {
                Type = EngineTaskType.QuarantineAdd, Param0 = path, Param1 = threatName, Result0 = QuarStatus.Quarantined
            });
            FileLogger.Log(LogDebug,$"{Station}. CallEngineQuarantine status:{status} for {path} ");
            if (status != QuarStatus.Quarantined)
            {
                var sweepedPath = SweepPath(path);
                FileLogger.Log(LogDebug,$"{Station}. CallEngineQuarantine {path} => {status} will try sweepedPath {sweepedPath}");
                status = EngineServer.StartTask<QuarStatus>(new EngineTask
                {
                    Type = EngineTaskType.QuarantineAdd, Param0 = sweepedPath, Param1 = threatName, Result0 = QuarStatus.Quarantined
                });
            }

            return status;
        }

        /// <summary>
        /// Quarantines one file and falls back to deleting it; noKill limits the kill-and-retry
        /// path to one extra attempt.
        /// </summary>
        private void MoveToQuarantine(ScanedItem scanedItem, bool noKill = false)
        {
            // Checks both the raw and the swept path; when neither exists, the item is marked
            // Quarantined without engine work, and the caller's status step resolves it.
            if (File.Exists(scanedItem.MainPath) || File.Exists(SweepPath(scanedItem.MainPath)))
            {
                // Passes the raw MainPath; CallEngineQuarantine retries with the swept path on its
                // own.
                scanedItem.QuarStatus = CallEngineQuarantine(scanedItem.MainPath, scanedItem.ThreatName);
                FileLogger.Log(LogDebug,$"{ Station }:MoveToQuarantine type:{scanedItem.Type} PAth: {scanedItem.Path} -> moving MainPath toQuar {scanedItem.MainPath}! -> {scanedItem.QuarStatus}");
                if (scanedItem.QuarStatus != QuarStatus.Quarantined)
                {
                    // When the engine fails, the file is deleted directly, using the swept path if
                    // the raw one no longer exists.
                    TryCatch.Exec(() =>
                        {
                            var fName = scanedItem.MainPath;
                            if (!File.Exists(scanedItem.MainPath))
                            {
                                fName = SweepPath(scanedItem.MainPath);
                            }
                            
                            FileLogger.Log(LogDebug,$"{Station}:MoveToQuarantine will File.Delete {fName}! ");
                            try
                            {
                                File.Delete(fName);
                            }
                            catch (Exception deleteEx)
                            {
                                FileLogger.Log(LogDebug,$"{ Station }::MoveToQuarantine FAILED File.Delete {scanedItem.MainPath}   {deleteEx}");

                                // On the retry noKill is true, so a second delete failure just
                                // returns, leaving the item unresolved with the engine's status.
                                if (noKill) return;
                                KillLockingProcess(scanedItem);
                                MoveToQuarantine(scanedItem,true);
                                return;
                            }
                            FileLogger.Log(LogDebug,$"{ Station }:MoveToQuarantine sucess File.Delete {fName}! ");
                            // A direct delete resolves the item as Deleted while QuarStatus keeps
                            // the engine's non-Quarantined value.
                            scanedItem.Status = StatusType.Deleted;
                            scanedItem.Resolved = true;
                        });
                }
                else
                {
                    FileLogger.Log(LogDebug,$"{Station}:MoveToQuarantine type:{scanedItem.Type} PAth: {scanedItem.Path} SEtting resolved = true");
                    scanedItem.Resolved = true;
                }
            }
            else
            {
                // Not marked resolved here; SetDesinfectionStatus resolves it later because of
                // this status.
                scanedItem.QuarStatus = QuarStatus.Quarantined;
                FileLogger.Log(LogDebug,$"{Station}:MoveToQuarantine  PAth: {scanedItem.Path} -> quarantined already");
            }
        }

        /// <summary>
        /// Tries the raw path first and the swept path only when KillLocker returns false for the
        /// raw one.
        /// </summary>
        private void KillLockingProcess(ScanedItem scanedItem)
        {
            if (!FileUtil.KillLocker(scanedItem.MainPath))
            {
                FileUtil.KillLocker(SweepPath(scanedItem.MainPath));
            }

        }

        /// <summary>
        /// Deletes the item's registry key; success marks it Deleted and resolved, failure sets
        /// QuarStatus Failed and leaves it unresolved. Non-registry items are only logged.
        /// </summary>
        private void DesinfectRegistry(ScanedItem scanedItem)
        {
            if (scanedItem.Type != TypeType.Registry)
            {
                FileLogger.Log(LogDebug,$"{Station}:DesinfectRegistry NOT Registry Type!!! {scanedItem.RegistryPath} key:{scanedItem.RegistryKey}");
                return;
            }
            FileLogger.Log(LogDebug,$"{Station}:DesinfectRegistry {scanedItem.RegistryPath} key:{scanedItem.RegistryKey}");
            if (RegistryHelper.DeleteRegistryKey(scanedItem.RegistryPath, scanedItem.RegistryKey))
            {
                FileLogger.Log(LogDebug,$"{Station}:DesinfectRegistry Sucess!!! {scanedItem.RegistryPath} key:{scanedItem.RegistryKey}");
                scanedItem.Status = StatusType.Deleted;
                scanedItem.Resolved = true;
            }
            else
            {
                scanedItem.QuarStatus = QuarStatus.Failed;
                FileLogger.Log(LogDebug,$"{Station}:DesinfectRegistry Failed!!! {scanedItem.RegistryPath} key:{scanedItem.RegistryKey}");
            }
        }

        /// <summary>
        /// Fallback for a file whose direct delete threw: quarantines it through the engine,
        /// refreshes the list, and deletes the newest quarantine entry, treating it as the one just
        /// added.
        /// </summary>
        private void DeleteReboot(ScanedItem scanedItem)
        {
            TryCatch.Exec(() =>
            {
                ClearQuarFiles();
                if (File.Exists(scanedItem.MainPath))
                {
                    scanedItem.QuarStatus = CallEngineQuarantine(scanedItem.MainPath, scanedItem.ThreatName);
                }
                else
                {
                    // A missing file gets NotExist, and no quarantine entry is deleted.
                    scanedItem.QuarStatus = QuarStatus.NotExist;
                }

                EngineServer.StartTask(EngineTaskType.QuarantineAskForQuarantinedFiles);
                // OrderBy then LastOrDefault picks the entry with the latest date, or null when
                // the set is empty.
                var quarFile = CloneQuarFiles().OrderBy(q => q.QuarantineDate).LastOrDefault();
                if (quarFile != null && scanedItem.QuarStatus == QuarStatus.Quarantined)
                {
                    EngineServer.StartTask(EngineTaskType.QuarantineDelete, quarFile.Id);
                }
            });
        }

       

        /// <summary>
        /// Only unresolved items are touched; resolved ones keep their status.
        /// </summary>
        private void SetDesinfectionStatuses(IEnumerable<ScanedItem> scanedItems, StatusType statusType)
        {
            FileLogger.Log(LogDebug,$"{Station}:SetDesinfectionStatuses START");
            scanedItems.Where(t=>!t.Resolved).ForEach(t=>SetDesinfectionStatus(t,statusType));
            FileLogger.Log(LogDebug,$"{Station}:SetDesinfectionStatuses END");
        }

        /// <summary>
        /// Browser types always resolve, AcrobatCache as Deleted and the rest as Kept.
        /// Quarantinable types resolve only when QuarStatus is Quarantined (to statusType) or
        /// NotExist (to DeletionPostponed when quarantining, otherwise NotFound). Any other item is
        /// left as it was.
        /// </summary>
        private void SetDesinfectionStatus(ScanedItem scanedItem, StatusType statusType)
        {
            FileLogger.Log(LogDebug,$"{Station}:SetDesinfectionStatus type:{scanedItem.Type} PAth: {scanedItem.Path} before  status:{scanedItem.Status}  Resolved:{scanedItem.Resolved}");
            if (scanedItem.Type.IsBrowserType())
            {
                scanedItem.Status = scanedItem.Type == TypeType.AcrobatCache? StatusType.Deleted : StatusType.Kept;
                scanedItem.Resolved = true;
            }
            else if (scanedItem.Type.IsQuarantinableType())
            {
                if (scanedItem.QuarStatus == QuarStatus.Quarantined)
                {
                    scanedItem.Status = statusType;
                    scanedItem.Resolved = true;
                }
                else if (scanedItem.QuarStatus == QuarStatus.NotExist)
                {
                    scanedItem.Status = statusType == StatusType.Quarantined ? StatusType.DeletionPostponed : StatusType.NotFound;
                    scanedItem.Resolved = true;
                }
            }
            FileLogger.Log(LogDebug,$"{Station}:SetDesinfectionStatus type:{scanedItem.Type} PAth: {scanedItem.Path} after status:{scanedItem.Status}  Resolved:{scanedItem.Resolved}");
        }

        /// <summary>
        /// Copies each item's Status, Resolved and QuarStatus into the matching stored last-scan
        /// threat, saves the history, and reports the reloaded history as a ScanDataResponse. Items
        /// with no match are logged and skipped.
        /// </summary>
        private void UpdateLastScanHistory(List<ScanedItem> scanedItems)
        {
            var history = DbClient.Instance.GetHistory();
            scanedItems.ForEach(c =>
            {
                var item = history.ThreatsOnLastScan.FirstOrDefault(h => h.IsEqual(c));
                if (item != null)
                {
                    item.Status = c.Status;
                    item.Resolved = c.Resolved;
                    item.QuarStatus = c.QuarStatus;
                }
                else
                {
                    FileLogger.Log(LogDebug,$"{Station}:UpdateLastScanHistory CANT find scanItem  {c.Path}");
                }
            });
            DbClient.Instance.UpdateHistory(history);
            var envelope = GetEnvelopeBase(DbClient.Instance.GetHistory(), MessageType.ScanDataResponse);
            // Sent as if from the Service station rather than from this one.
            envelope.Sender = Station.Service;
            Report(envelope);
        }

        /// <summary>
        /// Creates the parent directory of each restore target's SweepedPath, with retries. Ids
        /// absent from the snapshot are skipped, and a failure after the retries is only tracked,
        /// so the restore still runs.
        /// </summary>
        private void CreateFolders(List<string> ids)
        {
            var quarFiles = CloneQuarFiles();
            ids.ForEach(id =>
            {
                var quar = quarFiles.FirstOrDefault(q => q.Id == id);
                if (quar != null)
                {
                    string folder = string.Empty;
                    Retryer.Retry(() =>
                    {
                        folder = Path.GetDirectoryName(quar.SweepedPath);
                        Directory.CreateDirectory(folder);
                    } , ex =>
                    {
                        AppCenterHelper.TrackError("QuarantineStation.CreateFolders failed(with retrys) for " + quar.Path + " => " + quar.SweepedPath,ex);
                    });
                }
            });
        }
        /// <summary>
        /// Kinds of work the worker runs; MoveToQuarantine and DeleteFiles come from disinfect
        /// requests, the others from list, delete, restore and extract requests.
        /// </summary>
        private enum QuarAction
        {
            List,
            Delete,
            Restore,
            Extract,
            MoveToQuarantine,
            DeleteFiles
        }

        /// <summary>
        /// One unit of work, passed to the worker or queued; which properties are set depends on
        /// Action: IdList for Delete, Restore and Extract, ExtractTo for Extract,
        /// DisinfectionRequest for the disinfect actions.
        /// </summary>
        private class InnerAction
        {
            public QuarAction Action { get; set; }
            /// <summary>
            /// For Delete, duplicate ids are appended to this list in place before it is sent to
            /// the engine.
            /// </summary>
            public List<string> IdList { get; set; }
            public List<QuarFile> MoveToQuarList { get; set; }
            public string ExtractTo { get; set; }
            public DisinfectionRequest DisinfectionRequest { get; set; }
        }
    }
}
