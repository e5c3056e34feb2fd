/*
 * Polls the logical drives every three seconds on a timer thread and raises OnDrivesChanged when
 * the set differs from the last snapshot. The constructor takes the first snapshot and then starts
 * the timer at once, with a due time of 0. Each tick calls CheckForFileSystemChanges, which
 * compares a fresh collection with the stored one. On a difference it copies the new drives into
 * the stored collection, and the event then fires with that updated array.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;

namespace Valtara.Dranera.ScanFinder.Engine.FileSystem
{
    public class DriveWatcher : IDisposable, IDriveWatcher
    {
        private readonly IFileSystem fileSystem;
        private readonly LogicalDriveCollection drives;
        private readonly ILogger logger;
        private readonly AutoResetEvent autoEvent = new AutoResetEvent(false);
        private Timer timer;
        private bool disposed;

        public event EventHandler<DrivesChangedEventArgs> OnDrivesChanged;

        public DriveWatcher(IFileSystem fileSystem, ILoggerFactory loggerFactory)
        {
            if (fileSystem is null)
                throw new ArgumentNullException(nameof(fileSystem));

            if (loggerFactory is null)
                throw new ArgumentNullException(nameof(loggerFactory));

            this.fileSystem = fileSystem;
            drives = fileSystem.GetLogicalDrives();
            logger = loggerFactory.CreateLogger<DriveWatcher>();
            timer = new Timer(OnTimerElapsed, autoEvent, 0, 3000);
        }

        public bool CheckForFileSystemChanges()
        {
            // If GetLogicalDrives returned null at construction, no comparison is possible, so
            // every check reports no change.
            if (drives == null)
                return false;

            logger.LogTrace("Checking for file system changes...");
            LogicalDriveCollection newDrives = fileSystem.GetLogicalDrives();

            // The enumeration runs only when trace logging is on, so the loop costs nothing
            // otherwise.
            if (logger.IsEnabled(LogLevel.Trace))
            {
                foreach (LogicalDrive drive in newDrives.Drives)
                    logger.LogTrace($"Detected drive {drive.Label} of type {drive.DiskType} at \"{drive.Path}\"");
            }

            if (!newDrives.Equals(drives))
            {
                // The stored collection is updated in place with a copied array, so later ticks
                // compare against the new set and the event arguments read it.
                drives.Drives = newDrives.Drives.ToArray();
                logger.LogInformation("File system changes detected");
                return true;
            }

            return false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second call does nothing, so both disposal paths may run without harm.
            if (disposed)
                return;

            if (disposing && timer != null)
            {
                timer.Dispose();
                timer = null;
                autoEvent.Dispose();
            }

            disposed = true;
        }

        private void OnTimerElapsed(object state)
        {
            if (CheckForFileSystemChanges())
            {
                OnDrivesChanged?.Invoke(this, new DrivesChangedEventArgs(drives.Drives));
            }
        }
    }
}
