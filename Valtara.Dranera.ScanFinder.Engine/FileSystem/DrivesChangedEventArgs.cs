using System;
using System.Collections.Generic;

namespace Valtara.Dranera.ScanFinder.Engine.FileSystem
{
    /// <summary>
    /// Carries the drives after a change.
    /// </summary>
    public class DrivesChangedEventArgs : EventArgs
    {
        public DrivesChangedEventArgs(IEnumerable<LogicalDrive> drives)
        {
            Drives = drives;
        }

        public IEnumerable<LogicalDrive> Drives { get; private set; }
    }
}
