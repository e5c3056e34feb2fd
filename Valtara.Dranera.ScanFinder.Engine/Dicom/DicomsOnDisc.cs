/*
 * Collects the DICOM files found on a disc, grouped by series id, and the preview images rendered
 * for them, keyed per series by file index plus frame number. Each Add raises an event, so
 * listeners see files and images as they arrive. Each dictionary has its own lock. Every value
 * stored is a List created here, which the Add methods rely on when they cast back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Valtara.Dranera.ScanFinder.Engine.Dicom
{
    public class DicomsOnDisc
    {
        private readonly Dictionary<string, IEnumerable<DicomFile>> files;
        private readonly Dictionary<string, IEnumerable<Tuple<int, Image>>> images;

        public DicomsOnDisc()
        {
            files = new Dictionary<string, IEnumerable<DicomFile>>();
            images = new Dictionary<string, IEnumerable<Tuple<int, Image>>>();
        }

        public event EventHandler<FoundNewDicomEventArgs> FoundNewDicom;

        public event EventHandler<CreateNewImageEventArgs> CreatedNewImage;

        /// <summary>
        /// Returns the same dictionary the Add methods fill, not a snapshot.
        /// </summary>
        public IReadOnlyDictionary<string, IEnumerable<DicomFile>> Series => files;

        public IReadOnlyDictionary<string, IEnumerable<Tuple<int, Image>>> Images => images;

        public bool IsComplete { get; internal set; }

        public Image GetImage(DicomFile dicomFile, int frameNumber)
        {
            lock (images)
            {
                if (Images.ContainsKey(dicomFile.SeriesId))
                {
                    // Uses the same key as Add(Image, ...): a file with Index 10 and frame 2 looks
                    // up entry 12. Returns null when the series or the entry is missing.
                    var result = Images[dicomFile.SeriesId].FirstOrDefault(x => x.Item1 == dicomFile.Index + frameNumber);
                    if (result != null)
                    {
                        return result.Item2;
                    }
                }
            }
            return null;
        }

        public void Add(DicomFile dicomFile)
        {
            lock (files)
            {
                if (files.ContainsKey(dicomFile.SeriesId))
                {
                    (files[dicomFile.SeriesId] as List<DicomFile>).Add(dicomFile);
                }
                else
                {
                    files.Add(dicomFile.SeriesId, new List<DicomFile> { dicomFile });
                }
                // Raised while the files lock is still held, so handlers run before another thread
                // can add to any series.
                this.FoundNewDicom?.Invoke(this, new FoundNewDicomEventArgs(dicomFile));
            }
        }

        public void Add(Image image, DicomFile dicomFile, int frameNumber)
        {
            lock (images)
            {
                if (!images.ContainsKey(dicomFile.SeriesId))
                {
                    images.Add(dicomFile.SeriesId, new List<Tuple<int, Image>>());
                }

                // Key example: Index 10 and frame 3 give 13. A later add that yields 13 for this
                // series replaces the old tuple instead of adding a second one.
                var index = dicomFile.Index + frameNumber;
                var seriesImages = images[dicomFile.SeriesId] as List<Tuple<int, Image>>;
                var oldTuple = seriesImages.FirstOrDefault(x => x.Item1 == index);
                if (oldTuple != null)
                {
                    seriesImages.Remove(oldTuple);
                }

                seriesImages.Add(new Tuple<int, Image>(index, image));
                // TotalNumberCreated is the series count after any replacement, so adding an
                // existing key again leaves it unchanged.
                this.CreatedNewImage?.Invoke(
                    this, 
                    new CreateNewImageEventArgs
                    {
                        Dicom = dicomFile,
                        Image = image,
                        FrameNumber = frameNumber,
                        TotalNumberCreated = seriesImages.Count()
                    }
                );
            }
        }

        public void Reset()
        {
            lock(this.files)
            {
                this.files.Clear();
            }

            lock(this.images)
            {
                this.images.Clear();
            }

            // Each collection is cleared under its own lock, and IsComplete is reset after both.
            this.IsComplete = false;
        }
    }
}
