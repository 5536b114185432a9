using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ElreRo.Common;
using ElreRo.Common.Entities;

namespace ElreRo.Hub.FileCounter
{
    /// <summary>
    /// Walks the given folders (and files) on the calling thread, all the way down, and counts the
    /// files it meets; depending on the call it also queues their paths (FoundPaths) or keeps them as
    /// CcFile (GetFiles). Links are not followed, so no folder loops and no file seen through a link.
    /// Missing or unreadable paths are logged and skipped. Stop ends the walk in progress and every
    /// later one on this instance.
    /// </summary>
    public class FileCounter : IDisposable
    {
        /// <summary>
        /// Not a path: asks the engine for a system scan. It is passed on as it is and counted as one.
        /// </summary>
        private const string SystemPath = "<System>";

        private volatile bool _stop;
        private long _count;
        private volatile string _currentFile = string.Empty;
        private readonly ConcurrentQueue<CcFile> _files = new ConcurrentQueue<CcFile>();
        private readonly HashSet<string> _keptPaths = new HashSet<string>(
            Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        /// <summary>
        /// Paths found by GetJustPaths(paths, false), in the order met, for the on-demand scan to take.
        /// </summary>
        public ConcurrentQueue<string> FoundPaths { get; } = new ConcurrentQueue<string>();

        public void Stop()
        {
            _stop = true;
        }

        /// <summary>
        /// Files met by the walk in progress, or by the last one (each walk starts again from 0).
        /// </summary>
        public long getFileCount()
        {
            return Interlocked.Read(ref _count);
        }

        public string GetCurrentFile()
        {
            return _currentFile;
        }

        /// <summary>
        /// A copy of the files kept so far by GetBigFiles or GetAllFiles.
        /// </summary>
        public List<CcFile> GetFiles()
        {
            return _files.ToList();
        }

        /// <summary>
        /// Only counts the files under one folder.
        /// </summary>
        public void ScanFolder(string path)
        {
            Walk(new[] { path }, null, true);
        }

        /// <summary>
        /// Counts the files under the paths and, unless justCount, queues each one in FoundPaths.
        /// </summary>
        public void GetJustPaths(List<string> paths, bool justCount)
        {
            Walk(paths, justCount ? (Action<FileInfo>)null : f => FoundPaths.Enqueue(f.FullName), true,
                justCount ? (Action)null : () => FoundPaths.Enqueue(SystemPath));
        }

        /// <summary>
        /// Keeps the files of bigSize bytes or more.
        /// </summary>
        public void GetBigFiles(List<string> paths, long bigSize)
        {
            Walk(paths, f => Keep(f, f.Length >= bigSize), false);
        }

        public void GetAllFiles(List<string> paths)
        {
            Walk(paths, f => Keep(f, true), false);
        }

        private void Keep(FileInfo file, bool wanted)
        {
            // A file reached twice (a folder given together with one inside it) is kept once, or
            // it would be taken for its own duplicate.
            if (wanted && _keptPaths.Add(file.FullName))
                _files.Enqueue(new CcFile { FullPath = file.FullName, FileSize = file.Length, CreationTime = file.CreationTime });
        }

        private void Walk(IEnumerable<string> roots, Action<FileInfo> onFile, bool withSystem, Action onSystem = null)
        {
            Interlocked.Exchange(ref _count, 0);
            var rootList = (roots ?? Enumerable.Empty<string>()).Where(r => !string.IsNullOrWhiteSpace(r)).ToList();
            Func<string, bool> isSystem = r => r.Equals(SystemPath, StringComparison.InvariantCultureIgnoreCase);
            // "<System>" goes first and once: the on-demand scan sends it alone only when it heads a
            // chunk, and a chunk starts with the head of the queue.
            if (withSystem && !_stop && rootList.Any(isSystem))
            {
                onSystem?.Invoke();
                Interlocked.Increment(ref _count);
            }
            foreach (var root in rootList.Where(r => !isSystem(r)))
            {
                if (_stop)
                    return;

                if (File.Exists(root))
                {
                    Visit(new FileInfo(root), onFile);
                    continue;
                }
                if (!Directory.Exists(root))
                {
                    FileLogger.Log(LogType.File, $"FileCounter: {root} not found, skipped");
                    continue;
                }

                var folders = new Stack<DirectoryInfo>();
                folders.Push(new DirectoryInfo(root));
                while (folders.Count > 0)
                {
                    var folder = folders.Pop();
                    try
                    {
                        foreach (var entry in folder.EnumerateFileSystemInfos())
                        {
                            if (_stop)
                                return;
                            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                                continue;
                            if (entry is DirectoryInfo subFolder)
                                folders.Push(subFolder);
                            else
                                Visit((FileInfo)entry, onFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        FileLogger.Log(LogType.File, $"FileCounter: {folder.FullName} not read: {ex.Message}");
                    }
                }
            }
        }

        private void Visit(FileInfo file, Action<FileInfo> onFile)
        {
            _currentFile = file.FullName;
            Interlocked.Increment(ref _count);
            if (onFile == null)
                return;
            try
            {
                onFile(file);
            }
            catch (Exception ex)
            {
                // Gone or unreadable between listing and reading: counted, not kept.
                FileLogger.Log(LogType.File, $"FileCounter: {file.FullName} skipped: {ex.Message}");
            }
        }

        /// <summary>
        /// Stops the walk and drops what it found.
        /// </summary>
        public void Dispose()
        {
            Stop();
            while (FoundPaths.TryDequeue(out _)) { }
            while (_files.TryDequeue(out _)) { }
        }
    }
}
