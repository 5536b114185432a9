using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ElreRo.Common.Entities
{
    /// <summary>
    /// A file met by the big files and duplicate finders. Two files are duplicates when they have the
    /// same size and the same content hash (SHA-256 of the bytes).
    /// </summary>
    public class CcFile
    {
        private readonly object _hashLock = new object();
        private readonly Lazy<string> _computedHash;
        private Task _hashTask;
        private string _hash;

        public CcFile()
        {
            _computedHash = new Lazy<string>(ComputeHash);
        }

        public string FullPath { get; set; }
        public long FileSize { get; set; }
        public DateTime CreationTime { get; set; }
        /// <summary>
        /// On a duplicates result: every file with this content, oldest first (the original included).
        /// </summary>
        public HashSet<CcFile> Duplicates { get; set; }

        /// <summary>
        /// Hex SHA-256 of the content, computed once. Reading it before it exists computes it (or
        /// waits for the computation that AskGenerateHash started). A file that cannot be read gets
        /// a value of its own, so it never matches another file.
        /// </summary>
        public string Hash
        {
            get
            {
                // Computed here on the reader's thread, unless AskGenerateHash's task is already at it.
                return _hash ?? (_hash = _computedHash.Value);
            }
            set { _hash = value; }
        }

        /// <summary>
        /// The hash is written to JSON only once computed, so sending a file never reads its content.
        /// </summary>
        public bool ShouldSerializeHash()
        {
            return HasHash();
        }

        public bool HasHash()
        {
            return _hash != null;
        }

        /// <summary>
        /// Starts computing the hash in the background, once per file; the task ends when Hash is set.
        /// </summary>
        public Task AskGenerateHash()
        {
            lock (_hashLock)
            {
                if (_hashTask == null)
                    _hashTask = _hash != null ? Task.FromResult(0) : Task.Run(() => { _hash = _computedHash.Value; });
                return _hashTask;
            }
        }

        private string ComputeHash()
        {
            try
            {
                return Encryptors.EncryptorHelper.GetFile256Hash(FullPath);
            }
            catch (Exception ex)
            {
                FileLogger.Log(LogType.File, $"CcFile: hash of {FullPath} failed: {ex.Message}");
                return $"unreadable:{FullPath}";
            }
        }

        /// <summary>
        /// True for files under the system's own folders (Windows, system, program files), which are
        /// never offered as duplicates to remove.
        /// </summary>
        public bool FileInSpecialFolder()
        {
            if (string.IsNullOrEmpty(FullPath))
                return false;
            var special = new[]
            {
                Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.SystemX86,
                Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                Environment.SpecialFolder.CommonProgramFiles, Environment.SpecialFolder.CommonProgramFilesX86
            };
            return special.Select(Environment.GetFolderPath).Where(f => !string.IsNullOrEmpty(f))
                .Any(f => FullPath.StartsWith(f.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace ElreRo.Common.Comunication.Requests
{
    public class DuplicatesRequest
    {
        /// <summary>
        /// Folders (or files) to search on StartRequest; files to delete on RemoveRequest.
        /// </summary>
        public List<string> Paths { get; set; }
    }

    public class BigFileFinderRequest
    {
        /// <summary>
        /// Folders (or files) to search on StartRequest; files to delete on RemoveBigFilesRequest.
        /// </summary>
        public List<string> Paths { get; set; }
        /// <summary>
        /// Size limit in bytes: files of this size or more are found.
        /// </summary>
        public long BigSize { get; set; }
    }
}

namespace ElreRo.Common.Comunication.Response
{
    public class DuplicatesResponse
    {
        public string CurrentFile { get; set; }
        public float Progress { get; set; }
        public HashSet<string> RemovedPaths { get; set; }
    }

    public class BigFileResponse
    {
        public string CurrentFile { get; set; }
        public float Progress { get; set; }
        public HashSet<string> RemovedPaths { get; set; }
    }
}

namespace ElreRo.Common.Extensions
{
    public static class FileExtensions
    {
        /// <summary>
        /// Deletes the file, clearing a read-only mark first. A file already gone counts as deleted;
        /// any other failure throws.
        /// </summary>
        public static void DeleteFile(this string path)
        {
            if (!File.Exists(path))
            {
                if (Directory.Exists(path))
                    throw new IOException($"{path} is a folder, not a file");
                return;
            }
            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) != 0)
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            File.Delete(path);
        }
    }
}
