/*
 * Runs a duplicate-file search as a station driven by start, stop and remove messages. A start
 * request resets state, sets the status to Working and launches a background worker that counts
 * the requested paths and then collects their files. Meanwhile a 200 ms one-shot timer reports
 * collection progress as up to 20 percent. Once the worker is no longer busy, the timer handler
 * groups the files by size and hashes each multi-file group on background tasks. Group by group,
 * it keeps the files whose hashes match, while a parallel loop reports the remaining 80 percent;
 * the matches are reported before the status returns to Waiting. A stop request sets the status to
 * Stoping and raises the shared _stop flag, which the collection step and the grouping loop check;
 * the status change ends the progress loop.
 */
using ElreRo.Common;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Requests;
using ElreRo.Common.Comunication.Response;
using ElreRo.Common.Entities;
using ElreRo.Common.Extensions;
using ElreRo.Hub.FileCounter;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace ElreRo.Hub.Stations
{
    public class DuplicateFinderStation : BaseStation
    {
        #region Variables
        private BackgroundWorker _bw;
        private System.Timers.Timer _timer;
        private ElreRo.Hub.FileCounter.FileCounter _duplicatesFinder;
        private BackgroundFileCounter _fileCounter;
        /// <summary>
        /// Used as a concurrent set: only the keys matter, the byte values are always 0, and TryAdd
        /// skips a file already present.
        /// </summary>
        private ConcurrentDictionary<CcFile, byte> _duplicates;
        /// <summary>
        /// Collection progress from 0 to 20, written by the timer handler and added to the search
        /// progress in ParseResults.
        /// </summary>
        private float _progress;
        /// <summary>
        /// Raised by StopRequested and read by the worker and ParseResults; StartRequested clears
        /// it for each run.
        /// </summary>
        private bool _stop;
        #endregion


        public DuplicateFinderStation()
        {
            FileLogger.Log(LogDebug, "DuplicateFinderStation contructor");
            TryCatch.Exec(() =>
            {
                Station = Station.Duplicates;
                _duplicates = new ConcurrentDictionary<CcFile, byte>();
                _actionMap = new Dictionary<MessageType, Action<Envelope>>();
                // Only these three message types are routed; each handler receives the whole
                // incoming envelope.
                _actionMap.Add(MessageType.StartRequest, StartRequested);
                _actionMap.Add(MessageType.StopRequest, StopRequested);
                _actionMap.Add(MessageType.RemoveRequest, RemoveRequested);

                _bw = new BackgroundWorker();
                _bw.DoWork += _bw_DoWork;
                _bw.RunWorkerCompleted += _bw_RunWorkerCompleted;
                _duplicatesFinder = new ElreRo.Hub.FileCounter.FileCounter();
                _fileCounter = new BackgroundFileCounter();
                _timer = new System.Timers.Timer();
                _timer.Interval = 200;
                _timer.Elapsed += timer_Elapsed;
                // With AutoReset off each tick is one-shot, so the timer keeps running only
                // because the handler restarts it while the worker is busy, and ticks never
                // overlap.
                _timer.AutoReset = false;
            }, (ex) =>
            {
                FileLogger.Log(LogError ,  $"Exception at DuplicateFinderStation contructor :{ex}");
            });
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TryCatch.Exec(() =>
            {
                float total = _fileCounter.GetFileCount();
                float done = _duplicatesFinder.getFileCount();
                // A total of 0 yields 0 instead of dividing. Example: 500 counted and 250
                // collected gives 50, scaled below to 10, so collection fills at most the first 20
                // percent.
                _progress = total == 0 ? 0 : (done * 100 / total);
                _progress = _progress * 0.2f;
                Envelope responseEnvelope = GetEnvelopeBase(new DuplicatesResponse()
                {
                    Progress = _progress,
                    CurrentFile =  _duplicatesFinder.GetCurrentFile()
                });
                responseEnvelope.Type = MessageType.OperationProgress;
                responseEnvelope.Text = $"{done}/{total} _progress:{_progress:f5} ";
                Report(responseEnvelope);
            }, null,()=> {
                // While the worker is still collecting, rearm the timer and wait; once it is done,
                // this tick runs the whole search on the timer thread and no further ticks follow.
                if (_bw.IsBusy)
                {
                    _timer.Start();
                    return;
                }
                // ParseResults runs while the status is still Working unless a stop came, which
                // keeps ReportProgress looping; setting Stoping next ends that loop.
                ParseResults();        
                SetStatus(StationStatus.Stoping);
                Report(GetEnvelopeBase(_duplicates.Keys.ToHashSet()));
                // The pause sits between Stoping and Waiting, so a start request in that window is
                // rejected.
                Task.Delay(1000).Wait();
                FileLogger.Log(LogDebug ,$"{Station}: status {GetStatus()} to Stoped");
                SetStatus(StationStatus.Waiting);
                FileLogger.Log(LogDebug , "Stoped");
            });
        }

        /// <summary>
        /// Lazy iterator: each enumeration re-reads the collected files and regroups them, so every
        /// caller that walks the result runs this method again.
        /// </summary>
        private IEnumerable<GroupedFiles> GetGroupedFiles()
        {
            DateTime startTime = DateTime.Now;
            var files = _duplicatesFinder.GetFiles();
            DateTime collectedTime = DateTime.Now;
            // Files in special folders are skipped, and a size held by only one file cannot have a
            // duplicate, so those groups are dropped; the rest are sorted by ascending file count.
            var sizeGrouped = files.Where(f=>!f.FileInSpecialFolder()).GroupBy(f => f.FileSize).Where(g=> g.Count() >1).Select(g => new GroupedFiles()
            {
                Files = g.ToHashSet(),
                Size = g.First().FileSize
            }).OrderBy(o=> o.FilesCount).ToList();
            DateTime groupedTime = DateTime.Now;

            // Yields alternately from both ends: counts 2,3,5,9 come out as 2,9,3,5; for 2,3,5 the
            // last pass takes 3 and LastOrDefault then finds nothing.
            while (sizeGrouped.Any())
            {
                var item = sizeGrouped.FirstOrDefault();
                if(item != null)
                {
                    yield return item;
                    sizeGrouped.Remove(item);
                }
                item = sizeGrouped.LastOrDefault();
                if(item != null)
                {
                    yield return item;
                    sizeGrouped.Remove(item);
                }
            }
            DateTime completeTime = DateTime.Now;
            FileLogger.Log(LogDebug , $"GetGroupedFiles:{(collectedTime - startTime).TotalMilliseconds}   {(groupedTime - collectedTime).TotalMilliseconds} {(completeTime - groupedTime).TotalMilliseconds}");

        }

        

        /// <summary>
        /// Once a second, until _stop is raised or every grouped file has a hash, counts hashed and
        /// unhashed files, marks groups whose files all have hashes, and logs the totals with the
        /// change since the previous pass.
        /// </summary>
        private void DebugShowHashProgress(IEnumerable<GroupedFiles> groupedFiles)
        {
            long gAll = 0;
            long fAll = _duplicatesFinder.GetFiles().Where(f => !f.FileInSpecialFolder()).Count();
            while (!_stop)
            {
                long fTotal = 0;
                long gHaveHash = 0;
                long gNoHash = 0;
                long readIndexes = 0;
                foreach (var groupe in groupedFiles)
                {
                    long gHasHash = 0;
                    long gHasNoHash = 0;
                    groupe.Files.ForEach(f => { gHasHash = gHasHash + (f.HasHash() ?  1 : 0); gHasNoHash += f.HasHash() ? 0 : 1; });
                    gHaveHash += gHasHash;
                    gNoHash += gHasNoHash;
                    fTotal += groupe.FilesCount;
                    groupe.HashesGenerated = gHasNoHash == 0;
                    readIndexes = readIndexes + (gHasNoHash == 0 ? 1 : 0);
                }
                FileLogger.Log(LogDebug ,$"{Station}: no hash  {gNoHash}/{fTotal}   with hash {gHaveHash}/{fTotal}  speed {gHaveHash - gAll}  progress {readIndexes}/{fAll}    {100*readIndexes /fAll}% ");
                gAll = gHaveHash;
                if (gHaveHash == fTotal)
                    return;

                Task.Delay(1000).Wait();
            }

            FileLogger.Log(LogDebug , "roportTask STOPPED");
        }

        /// <summary>
        /// Starts hash generation for every file of one group, keeping at most six requests in
        /// flight: when a sixth is added it waits for any to finish, then drops the completed ones.
        /// </summary>
        private void AskForHashes(GroupedFiles groupedFiles)
        {
            TryCatch.Exec(() =>
            {
                List<Task> listOfGenTasks = new List<Task>();
                groupedFiles.Files.ForEach(g =>
                {
                    listOfGenTasks.Add(g.AskGenerateHash());
                    if (listOfGenTasks.Count() > 5)
                        Task.WhenAny(listOfGenTasks).GetAwaiter().GetResult();

                    listOfGenTasks.Where(t => t.IsCompleted).ToList().ForEach(t => listOfGenTasks.Remove(t));
                });
                // Blocks until the group's remaining requests finish; an exception is logged.
                Task.WhenAll(listOfGenTasks).GetAwaiter().GetResult();
                listOfGenTasks.Where(t => t.IsCompleted).ToList().ForEach(t => listOfGenTasks.Remove(t));
            }, (ex) =>
            {
                FileLogger.Log(LogError ,$"{Station}:AskForHashes Error {ex}");
            });
        }

        /// <summary>
        /// Each group gets its own task, but the list holds only that task when WhenAny runs, so
        /// WhenAny waits for that group to finish and groups are hashed one after another.
        /// </summary>
        private void RequestHashes(IEnumerable<GroupedFiles> groupedFiles)
        {
            TryCatch.Exec(() =>
            {
                List<Task> listOfGenTasks = new List<Task>();
                foreach (var groupe in groupedFiles)
                {
                    listOfGenTasks.Add(Task.Factory.StartNew(() => AskForHashes(groupe)));
                    Task.WhenAny(listOfGenTasks).GetAwaiter().GetResult();
                    listOfGenTasks.Where(t => t.IsCompleted).ToList().ForEach(t => listOfGenTasks.Remove(t));
                }

                FileLogger.Log(LogDebug ,"Files hash generated");
            }, (ex) =>
            {
                FileLogger.Log(LogError ,$"{Station}:RequestHashes Error {ex}");
            });
        }

        /// <summary>
        /// Runs on its own task for as long as the status is Working, resending the shared response
        /// every 250 ms and rotating CurrentFile through the current group's paths.
        /// </summary>
        private void ReportProgress(DuplicatesResponse duplicatesResponse, List<string> currentGroupFiles)
        {
            int lastIndex = -1;
            int lastHashCode = 0;
            while (GetStatus() == StationStatus.Working)
            {
                // Pairs with the lock in ParseResults so the list is never read while it is being
                // replaced.
                lock (currentGroupFiles)
                {
                    // A file is in one size group only, so the group's first path tells the groups apart.
                    int hashCode = (currentGroupFiles.FirstOrDefault() ?? "").GetHashCode();
                    // Same group as the last tick: step cyclically, so for paths a,b,c later ticks
                    // show a, b, c, a. On the tick that sees a new group the index resets to -1
                    // and CurrentFile keeps the value ParseResults set.
                    if (lastHashCode == hashCode)
                    {
                        lastIndex++;
                        if(lastIndex >= currentGroupFiles.Count)
                            lastIndex = 0;
                        // Matters for an empty list: the index wraps to 0, which is not below a
                        // count of 0, so CurrentFile is left alone.
                        if (lastIndex < currentGroupFiles.Count)
                            duplicatesResponse.CurrentFile = currentGroupFiles[lastIndex];
                    }
                    else
                    {
                        lastIndex = -1;
                        lastHashCode = hashCode;
                    }
                }
                FileLogger.Log(LogDebug ,$"{duplicatesResponse.Progress}%   {duplicatesResponse.CurrentFile} ");
                Envelope envelope = GetEnvelopeBase(duplicatesResponse);
                envelope.Type = MessageType.OperationProgress;
                Report(envelope);
                Task.Delay(250).Wait();
            }
        }

        /// <summary>
        /// Search phase, run after collection; returns at once if a stop already came.
        /// </summary>
        private void ParseResults()
        {
            TryCatch.Exec(() =>
            {
                if (_stop)
                    return;
                FileLogger.Log(LogDebug ,"Files grouping by size");
                var groupedFiles = GetGroupedFiles();

                FileLogger.Log(LogDebug ,"Files grouped by size");

                int totalFiles = _duplicatesFinder.GetFiles().Where(f => !f.FileInSpecialFolder()).Count();

                FileLogger.Log(LogDebug ,"Files grouped by size!!!!!!!!!!!!!!!!!!!!!!");

                Task debugTask = Task.Factory.StartNew(() => { });
                // Hashing walks its own enumeration of the groups in parallel with the comparison
                // loop below.
                Task hashTask = Task.Factory.StartNew(() => RequestHashes(groupedFiles));

                DuplicatesResponse duplicatesResponse = new DuplicatesResponse()
                {
                    Progress = 0f
                };
                // Paths of the group being compared, shared with ReportProgress under a lock.
                List<string> currentGroupFiles = new List<string>();
                Task progressTask = Task.Factory.StartNew(() => ReportProgress(duplicatesResponse, currentGroupFiles));
                List<Task> tasks = new List<Task>();

                long currentFileIndex = 0;
                foreach (var groupe in groupedFiles)
                {
                    if (_stop)
                        break;
                    lock (currentGroupFiles)
                    {
                        currentGroupFiles.Clear();
                        currentGroupFiles.AddRange(groupe.Files.Select(f => f.FullPath));
                    }
                    var duplicates = GetDuplicates(groupe);
                    if (duplicates.Any())
                    {
                        // Matches from different groups collect into the shared set; a file
                        // already there is not added twice.
                        duplicates.ForEach(d => _duplicates.TryAdd(d, 0));
                    }

                    // Only files of processed groups count here, while totalFiles counts every
                    // non-special file, so files with unique sizes never advance it.
                    currentFileIndex += groupe.FilesCount;
                    duplicatesResponse.CurrentFile = groupe.Files.First().FullPath;
                    // Example: 1000 files with 250 processed gives 25 by integer division, 20
                    // search points, plus up to 20 from collection.
                    long Percent = (100 * currentFileIndex) / totalFiles;
                    float searchProgress = 0.8f * Percent;
                    duplicatesResponse.Progress = searchProgress + _progress;
                }

                Task.WhenAll(tasks);
                // _stop is raised only while debugTask is awaited and cleared afterward, so it
                // does not carry into the next run.
                _stop = true;
                Task.WaitAny(debugTask);
                _stop = false;

            }, (ex) =>
            {
                FileLogger.Log(LogError , $"{Station}:ParseResults Error {ex}");
            });
        }

        /// <summary>
        /// Within one size group, files sharing a hash form a match. Example: a, b, c of equal size
        /// with hashes X, X, Y give one result, for a and b.
        /// </summary>
        private HashSet<CcFile> GetDuplicates(GroupedFiles groupedFiles)
        {
            HashSet<CcFile> files = new HashSet<CcFile>();
            var duplicateHashesGroup = groupedFiles.Files.GroupBy(f => f.Hash).Where(g => g.Count() >1);
            foreach(var group in duplicateHashesGroup)
            {
                var dupliFile = CreateDuplicateAvFile(group.ToHashSet());
                if(dupliFile != null)
                    files.Add(dupliFile);
            }
            return files;
        }


        /// <summary>
        /// Accepted only from Waiting, so a running search or its closing pause cannot be
        /// restarted. Fresh counters keep counts from one run out of the next. The timer is started
        /// first, but RunWorkerAsync follows at once, so IsBusy is already true at the first tick.
        /// </summary>
        private void StartRequested(Envelope envelope)
        {
            if (GetStatus() != StationStatus.Waiting)
            {
                Report(GetEnvelopeBase($"Can't start engine with status {GetStatus()}", MessageType.Error));
                return;
            }
            _fileCounter = new BackgroundFileCounter();
            _duplicatesFinder = new ElreRo.Hub.FileCounter.FileCounter();
            _stop = false;
            _duplicates.Clear();
            SetStatus(StationStatus.Working);
            _timer.Start();
            _bw.RunWorkerAsync(envelope.GetData<DuplicatesRequest>());
            FileLogger.Log(LogDebug ,"Start");

        }
        private void StopRequested(Envelope envelope)
        {
            // Ignored unless Working; the worker skips collection if this lands during its pause,
            // and ParseResults returns or breaks on _stop.
            if (!GetStatus().Equals(StationStatus.Working))
                return;
            SetStatus(StationStatus.Stoping);
            _duplicatesFinder.Stop();
            _stop = true;
        }

        /// <summary>
        /// Deletes each requested path on its own: a failure is logged and that path is left out of
        /// RemovedPaths, so the reply lists only deleted paths. The station status is not checked.
        /// </summary>
        private void RemoveRequested(Envelope envelope)
        {
            FileLogger.Log(LogDebug , $"{Station}:RemoveRequested");

            var request = envelope.GetData<DuplicatesRequest>();
            var response = new DuplicatesResponse();
            response.RemovedPaths = new HashSet<string>();
            FileLogger.Log(LogDebug , $"{Station}:RemoveRequested {String.Join(Environment.NewLine ,request.Paths)}");
            foreach(string file in request.Paths)
            {
                TryCatch.Exec(() =>
                {
                    file.DeleteFile();
                    response.RemovedPaths.Add(file);
                }, (ex) =>
                {
                    FileLogger.Log(LogError , $"{Station}:Remove failed  {file}.{ex}");
                });
            }
            FileLogger.Log(LogDebug , $"{Station}:RemoveRequested Finished, removedPAths:{String.Join(Environment.NewLine , response.RemovedPaths)}");
            Report(GetEnvelopeBase(response, MessageType.RemoveResponse));

        }

        private void _bw_DoWork(object sender, DoWorkEventArgs e)
        {
            DuplicatesRequest request = (DuplicatesRequest)e.Argument;
            // Counting runs first so the timer has a total; the 3 s pause lets a stop skip
            // collection entirely.
            _fileCounter.Count(request.Paths.ToList());
            Task.Delay(3000).Wait();
            if (!_stop)
                _duplicatesFinder.GetAllFiles(request.Paths);

            FileLogger.Log(LogDebug , $"{Station}:Files collected");
        }
        /// <summary>
        /// BackgroundWorker delivers an exception from DoWork here through e.Error; it is logged
        /// and sent as an Error message, while the timer still proceeds once IsBusy is false.
        /// </summary>
        private void _bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                FileLogger.Log(LogError, $"{Station}:Exception at _bw_DoWork :{e.Error}");
                Report(GetEnvelopeBase($"Exception at _bw_DoWork:{e.Error}", MessageType.Error));
            }
        }

        /// <summary>
        /// Returns a clone of the earliest-created file whose Duplicates set holds every file of
        /// the hash group, the original included; empty or null input gives null.
        /// </summary>
        private CcFile CreateDuplicateAvFile(IEnumerable<CcFile> files)
        {
            if (files == null || !files.Any())
                return null;
            CcFile original = FindOriginal(files);
            if (original == null)
                return null;

            var dupliFile = original.Clone();
            dupliFile.Duplicates = files.OrderBy(f => f.CreationTime).ToHashSet();

            return dupliFile;
        }

        /// <summary>
        /// Earliest CreationTime wins; OrderBy is stable, so among ties the first file in input
        /// order is chosen.
        /// </summary>
        private CcFile FindOriginal(IEnumerable<CcFile> files)
        {
            if (files == null || !files.Any())
                return null;
            return files.OrderBy(f => f.CreationTime).First();
        }

        #region IDisposable Support

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the worker and timer whatever the flag says.
        /// </summary>
        protected virtual void Dispose(bool clean)
        {
            _bw.Dispose();
            _timer.Dispose();
        }
        #endregion

        /// <summary>
        /// One size bucket; FilesCount is 0 when Files is null, and DebugShowHashProgress sets
        /// HashesGenerated once every file in it has a hash.
        /// </summary>
        private class GroupedFiles
        {
            public long Size { get; set; }
            public HashSet<CcFile> Files { get; set; }
            public long FilesCount
            {
                get
                {
                    return Files?.Count ?? 0;
                }
            }

            public bool HashesGenerated { get; set; }
            public bool DuplicatesHandled { get; set; }
        }
    }
}
