/*
 * Keeps a lock-guarded set of scan findings. Repeated reports of the same item are merged into the
 * stored entry, and callers get snapshots, counts and path lists derived from it. Every reader
 * copies or projects the set under _lock, so returned collections are not affected by later
 * additions. AddToInfections decides whether an incoming item is new or an update: it matches by
 * path and threat name, or, for nameless items, by path during rescans and by Id and ScannerId
 * otherwise.
 */
using ElreRo.Common;
using ElreRo.Common.Entities;
using ElreRo.Common.Enums;
using ElreRo.Common.Helpers;
using ElreRo.Hub.Stations;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElreRo.Hub
{
    internal class InfectionsHolder
    {
        object _lock = new object();
        /// <summary>
        /// Duplicates are found by the explicit matching in AddToInfections, not only by set
        /// membership.
        /// </summary>
        HashSet<ScanedItem> _infections = new HashSet<ScanedItem>();

        internal HashSet<ScanedItem> GetInfections()
        {
            HashSet<ScanedItem> result = null;
            lock (_lock)
            {
                // The copy lets callers enumerate without holding the lock. The items are the same
                // objects, so changing them changes stored entries.
                result = new HashSet<ScanedItem>(_infections);
            }
            return result;
        }

        internal int GetCount()
        {
            int result = 0;
            lock (_lock)
            {
                result = _infections.Count();
            }
            return result;
        }

        internal int GetSuspiciosCount()
        {
            int result = 0;
            lock (_lock)
            {
                result = _infections.Where(i => i.ThreatType.IsSuspiciosType()).Count();
            }
            return result;
        }

        internal List<string> GetRescanPAths()
        {
            List<string> result = null;
            lock (_lock)
            {
                // Lists resolved findings whose engine status is not a reboot type, one path per
                // finding, with no de-duplication.
                result = _infections.Where(i => i.Resolved && !i.EngineStatus.IsRebootType()).Select(i => i.Path).ToList();
            }
            return result;
        }

        internal List<string> GetRetryFiles()
        {
            List<string> result = null;
            lock (_lock)
            {
                result = _infections
                    .Where(i => i.Resolved && !i.EngineStatus.IsRebootType() && i.Type.IsFixableType())
                    .Select(i =>
                    {
                        try
                        {

                            var path = i.Path;

                            if (PathHelper.FilePathHasInvalidChars(path))
                                return string.Empty;

                            // Climbs toward ancestors until an existing file is found. File.Exists
                            // is false for directories, so for "C:\x.zip\a.exe" the walk stops at
                            // "C:\x.zip" if that file exists. A plain missing file climbs to the
                            // root, GetDirectoryName returns null, and the item is dropped.
                            while (!string.IsNullOrEmpty(path) && !System.IO.File.Exists(path))
                            {
                                path = System.IO.Path.GetDirectoryName(path);
                            }

                            if (string.IsNullOrEmpty(path))
                                return string.Empty;

                            // A path that exists only as a directory is excluded, because retries
                            // apply only to files.
                            if (System.IO.File.GetAttributes(path).HasFlag(System.IO.FileAttributes.Directory))
                            {
                                return string.Empty;
                            }

                            return path;
                        }
                        catch (Exception ex)
                        {
                            // A failing item is reported and dropped, and the rest of the list is
                            // still built.
                            AppCenterHelper.TrackError("InfectionsHolder.GetRetryFiles failed:" + i.Path, ex);
                            return string.Empty;
                        }

                    }).Where(i => !string.IsNullOrEmpty(i)).Distinct().ToList();
            }
            return result;
        }
        /// <summary>
        /// Every item is merged with reScanStarted false, so nameless items match by Id and
        /// ScannerId.
        /// </summary>
        internal void AddInfections(HashSet<ScanedItem> scanItems)
        {
            foreach (var scanedItem in scanItems)
            {
                AddToInfections(scanedItem, false);
            }
        }

        internal void AddToInfections(ScanedItem scanedItem, bool reScanStarted)
        {
            if (scanedItem == null)
                return;

            if (reScanStarted)
            {
                FileLogger.Log(LogType.FILE, $"AddToInfections({reScanStarted}): Resolved={scanedItem.Resolved} [{scanedItem.ThreatName}]{scanedItem.Path}");
            }

            // Selected is set on the caller's object before locking, even if the item is neither
            // stored nor matched.
            scanedItem.Selected = true;
            lock (_lock)
            {
                ScanedItem existing = null;
                // Browser and memory-process items skip the path and name match, so a named one is
                // always added as new.
                if (!scanedItem.Type.IsBrowserType() && scanedItem.Type != TypeType.MemoryProcess)
                {
                    existing = _infections.FirstOrDefault(i => i.Path.Equals(scanedItem.Path, StringComparison.InvariantCultureIgnoreCase) && i.ThreatName.Equals(scanedItem.ThreatName, StringComparison.InvariantCultureIgnoreCase));
                }
                if (existing == null)
                {
                    // Only named findings are stored. Nameless items act purely as status updates
                    // for an existing entry and are dropped when nothing matches.
                    if (!string.IsNullOrEmpty(scanedItem.ThreatName))
                    {
                        _infections.Add(scanedItem);
                        FileLogger.Log(LogType.FILE, $"InfectionsHolder:_infections.count :{_infections.Count}    [{scanedItem.ThreatName}]{scanedItem.Path}");
                    }
                    else
                    {
                        // During a rescan the match is by path, compared case-sensitively, unlike
                        // the match above. Otherwise it is by Id together with ScannerId.
                        existing = _infections.FirstOrDefault(i => reScanStarted ? i.Path.Equals(scanedItem.Path) : ((i.Id == scanedItem.Id) && (i.ScannerId == scanedItem.ScannerId)));
                    }
                }

                if (existing != null)
                {
                    // A NONE status keeps the stored Status, but EngineStatus and Resolved are
                    // always overwritten.
                    if (scanedItem.Status != StatusType.NONE)
                    {
                        existing.Status = scanedItem.Status;
                    }
                    existing.EngineStatus = scanedItem.Status;
                    existing.Resolved = scanedItem.Resolved;
                }
            }

        }
    }
}
