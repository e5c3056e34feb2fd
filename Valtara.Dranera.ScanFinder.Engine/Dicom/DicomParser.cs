/*
 * Pulls patient and series metadata out of DICOM files, either one file at a time or by walking a
 * DICOMDIR index, and renders single frames into scaled bitmaps. Missing dates are read with a
 * year-3000 default, shown as empty strings, and known dates are written as yyyy-MM-dd.
 * TryParseAsync and ParseDicomDirAsync both build the engine's DicomFile records and share
 * FormatPatientName for the name. TryCreateImageAsync needs only the Path of such a record,
 * because it reopens the file itself to render.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

using Dicom.Imaging;

namespace Valtara.Dranera.ScanFinder.Engine.Dicom
{
    using global::Dicom;
    using global::Dicom.Media;

    public class DicomParser : IDicomParser
    {
        /// <summary>
        /// Static, so rendering and the unmanaged pixel copy are serialized across every parser
        /// instance, not just within one.
        /// </summary>
        private static readonly object ImageGenerationLock = new object();

        /// <summary>
        /// TryParseAsync rejects these extensions before opening the file. Entries are lowercase
        /// and have no leading dot, to match the normalized extension.
        /// </summary>
        private static readonly string[] ExtensionBlackList = new[]
{
            "exe",
            "dll",
            "ini",
            "sys",
            "htm",
            "html",
            "nfo",
            "xls",
            "xlsx",
            "doc",
            "docx",
            "jpg",
            "jpeg",
            "bmp",
            "png",
            "tif",
            "tiff",
            "xml",
            "stl",
            "txt",
            "pdf",
            "zip",
            "ico",
        };

        /// <summary>
        /// Used both to create the bitmap and to lock it, so the locked buffer has the same 32-bit
        /// ARGB layout the bitmap was created with.
        /// </summary>
        private const PixelFormat ImagePixelFormat = PixelFormat.Format32bppArgb;

        /// <summary>
        /// Returns null for a blacklisted extension, for a null open result, or when the library
        /// throws DicomFileException; other exception types reach the caller.
        /// </summary>
        public async Task<DicomFile> TryParseAsync(string path)
        {
            // quick test for known non-dicom files
            var extension = Path.GetExtension(path);
            if (!string.IsNullOrWhiteSpace(extension))
            {
                // Drops the leading dot and lowercases, so "Scan.JPG" becomes "jpg" and is
                // rejected; a file with no extension skips the check and is opened.
                extension = extension.ToLowerInvariant().Substring(1);
                if (ExtensionBlackList.Contains(extension))
                {
                    return null;
                }
            }

            try
            {
                var dicom = await global::Dicom.DicomFile.OpenAsync(path);
                if (dicom == null)
                {
                    return null;
                }

                // Defaults stand in for absent tags: series id "(not found)", no name, instance
                // number 0 and one frame. The year-3000 date marks an unknown date, which is
                // checked below.
                var seriesId = dicom.Dataset.Get(DicomTag.SeriesInstanceUID, "(not found)");
                var patientName = dicom.Dataset.Get(DicomTag.PatientName, (DicomPersonName) null);
                var patientBirthDate = dicom.Dataset
                    .Get(DicomTag.PatientBirthDate, new DateTime(3000, 1, 1));
                var seriesDate = dicom.Dataset
                    .Get(DicomTag.SeriesDate, new DateTime(3000, 1, 1));
                var number = dicom.Dataset.Get(DicomTag.InstanceNumber, 0);
                var numberOfFrames = dicom.Dataset.Get(DicomTag.NumberOfFrames, 1);

                // A year-3000 date becomes an empty string. IsOutDated is true only for a known
                // series date more than 365 days ago: a series dated 400 days ago is outdated,
                // while one dated 300 days ago, or an unknown one, is not.
                return new DicomFile
                {
                    Index = number,
                    SeriesId = seriesId,
                    PatientName = FormatPatientName(patientName),
                    PatientBirthDate = patientBirthDate.Year == 3000 ? string.Empty : patientBirthDate.ToString("yyyy-MM-dd"),
                    CreationDate = seriesDate.Year == 3000 ? string.Empty : seriesDate.ToString("yyyy-MM-dd"),
                    IsOutDated = seriesDate.Year != 3000 && (DateTime.Now - seriesDate).TotalDays > 365,

                    Path = path,
                    NumberOfFrames = numberOfFrames,
                };
            }
            catch (DicomFileException)
            {
                return null;
            }
        }

        /// <summary>
        /// Reopens the file at dicomFile.Path, renders the requested frame at its native size, then
        /// scales it to imageSize. Any exception gives null. The caller owns the returned bitmap.
        /// </summary>
        public async Task<Image> TryCreateImageAsync(DicomFile dicomFile, int frameNumber, Size imageSize)
        {
            try
            {
                var dicom = await global::Dicom.DicomFile.OpenAsync(dicomFile.Path);
                var image = new DicomImage(dicom.Dataset, 0);
                lock (ImageGenerationLock)
                {
                    // The rendered bytes are copied unchanged into the locked buffer from Scan0
                    // onward, so the copy relies on them forming Width x Height 32-bit pixels.
                    var bytes = image.RenderImage(frameNumber).AsBytes();
                    using (var fromUncompressed = new Bitmap(image.Width, image.Height, ImagePixelFormat))
                    {
                        var rect = new Rectangle(0, 0, fromUncompressed.Width, fromUncompressed.Height);
                        var data = fromUncompressed.LockBits(rect, ImageLockMode.WriteOnly, ImagePixelFormat);
                        Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
                        // Must come before drawing, because pixels written through Scan0 are
                        // committed to the bitmap on unlock.
                        fromUncompressed.UnlockBits(data);

                        // Not disposed here because it is the result. Returning from inside the
                        // using blocks and the lock still disposes the Graphics and the
                        // native-size bitmap, and releases the lock.
                        var newImage = new Bitmap(imageSize.Width, imageSize.Height);
                        using (var g = Graphics.FromImage(newImage))
                        {
                            g.DrawImage(fromUncompressed, 0, 0, imageSize.Width, imageSize.Height);

                            return newImage;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Walks the DICOMDIR records patient → study → series → image and returns one record per
        /// image record. Images are opened only to look up a missing birth date. A null path throws
        /// ArgumentNullException.
        /// </summary>
        public async Task<IEnumerable<DicomFile>> ParseDicomDirAsync(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            var dicomDir = await DicomDirectory.OpenAsync(path);
            // Referenced file ids are relative to the folder that holds the DICOMDIR; a bare file
            // name gives an empty folder.
            var directory = Path.GetDirectoryName(path) ?? string.Empty;

            var result = new List<DicomFile>();

            foreach (var patient in dicomDir.RootDirectoryRecordCollection)
            {
                var unknownDate = new DateTime(3000, 1, 1);

                var patientName = patient.Get(DicomTag.PatientName, (DicomPersonName) null);
                var patientBirthDate = patient.Get(DicomTag.PatientBirthDate, unknownDate);

                foreach (var study in patient.LowerLevelDirectoryRecordCollection)
                {
                    // The creation date comes from the study date, so every series in a study
                    // shares it.
                    var creationDate = study.Get(DicomTag.StudyDate, unknownDate);
                    foreach (var series in study.LowerLevelDirectoryRecordCollection)
                    {
                        var seriesId = series.Get(DicomTag.SeriesInstanceUID, "(not found)");
                        // Limits the birth-date lookup to the first image of each series. A date
                        // found there stays in patientBirthDate for the patient's later series; if
                        // none is found, the next series tries again.
                        var tryGetBirthDate = true;
                        foreach (var image in series.LowerLevelDirectoryRecordCollection)
                        {
                            var paths = image.Get(DicomTag.ReferencedFileID, new string[0]);
                            var number = image.Get(DicomTag.InstanceNumber, 0);
                            // Folds the path components onto the folder, e.g. folder D:\Disc with
                            // ids ["DICOM","IMG1"] gives D:\Disc\DICOM\IMG1. With no components,
                            // the result is just the folder.
                            var imagePath = paths.Aggregate(directory, Path.Combine);
                            if (patientBirthDate.Year == 3000 && tryGetBirthDate)
                            {
                                // An open that throws DicomException leaves the date unknown; any
                                // other exception propagates out of the whole walk.
                                try
                                {
                                    var imageFile = await global::Dicom.DicomFile.OpenAsync(imagePath);
                                    patientBirthDate = imageFile.Dataset.Get(DicomTag.PatientBirthDate, unknownDate);
                                }
                                catch (DicomException)
                                {
                                }
                            }

                            tryGetBirthDate = false;

                            result.Add(new DicomFile
                            {
                                Path = imagePath,
                                Index = number,
                                SeriesId = seriesId,
                                PatientBirthDate = patientBirthDate.Year == 3000 ? string.Empty : patientBirthDate.ToString("yyyy-MM-dd"),
                                CreationDate = creationDate.Year == 3000 ? string.Empty : creationDate.ToString("yyyy-MM-dd"),
                                IsOutDated = (creationDate.Year != 3000 && (DateTime.Now - creationDate).TotalDays > 365),
                                PatientName = FormatPatientName(patientName),
                            });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gives the last name in upper case, a comma, then the first name in lower case with a
        /// capital initial: last "ab" and first "cD" give "AB, Cd". A null name gives "N.A."; an
        /// empty first name gives the last name followed by one space.
        /// </summary>
        private string FormatPatientName(DicomPersonName patientName)
        {
            if (patientName == null)
            {
                return "N.A.";
            }

            var first = patientName.First ?? string.Empty;
            var last = patientName.Last ?? string.Empty;

            last = last.ToUpperInvariant();
            first = first.ToLowerInvariant();
            if (first.Any())
            {
                first = char.ToUpperInvariant(first[0]) + first.Substring(1);
            }

            return $"{last}{(first.Any() ? "," : string.Empty)} {first}";
        }
    }
}
