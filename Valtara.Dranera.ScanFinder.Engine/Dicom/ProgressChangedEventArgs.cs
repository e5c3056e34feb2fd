/*
 * Carries a single integer progress value for a scanner's ProgressChanged event.
 */
using System;

namespace Valtara.Dranera.ScanFinder.Engine.Dicom
{
    public class ProgressChangedEventArgs : EventArgs
    {
        public ProgressChangedEventArgs(int progress)
        {
            Progress = progress;
        }

        public int Progress { get; private set; }
    }
}
