/*
 * Finds DICOM files under a root folder and builds preview images for a chosen series, reporting
 * state and progress through events. ScanAsync reads a DICOMDIR index if the root has one.
 * Otherwise it starts one parse task per file found recursively and adds each parsed result to the
 * shared Dicoms collection before marking it complete. LoadImagesForSeriesAsync thins that series'
 * frames by a stride and creates one preview per chosen frame, reusing images the collection
 * already holds. Both operations are gated on the state field being Idle, and each returns it to
 * Idle in a finally block, even on failure.
 */
namespace Valtara.Dranera.ScanFinder.Engine.Dicom
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.Extensions.Logging;

    public class DicomScanner : IDicomScanner
    {
        private readonly IFileSystem fileSystem;

        private readonly IDicomParser parser;

        private readonly ILogger logger;

        /// <summary>
        /// Changed only through ChangeState; both public operations refuse to start unless it is
        /// Idle.
        /// </summary>
        private ScannerState state;

        public DicomScanner(IFileSystem fileSystem, IDicomParser parser, string sessionId, ILoggerFactory loggerFactory)
        {
            if (fileSystem == null)
            {
                throw new ArgumentNullException("fileSystem");
            }

            if (parser == null)
            {
                throw new ArgumentNullException("parser");
            }

            if (sessionId == null)
            {
                throw new ArgumentNullException("sessionId");
            }

            if (loggerFactory == null)
            {
                throw new ArgumentNullException("loggerFactory");
            }

            this.fileSystem = fileSystem;
            this.parser = parser;

            this.SessionId = sessionId;
            this.Dicoms = new DicomsOnDisc();
            // Defaults are 100x100 previews and an ImageSkip of 1, meaning every frame, until a
            // series load sets a stride.
            this.PreviewImageSize = new Size(100, 100);
            this.ImageSkip = 1;

            this.logger = loggerFactory.CreateLogger<DicomScanner>();
        }

        public event EventHandler<IDicomScanner> StateChanged;

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        public string SessionId { get; }

        public DicomsOnDisc Dicoms { get; }

        public Size PreviewImageSize { get; set; }

        /// <summary>
        /// Zero or below disables thinning, so every frame of a series gets a preview.
        /// </summary>
        public int TargetImageCount { get; set; }

        public int ImageSkip { get; private set; }

        public ScannerState State
        {
            get
            {
                return this.state;
            }
        }

        public Task ScanAsync(string rootPath)
        {
            return this.ScanAsync(rootPath, CancellationToken.None);
        }

        public async Task ScanAsync(string rootPath, CancellationToken cancellationToken)
        {
            if (rootPath == null)
            {
                throw new ArgumentNullException("rootPath");
            }

            // Rejects a scan while another scan or a preview load is running.
            if (this.state != ScannerState.Idle)
            {
                throw new InvalidOperationException("Can only do one operation at once");
            }

            this.ChangeState(ScannerState.Scanning);
            // Clears results of any earlier scan before new entries are added.
            this.Dicoms.Reset();

            var dicomDirPath = Path.Combine(rootPath, "DICOMDIR");
            // With a DICOMDIR, one parser call yields every entry, so progress jumps to 50 and
            // then 100 rather than advancing per file.
            if (this.fileSystem.Exists(dicomDirPath))
            {
                this.logger.LogInformation("Found DICOMDIR file");

                try
                {
                    this.ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(50));

                    var dicoms = (await this.parser.ParseDicomDirAsync(dicomDirPath)).ToArray();
                    this.logger.LogInformation("Found {0} files when parsing DICOMDIR.", dicoms.Length);

                    foreach (var dicom in dicoms)
                    {
                        this.Dicoms.Add(dicom);
                    }

                    this.ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(100));

                    // Set only after every entry is added; an exception skips it while the finally
                    // block still returns the state to Idle.
                    this.Dicoms.IsComplete = true;
                }
                finally
                {
                    this.ChangeState(ScannerState.Idle);
                }
            }
            else
            {
                var tasks = new List<Task>();

                try
                {
                    var files = this.fileSystem.GetAllFiles(rootPath, true).ToArray();
                    this.logger.LogInformation("Found {0} files.", files.Length);

                    // With no files, tasks stays empty, WhenAll completes at once, the collection
                    // is still marked complete, and no progress event is raised.
                    if (files.Length > 0)
                    {
                        var progressStatus = new ProgressStatus(files.Length);

                        foreach (var file in files)
                        {
                            // All files are parsed concurrently. A cancelled task makes WhenAll
                            // throw, which leaves IsComplete unset.
                            tasks.Add(this.ParseSingleDicom(file, progressStatus, cancellationToken));
                        }
                    }

                    await Task.WhenAll(tasks);
                    this.Dicoms.IsComplete = true;
                }
                finally
                {
                    this.ChangeState(ScannerState.Idle);
                }
            }
        }

        public Task LoadImagesForSeriesAsync(string seriesId)
        {
            return this.LoadImagesForSeriesAsync(seriesId, CancellationToken.None);
        }

        public async Task LoadImagesForSeriesAsync(string seriesId, CancellationToken cancellationToken)
        {
            if (seriesId == null)
            {
                throw new ArgumentNullException("seriesId");
            }

            // The series must already be in Dicoms, so a scan has to run first.
            if (!this.Dicoms.Series.ContainsKey(seriesId))
            {
                throw new ArgumentException("No series found with identifier " + seriesId);
            }

            if (this.PreviewImageSize.Height < 1 || this.PreviewImageSize.Width < 1)
            {
                throw new InvalidOperationException("Invalid image size");
            }

            if (this.state != ScannerState.Idle)
            {
                throw new InvalidOperationException("Can only do one operation at once");
            }

            this.ChangeState(ScannerState.CreatingPreviews);

            var files = this.Dicoms.Series[seriesId].ToArray();
            // Total frames across all files of the series, which decides the stride below.
            var imageCount = files.Sum(x => x.NumberOfFrames);
            var skip = 1;
            if (this.TargetImageCount > 0 && imageCount > this.TargetImageCount)
            {
                // Stride for thinning frames, e.g. 250 frames with a target of 100 gives
                // 250 / 100 = 2, so roughly every second frame, about 125 previews.
                skip = imageCount / this.TargetImageCount;
            }

            // Exposes the stride actually used, so callers can tell how far apart the previews
            // are.
            this.ImageSkip = skip;

            // The capacity is only a hint; a negative TargetImageCount gives none.
            var tasks = new List<Task>(Math.Max(0, 2 * this.TargetImageCount));

            foreach (var file in files)
            {
                for (var i = 0; i < file.NumberOfFrames; i++)
                {
                    // Frames are picked by file.Index plus the frame number. For example, with
                    // skip 2 and Index 3, only frame 1 (3 + 1 = 4) of frames 0 to 2 is loaded.
                    if ((file.Index + i) % skip == 0)
                    {
                        tasks.Add(this.LoadSingleImage(file, i, cancellationToken));
                    }
                }
            }

            try
            {
                await Task.WhenAll(tasks);
            }
            finally
            {
                this.ChangeState(ScannerState.Idle);
            }
        }

        private void ChangeState(ScannerState newState)
        {
            this.state = newState;
            // Raised on every transition, including the return to Idle in finally blocks, with the
            // scanner as both sender and argument.
            this.StateChanged?.Invoke(this, this);
        }

        private async Task LoadSingleImage(DicomFile dicomFile, int imageIndex, CancellationToken cancellationToken)
        {
            // Checked before any work, so frames not yet started after a cancel are skipped.
            cancellationToken.ThrowIfCancellationRequested();

            // Checks the collection first; the parser is called only when no image exists for this
            // file and frame, and a null result from it is dropped.
            var image = this.Dicoms.GetImage(dicomFile, imageIndex) ?? await this.parser.TryCreateImageAsync(dicomFile, imageIndex, this.PreviewImageSize);

            if (image != null)
            {
                this.Dicoms.Add(image, dicomFile, imageIndex);
            }
        }

        private async Task ParseSingleDicom(string path, ProgressStatus status, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A null result means the file did not parse. It is skipped but still counted toward
            // progress.
            var parsedFile = await this.parser.TryParseAsync(path);

            if (parsedFile != null)
            {
                this.Dicoms.Add(parsedFile);
            }

            // Parse tasks may finish on different threads. The lock keeps the Done increment from
            // losing counts and raises progress events one at a time, with the handler running
            // inside the lock.
            lock (status)
            {
                status.Done++;
                this.ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(status.PercentDone));
            }
        }
    }
}
