/*
 * Holds the state SessionManager keeps per session: a scanner, which must not be null, two
 * cancellation sources, image creation status and a pending task tuple. LastAccess starts at
 * construction time, and SessionManager refreshes it and evicts by it.
 */
using System;
using System.Threading;

namespace Valtara.Dranera.ScanFinder.Engine.Dicom.Session
{
    public class SessionData
    {
        public SessionData(IDicomScanner scanner)
        {
            if(scanner == null)
            {
                throw new ArgumentNullException(nameof(scanner));
            }

            Scanner = scanner;
            LastAccess = DateTime.Now;
        }
        
        public IDicomScanner Scanner { get; private set; }

        public CancellationTokenSource CancellationTokenSource { get; set; }

        public CancellationTokenSource UploadCancellationTokenSource { get; set; }

        public ProgressStatus ImageCreationStatus { get; set; }

        public Tuple<string, string, int, int> PendingImageCreationTask { get; set; }

        public DateTime LastAccess { get; set; } // will be used to throw away stale sessions
    }
}
