/*
 * Runs two FileCounter instances over copies of one folder list, each on its own BackgroundWorker.
 * One counts files through GetJustPaths(…, true), and the other collects paths through
 * GetJustPaths(…, false); the collected paths are exposed as the FoundPaths queue. IsFinished
 * reports true once both workers are idle, and Stop stops both counters.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using ElreRo.Common.Extensions;

namespace ElreRo.Hub.FileCounter
{
    public class OndemandFileCounter
    {
        private BackgroundWorker _bwCount;
        private BackgroundWorker _bwPath;
        private List<string> _foldersToCount;
        private ElreRo.Hub.FileCounter.FileCounter _fileCounter;
        private ElreRo.Hub.FileCounter.FileCounter _filePathGetter;

        public OndemandFileCounter()
        {
            _bwCount = new BackgroundWorker();
            _bwPath = new BackgroundWorker();

            _bwCount.DoWork += (s, e) =>
            {
                // Each worker gets its own clone of the list, so clearing _foldersToCount in Stop
                // does not change a walk already running; halting that walk is left to the
                // counters' Stop.
                _fileCounter.GetJustPaths(_foldersToCount.Clone(), true);                
            };

            _bwPath.DoWork += (s, e) =>
            {
                _filePathGetter.GetJustPaths(_foldersToCount.Clone(), false);
            };
        }

        public void Stop()
        {
            _foldersToCount?.Clear();
            _fileCounter?.Stop();
            _filePathGetter?.Stop();
        }

        public bool IsFinished()
        {
            return !_bwCount.IsBusy && !_bwPath.IsBusy;
        }

        public void Start(List<string> pathList)
        {
            _foldersToCount = pathList.Clone();
            _fileCounter = new Hub.FileCounter.FileCounter();
            _filePathGetter = new Hub.FileCounter.FileCounter();
            // RunWorkerAsync throws InvalidOperationException if the worker is still busy, so
            // Start cannot overlap a running pass.
            _bwCount.RunWorkerAsync();
            // The path walk starts one second after the count, and Start blocks its caller for
            // that second.
            Task.Delay(1000).Wait();
            _bwPath.RunWorkerAsync();            
        }

        public ConcurrentQueue<string> FoundPaths
        {
            get
            {
                return _filePathGetter.FoundPaths;
            }
        }

        public long GetFileCount()
        {
            if (_fileCounter == null)
                return 0;

            return _fileCounter.getFileCount();
        }

        public void Dispose()
        {
            _foldersToCount?.Clear();
            _fileCounter?.Dispose();
            _filePathGetter?.Dispose();
        }
    }
}
