/*
 * Counts files across a list of folders, one folder at a time, on a BackgroundWorker. Count takes
 * the first folder, and each RunWorkerCompleted starts the next one from the shared list. Finished
 * folders add into _filesCount. FilesCount stays null until the list is exhausted and then holds
 * the total. Stop empties the list so no further folder is chained.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElreRo.Common;

namespace ElreRo.Hub.FileCounter
{
    public class BackgroundFileCounter
    {
        private BackgroundWorker _bw;
        private ElreRo.Hub.FileCounter.FileCounter _fileCounter;
        /// <summary>
        /// Null means counting is still running; IsFinished and GetFileCount both test it.
        /// </summary>
        public long? FilesCount = null;
        private long _filesCount = 0;
        private bool _justPaths = false;
        List<string> _foldersToCount;

        public BackgroundFileCounter()
        {
            _bw = new BackgroundWorker();
            _bw.DoWork += _bw_DoWork;
            _bw.RunWorkerCompleted += _bw_RunWorkerCompleted;
            _bw.ProgressChanged += _bw_ProgressChanged;
        }

        public void Stop()
        {
            _foldersToCount?.Clear();
            _fileCounter?.Stop();
        }

        public void Count(string path)
        {
            Count(new List<string> {path});
        }

        public bool IsFinished()
        {
            return FilesCount != null;
        }

        public void Count(List<string> pathList)
        {
            TryCatch.Exec(() =>
            {
                // A running count is stopped, and the caller blocks, polling every 200 ms, until
                // the worker is idle before the state is reset.
                if (_bw.IsBusy)
                {
                    _fileCounter.Stop();
                    while (_bw.IsBusy)
                        Task.Delay(200).Wait();
                }

                _filesCount = 0;
                _foldersToCount = new List<string>();
                _foldersToCount.AddRange(pathList);
                _fileCounter = new ElreRo.Hub.FileCounter.FileCounter();
                FilesCount = null;
                // An empty list finishes at once with a total of 0.
                if ((_foldersToCount?.Count??0)==0)
                {
                    FilesCount = 0;
                    return;
                }
                 _fileCounter = new ElreRo.Hub.FileCounter.FileCounter();
                // The first folder goes to the worker as its argument and is removed from the
                // list; the rest are chained in the completed handler.
                _bw.RunWorkerAsync(_foldersToCount[0]);
                _foldersToCount.RemoveAt(0);
            }, 
            ex =>
            {
                FileLogger.Log(LogType.FILE_AND_UI,$"BackgroundFileCounter.Count Exception:{ex}");
                // On an exception the handler logs it and calls Count again with the same list.
                Count(pathList);
            });
        }

        public long GetFileCount()
        {
            if (_fileCounter == null)
                return 0;
            
            if (FilesCount == null)
                return _filesCount + _fileCounter.getFileCount();

            return FilesCount.Value;
        }

        private void _bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
        }

        private void _bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Adds the counter's count to the running total each time a folder finishes.
            _filesCount += _fileCounter.getFileCount();
            // Stop may clear the list meanwhile: the next folder is taken off before it starts.
            var next = _foldersToCount?.FirstOrDefault();
            if (next != null)
            {                
                _foldersToCount.Remove(next);
                _bw.RunWorkerAsync(next);
                return;
            }

            FilesCount = _filesCount;
        }

        private void _bw_DoWork(object sender, DoWorkEventArgs e)
        {
            if (_justPaths)
            {
                _fileCounter.GetJustPaths(_foldersToCount, true);
                _foldersToCount.Clear();
                return;
            }
            _fileCounter.ScanFolder($"{e.Argument}");
        }

        public void Dispose()
        {
            _foldersToCount?.Clear();
            _fileCounter?.Dispose();
        }
    }
}
