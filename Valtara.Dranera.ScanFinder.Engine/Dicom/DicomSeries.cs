/*
 * Summarizes a scanner's grouped DICOM files as one record per series, with the total frame count
 * and with patient data taken from the series' first file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valtara.Dranera.ScanFinder.Engine.Dicom
{
    public class DicomSeries
    {
        public string DicomSeriesId { get; set; }
        public string PatientName { get; set; }
        public string PatientBirthDate { get; set; }
        public string CreationDate { get; set; }
        public bool OutDated { get; set; }
        public int NumberOfImages { get; set; }

        /// <summary>
        /// Keeps only series with more than one frame in total. The query is deferred, so it reads
        /// the scanner's groups when enumerated.
        /// </summary>
        public static IEnumerable<DicomSeries> FromScanner(IDicomScanner scanner)
        {
            if (scanner == null)
            {
                throw new ArgumentNullException(nameof(scanner));
            }

            return scanner.Dicoms.Series
                .Where(x => x.Value.Sum(y => y.NumberOfFrames) > 1)
                .Select(x => FromFiles(x.Key, x.Value.ToArray()));
        }

        /// <summary>
        /// Patient and date fields come from series[0] alone, so an empty array throws.
        /// NumberOfImages sums the frames: files with 1, 1 and 30 frames give 32.
        /// </summary>
        public static DicomSeries FromFiles(string seriesId, DicomFile[] series)
        {
            var firstInSeries = series[0];
            return new DicomSeries
            {
                DicomSeriesId = seriesId,
                NumberOfImages = series.Sum(y => y.NumberOfFrames),
                PatientBirthDate = firstInSeries.PatientBirthDate,
                PatientName = firstInSeries.PatientName,
                CreationDate = firstInSeries.CreationDate,
                OutDated = firstInSeries.IsOutDated,
            };
        }
    }
}
