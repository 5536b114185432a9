/*
 * Runs the update station: on a start message it checks several gates and then runs an update on a
 * BackgroundWorker, while a one-shot timer repeatedly polls the engine for download progress and
 * reports a smoothed speed. The worker steps the engine through setting update type and path and
 * updating definitions, refreshing other data on a parallel task, and turns the engine's integer
 * result into a final status message. The worker, the timer and the message handlers share the
 * stop flag, the installing flag and the progress queue. The timer is started by StartRequested
 * and keeps restarting itself only while the worker is busy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElreRo.Common;
using ElreRo.Common.CCDB;
using ElreRo.Common.Comunication;
using ElreRo.Common.Comunication.Enums;
using ElreRo.Common.Comunication.Response;
using ElreRo.Common.Database;
using ElreRo.Common.Entities;
using ElreRo.Common.Extensions;
using ElreRo.Common.Helpers;
using ElreRo.Hub.Comunication;
using ElreRo.Hub.EngineGate;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System.Timers;

namespace ElreRo.Hub.Stations
{
   public class UpdateStation : BaseStation, IDisposable
   {
      /// <summary>
      /// Set by StopRequested and read by the worker only between its steps; StartRequested clears
      /// it before each run.
      /// </summary>
      private           bool              stop;
      private           OnDemandScanStation _onDemandScanStation;
      private           BackgroundWorker  _bw;
      private           System.Timers.Timer _timer;
      /// <summary>
      /// True from the start of installation after a successful download until the worker finishes,
      /// so timer_Elapsed stops polling progress while files are copied and the cache is rebuilt.
      /// </summary>
      private           bool              _installingUpdates = false;

      /// <summary>
      /// Recent progress samples, oldest at the head; timer_Elapsed caps it at 50 entries, and
      /// GetAvgSpeed measures speed across the whole window.
      /// </summary>
      private ConcurrentQueue<UpdateProgressResponse> _updateProgressQueue = new ConcurrentQueue<UpdateProgressResponse>();

      /// <summary>
      /// Starts at MinValue, so the 30-minute cooldown in StartRequested lets the first request
      /// through; it is refreshed after stopped, failed and successful runs but not when the engine
      /// reports already up to date.
      /// </summary>
      private DateTime _lastUpdateCheck = DateTime.MinValue;


      #region Constructor & messages handling

      /// <summary>
      /// The on-demand scan station is used both to refuse starting while a scan runs and to
      /// rebuild the definitions cache after a successful update.
      /// </summary>
      public UpdateStation(OnDemandScanStation onDemandScanStation)
      {
         Station = Station.Update;
         TryCatch.Exec(() =>
            {
               _onDemandScanStation = onDemandScanStation;
               // EngineInfoResponse messages are answered with a fresh engine info and history
               // report rather than being treated as a reply.
               _actionMap = new Dictionary<MessageType, Action<Envelope>>
                  {
                     {MessageType.StartRequested, (envelope) => StartRequested(envelope)},
                     {MessageType.StopRequested, (envelope) => StopRequested(envelope)},
                     {MessageType.EngineInfoResponse, (envelope) => EngineInfoRequested(envelope)}
                  };
               // Create instance of BackgroundWorker.
               _bw = new BackgroundWorker();
               // Attach our method that will be called by
               // BackgroundWorker thread.
               _bw.DoWork += _bw_DoWork;

               // Attach our method that will be called when the 
               // BackgroundWorker thread has completed.
               _bw.RunWorkerCompleted += _bw_RunWorkerCompleted;
            },
         ex =>
            {
               // Construction errors are logged and reported as a message instead of propagating
               // to the caller.
               FileLogger.Log(LogError,$"{Station}:Exception at UpdateManager constructor :{ex}");
               Report(GetEnvelopeBase($"Exception at UpdateManager constructor:{ex}"));
            });

      }

      private void StartRequested(Envelope envelope)
      {
         TryCatch.Exec(() =>
            {
               FileLogger.Log(LogDebug, $"{Station}:StartRequested");

               // Updates and on-demand scans are kept apart: the request is dropped unless the
               // scan station is stopped.
               if (_onDemandScanStation.GetStatus() != StationStatus.Stopped)
               {
                  FileLogger.Log(LogDebug, $"{Station}:StartRequested - can't start, ondemand is started");
                  return;
               }
               // A missing envelope or missing data yields Undefined, which is rejected further
               // down.
               UpdateType updateType = envelope?.GetData<UpdateType>() ?? UpdateType.Undefined;
               // Minutes left in a 30-minute cooldown; for example a check 10 minutes ago gives dt
               // = 20, so an automatic request is ignored, while 40 minutes ago gives -10 and it
               // proceeds. Manual requests skip the cooldown.
               double dt = 30 - (DateTime.Now - _lastUpdateCheck).TotalMinutes;

               if (dt>0 && updateType != UpdateType.Manual)
               {
                  FileLogger.Log(LogDebug, $"{Station}:StartRequested - exiting, update type not manual and need to wait  ");
                  return;
               }

               if (GetStatus() != StationStatus.Stopped)
               {
                  FileLogger.Log(LogDebug, $"{Station}:StartRequested - can't start, station status {GetStatus()} ");
                  return;
               }

               if (_bw.IsBusy)
               {
                  FileLogger.Log(LogDebug, $"{Station}:StartRequested - can't start, background worker is bussy ");
                  return;
               }

               if (updateType == UpdateType.Undefined)
               {
                  FileLogger.Log(LogDebug, $"{Station}:StartRequested - exiting update type is not defined ");
                  return;
               }

               // Order matters here: the flag is cleared before the worker starts, and old samples
               // are removed before the timer begins adding new ones, so the speed is not measured
               // from a previous run.
               stop = false;
               // Start running the background worker.
               _bw.RunWorkerAsync(updateType);

               // Clear UpProgress Queue
               while (_updateProgressQueue.Any())
                  _updateProgressQueue.TryDequeue(out UpdateProgressResponse result);

               // Start Timer(500)
               StartTimer();

            },
            ex =>
               {
                  FileLogger.Log(LogError,$"{Station}:StartRequested exception:{ex} ");
               });
      }

      private void StopRequested(Envelope envelope)
      {
         TryCatch.Exec(() =>
            {
               FileLogger.Log(LogDebug, $"{Station}:StopRequested");
               // Only a running update can be stopped; in any other state the sender gets an Info
               // message explaining why.
               if (!GetStatus().Equals(StationStatus.Busy))
               {
                  FileLogger.Log(LogDebug, $"{Station}:StopRequested -  Can't Stop engine with status {GetStatus()}");
                  Report(GetEnvelopeBase($"Can't Stop engine with status {GetStatus()}", MessageType.Info));
                  return;
               }

               // UpdateStopped with Stopped status is reported once the engine is told to stop;
               // the worker checks the stop flag only between steps, so a running
               // UpdateDefinitions call is not interrupted by the flag alone.
               Envelope en = GetEnvelopeBase("");
               en.StationStatus = StationStatus.Stopped;
               en.Type = MessageType.UpdateStopped;
               stop = true;
               EngineServer.StartTask(EngineTaskType.UpdateStop);
               Report(en);
            },

            ex =>
               {
                  FileLogger.Log(LogError,$"{Station}:StopRequested exception:{ex} ");
               });

      }

      private void EngineInfoRequested(Envelope envelope)
      {
         Report(GetEnvelopeBase(GetEngineInfoResponse(), MessageType.EngineInfoResponse));
      }

      /// <summary>
      /// Builds the payload used for engine info replies and for every final status of a run:
      /// current engine details plus history from the database.
      /// </summary>
      private EngineInfoResponse GetEngineInfoResponse()
      {

         EngineInfoResponse engineInfoResponse = new EngineInfoResponse();
         engineInfoResponse.EngineInfo = new EngineGetter().Engine;
         engineInfoResponse.History    = DbClient.Instance.GetHistory();

         return engineInfoResponse;
      }

      #endregion


      /// <summary>
      /// Runs on the BackgroundWorker thread with the UpdateType passed to RunWorkerAsync; every
      /// exit path ends by setting the station to Stopped with a message type that says how the run
      /// ended.
      /// </summary>
      private void _bw_DoWork(object sender, DoWorkEventArgs e)
      {
         FileLogger.Log(LogDebug,$"{Station}:_bw_DoWork Start");
         TryCatch.Exec(() =>
         {
            if (stop)
            {
               SetStatus(StationStatus.Stopped, GetEngineInfoResponse(), MessageType.UpdateStopped);

               return;
            }
            SetStatus(StationStatus.Busy);

            // Runs at the same time as the engine update; it is waited on below before the outcome
            // is decided.
            Task updateBrowsersTask = UpdateBrowsers();

            EngineGetter eg         = new EngineGetter();
            string       updatePath = eg.UpdatePath;
            EngineInfoModel currentEngine = eg.Engine;
            // Creates the update folder and its Plugins subfolder if they are missing.
            Directory.CreateDirectory(Path.Combine(updatePath, "Plugins"));

            FileLogger.Log(LogDebug,$"{Station}:Plugins dir created");
            DbClient.Instance.GetSettings();

            // The enum is passed to the engine as its integer value.
            int updateType = (int)(UpdateType)e.Argument;

            if (stop)
            {
               SetStatus(StationStatus.Stopped, GetEngineInfoResponse(), MessageType.UpdateStopped);
               return;
            }

            EngineServer.StartTaskWithParam(EngineTaskType.SetUpdateType, updateType);

            EngineServer.StartTask(EngineTaskType.SetUpdatePath);
            if (stop)
            {
               SetStatus(StationStatus.Stopped, GetEngineInfoResponse(), MessageType.UpdateStopped);
               return;
            }
            //Update definitions
            int result  = EngineServer.StartTaskWithDefaultResult<int>(EngineTaskType.UpdateDefinitions, -888);

            // Update paths
            eg         = new EngineGetter();
            // The engine and update path are read again so the branches below use the values
            // current after the definitions update.
            updatePath = eg.UpdatePath;
            currentEngine = eg.Engine;

            FileLogger.Log(LogDebug,$"{Station}:_bw_DoWork about to exit with status:{result}");
            updateBrowsersTask.Wait();
            // Result 2 means already up to date, -2 stopped, any other non-zero value failed, and
            // 0 success.
            if (result == 2)
            {
               SetStatus(StationStatus.Stopped, GetEngineInfoResponse(), MessageType.UpdateAlreadyUpToDate);
            }
            else if (result == -2)
            {
               SetStatus(StationStatus.Stopped, GetEngineInfoResponse(), MessageType.UpdateStopped);
               _lastUpdateCheck = DateTime.Now;
            }
            else if (result != 0)
            {
               // Delete incomplete folder
               deleteDirectory(updatePath);
               SetStatus(StationStatus.Stopped, GetEngineInfoResponse(), MessageType.UpdateFailed);
               _lastUpdateCheck = DateTime.Now;
            }
            else //Update successful
            {
               // The timer is stopped and the installing flag set before installation, so no
               // progress is reported from here on.
               _timer.Stop();
               _installingUpdates = true;
               Report(GetEnvelopeBase("installingUpdates", MessageType.UpdateInstallingUpdates));

               SettingsModel settings = DbClient.Instance.GetSettings();
               settings.EnginePath = currentEngine?.Path;

               // If the engine left no update folder, it is created and filled with a copy of the
               // current engine folder.
               if (!Directory.Exists(updatePath))
               {
                  Directory.CreateDirectory(updatePath);
                  FileUtil.DirectoryCopy(settings.EnginePath,updatePath);
               }

               //Updating def cache
               CreateDefinitionsCache();

               // Settings are saved only after the definitions cache is ready, with EnginePath set
               // to the engine path read after the update.
               DbClient.Instance.SaveSettings(settings);
               _lastUpdateCheck = DateTime.Now;
               SetStatus(StationStatus.Stopped, GetEngineInfoResponse(), MessageType.UpdateSuccess);
            }

            return;
         },



             ex =>
               {
                  FileLogger.Log(LogError,$"{Station}:Exception at _bw_DoWork :{ex}");
                  // On any exception the run ends as failed, with the exception also reported as a
                  // message.
                  SetStatus(StationStatus.Stopped, GetEngineInfoResponse(), MessageType.UpdateFailed);
                  Report(GetEnvelopeBase($"Update Exception at _bw_DoWork:{ex}"));
               }, () =>
            {
               // Cleanup for every run: the progress samples are dropped and the installing flag
               // is reset so the next run starts fresh.
               while (_updateProgressQueue.Any())
                  _updateProgressQueue.TryDequeue(out UpdateProgressResponse result);

               _installingUpdates = false;
               FileLogger.Log(LogDebug,$"{Station}:DOWORK FINISHED ");
            });

      }

      #region Process methods
      /// <summary>
      /// Asks the scan station to build the cache and polls its flag every 500 ms with no timeout,
      /// so the worker thread stays blocked until the flag becomes true.
      /// </summary>
      private void CreateDefinitionsCache()
      {
         FileLogger.Log(LogDebug,$"{Station}:CreateDefinitionsCache  START");
         _onDemandScanStation.CreateDefinitionsCache(100);

         while (!_onDemandScanStation.DefinitionsCacheCreated)
         {
            FileLogger.Log(LogDebug,$"{Station}:CreateDefinitionsCache  Waiting");
            Task.Delay(500).Wait();
         }
         FileLogger.Log(LogDebug,$"{Station}:CreateDefinitionsCache  END");
      }

      /// <summary>
      /// Runs the browser updater, renews the remote white list and refreshes the server's database
      /// client on the thread pool; these run inside TryCatch.Exec with no error callback.
      /// </summary>
      private Task UpdateBrowsers()
      {
         return Task.Run(() =>
            {
               TryCatch.Exec(() =>
                               {
                                  Updater updater = new Updater();

                                  updater.Update();
                                  DbClient.Instance.RenewRemoteWhiteList();
                                  SsServer.Instance.UpdateDbClient();
                               });
            });

      }

      /// <summary>
      /// Removes every subdirectory of the path except one named Plugins; a null, empty or missing
      /// path does nothing.
      /// </summary>
      private void CleanUp(string path)
      {
         if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
         {
            return;
         }

         Directory.EnumerateDirectories(path)
            .ForEach(subDir =>
               {
                  if (Path.GetFileName(subDir) == "Plugins")
                  {
                     return;
                  }

                  deleteDirectory(subDir);
               });
      }

      /// <summary>
      /// Deletes the folder and everything inside it if it exists.
      /// </summary>
      private void deleteDirectory(string path)
      {
         TryCatch.Exec(() => { if (Directory.Exists(path)) Directory.Delete(path, true); });
      }

      #endregion

      private void _bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
      {
         FileLogger.Log(LogDebug,$"{Station} _bw_RunWorkerCompleted");
      }

      private void StartTimer()
      {
         TryCatch.Exec(() =>
            {
               // A new timer is created on each start and the previous one released; AutoReset is
               // false, so it fires once and timer_Elapsed restarts it only while the worker is busy.
               _timer?.Dispose();
               _timer = new System.Timers.Timer();
               _timer.Interval = 250;
               _timer.Elapsed += timer_Elapsed;
               _timer.AutoReset = false;
               _timer.Stop();
               _timer.Start();
            },
            ex =>
               {
                  FileLogger.Log(LogError,$"Exception at Update StartTimer :{ex}");
                  Report(GetEnvelopeBase($"Exception at Update StartTimer:{ex}"));
               });
      }

      /// <summary>
      /// Each firing queries engine progress and reports a sample; the last callback re-arms the
      /// one-shot timer only while the worker is busy, so polling ends on its own after the run.
      /// </summary>
      private void timer_Elapsed(object sender, ElapsedEventArgs e)
      {
         TryCatch.Exec(() =>
            {
               // Installation and a stopped station both mean there is no download to measure.
               if (_installingUpdates || GetStatus() == StationStatus.Stopped)
                  return;
               float progress, downloaded;
               // If the progress query fails, this tick is skipped without a report.
               try
               {
                  EngineTask   task    = EngineServer.StartTask(new EngineTask { Type = EngineTaskType.UpdateProgress });
                  progress = (float)task.Result1;
                  downloaded = (float)task.Result0;

               }
               catch
               {
                  return;
               }

               UpdateProgressResponse lastReport = null;
               // TryPeek returns the head of the queue, which is the oldest sample kept.
               if (_updateProgressQueue.Count() > 0)
                  _updateProgressQueue.TryPeek(out lastReport);

               UpdateProgressResponse pr = new UpdateProgressResponse(lastReport, progress: progress, downloaded);
               _updateProgressQueue.Enqueue(pr);
               // Speed is computed after the new sample is enqueued, so the window includes it.
               pr.Speed = GetAvgSpeed();
               // Keeps at most 50 samples; at 250 ms intervals plus query time this is a window of
               // roughly 12.5 seconds or more.
               while (_updateProgressQueue.Count > 50)
                  _updateProgressQueue.TryDequeue(out UpdateProgressResponse p);
               FileLogger.Log(LogDebug, $"{Station}:   Progress:{pr.Progress}    Speed:{pr.Speed}");
               // Progress of 1 or less is logged but not reported.
               if (pr.Progress > 1 && _bw.IsBusy) Report(GetEnvelopeBase(pr, MessageType.UpdateProgress));


            },
            ex =>
               {
                  FileLogger.Log(LogError,$"{Station}:Error in UPDATE timer_Elapsed: {ex}");
                  Report(GetEnvelopeBase($"Error in UPDATE timer_Elapsed:{ex}"));

               }, () =>
               {
                  if (_bw.IsBusy)
                  {
                     _timer.Stop();
                     _timer.Start();
                  }
                  else
                  {
                     FileLogger.Log(LogDebug,$"{Station}:timer_Elapsed - bw stopped, station status:{GetStatus()}");
                  }
               });
      }

      /// <summary>
      /// Average speed is the change in Downloaded between the oldest and newest samples divided by
      /// the seconds between them; for example 100 then 600 five seconds later gives 100 per
      /// second. An empty queue gives 0 and a single sample returns its own Speed.
      /// </summary>
      private float GetAvgSpeed()
      {
         if (_updateProgressQueue.Count == 0) return 0;

         UpdateProgressResponse first = null;
         if (_updateProgressQueue.Count == 1 && _updateProgressQueue.TryPeek(out first))
            return first.Speed;

         _updateProgressQueue.TryPeek(out first);
         if (_updateProgressQueue.Count > 0)
         {
            // Last enumerates the queue to reach the newest sample.
            UpdateProgressResponse last =  _updateProgressQueue.Last();
            float deltaSize = last.Downloaded - first.Downloaded;
            TimeSpan deltaTime = last.DateTime - first.DateTime;
            return deltaSize / (float) deltaTime.TotalSeconds;
         }
         return 0;
      }






      #region Dispose


      public void Dispose()
      {
         Dispose(true);

         GC.SuppressFinalize(this);
      }


      /// <summary>
      /// Disposes the worker, then stops and disposes the timer if one was created.
      /// </summary>
      protected virtual void Dispose(bool clean)
      {

         _bw.Dispose();
         _timer?.Stop();
         _timer?.Dispose();
      }


      #endregion

   }
}
