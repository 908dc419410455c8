/*
 * Returns the hour folder for a frame's timestamp inside the configured archive. Before that, it
 * frees disk space by deleting the oldest hour folders while free space on the drive is below the
 * configured share. The folder tree is rebuilt when the configured location changes, and that swap
 * and path generation share a lock on this instance.
 */
using System;
using System.IO;

namespace FaceRecognitionService
{
    public class FrameArchiveManager : IFrameArchiveManager
    {
        private Configuration _configuration;
        private DriveInfo _currentDriveInfo;
        private ArchiveFolderTree _tree;
        private IExceptionLog _exceptionLog;

        private DriveInfo GetDriveFromPath(string path)
        {
            string driveName = Path.GetPathRoot(path);
            return new DriveInfo(driveName);
        }

        public FrameArchiveManager(Configuration configuration, IExceptionLog exceptionLog)
        {
            _configuration = configuration;
            configuration.FrameArchiveLocationChanged += FrameArchiveLocationChanged;

            _currentDriveInfo = GetDriveFromPath(_configuration.FrameArchiveLocation);

            _exceptionLog = exceptionLog;
            _tree = new ArchiveFolderTree(_configuration.FrameArchiveLocation, _exceptionLog);
        }

        ~FrameArchiveManager()
        {
            _configuration.FrameArchiveLocationChanged -= FrameArchiveLocationChanged;
        }

        /// <summary>
        /// Replaces the drive and the tree under the same lock as GenerateFramePath, so path
        /// generation sees either the old tree or the new one.
        /// </summary>
        private void FrameArchiveLocationChanged(object sender, string frameArchiveLocation)
        {
            lock (this)
            {
                _currentDriveInfo = GetDriveFromPath(_configuration.FrameArchiveLocation);

                _tree = new ArchiveFolderTree(_configuration.FrameArchiveLocation, _exceptionLog);
            }
        }

        private bool IsQuotaExceeded()
        {
            DriveInfo driveInfo = GetDriveFromPath(_configuration.FrameArchiveLocation);
            double freeSpacePercentage = 100.0 * driveInfo.TotalFreeSpace / driveInfo.TotalSize;
            // The required free percentage is 100 minus FrameArchiveQuota. With a quota of 90 and
            // 50 GB free of 1000 GB, 5 < 10, so the quota counts as exceeded. A null quota gives a
            // null requirement, and the HasValue check then reports not exceeded.
            int? necessaryFreeSpacePercentage = 100 - _configuration.FrameArchiveQuota;
            return freeSpacePercentage < necessaryFreeSpacePercentage.GetValueOrDefault() && necessaryFreeSpacePercentage.HasValue;
        }

        public bool GenerateFramePath(DateTime time, ref string framePath)
        {
            lock (this)
            {
                if (_currentDriveInfo != null)
                {
                    // Deletes the oldest hour one at a time until enough space is free. Returns
                    // false without a path when nothing is left to delete or an hour folder cannot
                    // be removed.
                    while (IsQuotaExceeded())
                    {
                        DateTime d = _tree.MinTime;
                        if (d == DateTime.MaxValue)
                            return false;

                        // MinTime has just built this time from existing nodes, so each lookup in
                        // this chain finds its node.
                        DayNode dayNode = _tree.FindYear(d.Year).FindMonth(d.Month).FindDay(d.Day);
                        if (!dayNode.DeleteHour(d.Hour))
                            return false;
                    }

                    // Creates any missing folders; errors from folder creation propagate out of
                    // the lock to the caller.
                    framePath = _tree.FindOrCreateHour(time).Path;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
    }
}
