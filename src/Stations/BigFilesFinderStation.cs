/*
 * Finds big files under requested paths on a BackgroundWorker and deletes chosen files on request,
 * reporting to the UI. A start request creates fresh counters, sets Starting and starts a one-shot
 * 200 ms timer that re-arms while the worker is busy. Each tick reports progress as files done
 * over the total count. The worker counts all files, waits two seconds, then searches for files of
 * the requested size. On completion, the found files go out with the Stopped status.
 */
using System;
using System.Collections.Generic;
using ElreRo.Common.Comunication.Requests;
using ElreRo.Common.Comunication;
using ElreRo.Common;

using ElreRo.Hub.FileCounter;
using ElreRo.Common.Comunication.Response;
using System.Linq;
using System.ComponentModel;

using System.Timers;
using System.Threading.Tasks;
using ElreRo.Common.Extensions;
using ElreRo.Common.Entities;

namespace ElreRo.Hub.Stations
{
  public class BigFilesFinderStation : BaseStation, IDisposable
  {
    private BackgroundWorker _bw;
    private System.Timers.Timer _timer;
    /// <summary>
    /// Supplies the total used for progress, while _bigFileCounter supplies the done count and the
    /// current file.
    /// </summary>
    private BackgroundFileCounter _fileCounter;
    private FileCounter.FileCounter _bigFileCounter;

    public BigFilesFinderStation()
    {
      FileLogger.Log(LogDebug, "BigFilesFinderStation contructor!!!!!");
      TryCatch.Exec
         (
         () =>
         {
           Station = Station.BigFilesFinder;
           _actionMap = new Dictionary<MessageType, Action<Envelope>>();
           _actionMap.Add(MessageType.StartRequest, StartRequested);
           _actionMap.Add(MessageType.StopRequest, StopRequested);
           _actionMap.Add(MessageType.RemoveBigFilesRequest, RemoveRequested);
           _bw = new BackgroundWorker();
           _bw.DoWork += _bw_DoWork;
           _bw.RunWorkerCompleted += _bw_RunWorkerCompleted;
           _bigFileCounter = new FileCounter.FileCounter();
           _fileCounter = new BackgroundFileCounter();
           _timer = new System.Timers.Timer();
           _timer.Interval = 200; 
           _timer.Elapsed += timer_Elapsed;
           // One-shot: timer_Elapsed restarts it only while the worker is busy, so the ticks end
           // when the work ends.
           _timer.AutoReset = false;

         },
        (Exception ex) =>
        {
          FileLogger.Log(LogError, $"Exception at BigFilesFinderStation contructor :{ex}");
        }
        );
    }

    private void timer_Elapsed(object sender, ElapsedEventArgs e)
    {
      TryCatch.Exec
        (
        () =>
        {
          float total = _fileCounter.GetFileCount();
          float done = _bigFileCounter.getFileCount();
          // A zero total gives 0 instead of dividing by zero; 250 done out of 1000 gives 25.
          var prog = total == 0 ? 0 : 100f * done / total;
          
          var envelope = GetEnvelopeBase(new BigFileResponse { CurrentFile = _bigFileCounter.GetCurrentFile(), Progress = prog });
          envelope.Type = MessageType.Progress;
          envelope.Text = $"{done}/{total} _progress:{prog:f5} ";
          // A tick that fires after the worker has finished sends nothing.
          if (_bw.IsBusy)
          {
            FileLogger.Log(LogDebug, $"{Station}:   {envelope.Text}");
            Report(envelope);
          }

        },
        null,
       () =>
       {
         if (_bw.IsBusy)
         {
           _timer.Start();
         }
       }
        );

    }

    private void StartRequested(Envelope envelope)
    {
      // Rejects the request with an Error envelope unless Stopped; the status stays Starting for
      // the whole run, so a second start is rejected too.
      if (GetStatus() != StationStatus.Stopped)
      {
        Report(GetEnvelopeBase($"Can't start engine with status {GetStatus()}", MessageType.Error));
        return;
      }
      // Fresh counters for each run keep counts from a previous run out of the progress figures.
      _bigFileCounter = new FileCounter.FileCounter();
      _fileCounter = new BackgroundFileCounter();
      SetStatus(StationStatus.Starting);
      _timer.Start();
      _bw.RunWorkerAsync(envelope.GetData<BigFileFinderRequest>());
    }
    private void StopRequested(Envelope envelope)
    {
      // Acts only while Starting, that is, during a run, and only asks the big-file counter to
      // stop; the status changes later, when the worker completes.
      if (!GetStatus().Equals(StationStatus.Starting))
      {
        return;
      }
      Report(GetEnvelopeBase("Stoppping"));
      _bigFileCounter.Stop();
    }
    private void RemoveRequested(Envelope envelope)
    {
      FileLogger.Log(LogDebug, $"{Station}:RemoveRequested");
      var request = envelope.GetData<BigFileFinderRequest>();
      var response = new BigFileResponse();
      response.RemovedPaths = new HashSet<string>();

      FileLogger.Log(LogDebug, $"{Station}:RemoveRequested {string.Join(Environment.NewLine, request.Paths)}");
      // Each file is deleted separately, so a failure is logged and skipped and the response lists
      // only removed paths; the HashSet folds duplicates.
      foreach (var file in request.Paths)
      {
        TryCatch.Exec
          (
          () =>
          {
            file.DeleteFile();
            response.RemovedPaths.Add(file);
          },
        (Exception ex) =>
        {
          FileLogger.Log(LogError, $"{Station}:Remove failed  {file}.{ex}");
        }
          );
      }
      FileLogger.Log(LogDebug, $"{Station}:RemoveRequested Finished, removedPAths:{string.Join(Environment.NewLine, response.RemovedPaths)}");
      Report(GetEnvelopeBase(response, MessageType.RemoveBigFilesResponse));
    }


    private void _bw_DoWork(object sender, DoWorkEventArgs e)
    {
      var request = (BigFileFinderRequest)e.Argument;
       _fileCounter.Count(request.Paths.ToList());
      Task.Delay(2000).Wait();
      _bigFileCounter.GetBigFiles(request.Paths, request.BigSize);
    }

    private void _bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      // Found files are read before the status change so they travel as the status envelope's
      // data. An error sends an Error envelope first, but Stopped is still set.
      var bigFiles = _bigFileCounter.GetFiles();
      if (e.Error != null)
      {
        FileLogger.Log(LogError, $"{Station}:Exception at _bw_DoWork :{e.Error}");
        Report(GetEnvelopeBase($"Exception at _bw_DoWork:{e.Error}", MessageType.Error));
      }
      FileLogger.Log(LogDebug, $"{Station}: status {GetStatus()} to Stoped");
      SetStatus(StationStatus.Stopped, bigFiles);

    }
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool clean)
    {
      _bw.Dispose();
      _timer.Dispose();
    }
  }
}
