/*
 * Describes a per-session scanner that scans from a root path into Dicoms and loads images for one
 * series at a time. It reports its state and progress through events. State is one of Idle,
 * Scanning or CreatingPreviews.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;

namespace Valtara.Dranera.ScanFinder.Engine.Dicom
{
    public enum ScannerState
    {
        Idle = 0,
        Scanning = 1,
        CreatingPreviews = 2
    }

    /// <summary>
    /// SessionManager subscribes a handler of this type to StateChanged and awaits it, passing the
    /// scanner that arrives as the event argument.
    /// </summary>
    public delegate Task OnScannerStateChangedHandler(IDicomScanner scanner);

    public interface IDicomScanner
    {
        event EventHandler<IDicomScanner> StateChanged;

        event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        string SessionId { get; }

        DicomsOnDisc Dicoms { get; }

        Size PreviewImageSize { get; set; }

        ScannerState State { get; }

        int TargetImageCount { get; set; }

        int ImageSkip { get; }

        Task ScanAsync(string rootPath);

        /// <summary>
        /// The overloads without a token run without cancellation.
        /// </summary>
        Task ScanAsync(string rootPath, CancellationToken cancellationToken);

        Task LoadImagesForSeriesAsync(string seriesId);

        Task LoadImagesForSeriesAsync(string seriesId, CancellationToken cancellationToken);
    }
}
