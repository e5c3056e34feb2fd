/*
 * Scans a folder with a scanner from DicomScannerFactory and prints each series it found. It then
 * loads and saves one preview of the first series. Given an upload URL and an order id, it also
 * uploads every file of that series in turn and commits them together. It exits with 1 for a wrong
 * argument count and with 0 otherwise, even when no series is found.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Valtara.Dranera.ScanFinder.Engine;
using Valtara.Dranera.ScanFinder.Engine.Dicom;
using Valtara.Dranera.ScanFinder.Engine.FileSystem;

namespace Valtara.Dranera.ScanFinder.Example
{
    /// <summary>
    /// Scans a folder as the service's registrations would, prints its series, saves the first
    /// preview of the first series as preview.png and, given an upload URL and order id, uploads
    /// that series' files and commits them.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Two arguments are refused, because an upload URL is of no use without an order id.
            if (args.Length != 1 && args.Length != 3)
            {
                Console.Error.WriteLine("Usage: ScanFinderExample <folder> [<upload url> <order id>]");
                return 1;
            }

            var scanner = new DicomScannerFactory(new DefaultFileSystem(), new DicomParser(), NullLoggerFactory.Instance).CreateScanner("example");
            await scanner.ScanAsync(args[0]);
            var series = DicomSeries.FromScanner(scanner).ToArray();
            foreach (var item in series)
            {
                Console.WriteLine($"{item.DicomSeriesId}: {item.PatientName}, born {item.PatientBirthDate}, created {item.CreationDate}{(item.OutDated ? " (outdated)" : string.Empty)}, {item.NumberOfImages} images");
            }

            if (series.Length == 0)
            {
                Console.WriteLine("No series found");
                return 0;
            }

            var seriesId = series[0].DicomSeriesId;
            // The size is set before LoadImagesForSeriesAsync, the call that makes this series'
            // previews.
            scanner.PreviewImageSize = new Size(256, 256);
            await scanner.LoadImagesForSeriesAsync(seriesId);
            // If the series has no entry in Images, no file is written.
            if (scanner.Dicoms.Images.TryGetValue(seriesId, out var previews))
            {
                var path = Path.GetFullPath("preview.png");
                previews.OrderBy(x => x.Item1).First().Item2.Save(path, ImageFormat.Png);
                Console.WriteLine($"Preview of {seriesId} saved to {path}");
            }

            if (args.Length == 3)
            {
                var uploader = new MyDraneraServiceUploaderFactory().CreateUploaderForUrl(args[1]);
                var results = new List<UploadResult>();
                // Files go up in Index order, and each upload is awaited before the next, so
                // results keeps that order.
                foreach (var file in scanner.Dicoms.Series[seriesId].OrderBy(x => x.Index))
                {
                    results.Add(await uploader.UploadAsync(file.Path, args[2], CancellationToken.None, (n, count) => Console.WriteLine($"{Path.GetFileName(file.Path)}: block {n} of {count}")));
                }

                // The commit follows every upload. The endpoint in stubs/BralalorServices answers
                // 400 if any block from 1 to BlockCount of a file is missing; otherwise it writes
                // each file under UploadFolder/orderId/dicom.
                await uploader.CommitAsync(args[2], "dicom", results, CancellationToken.None);
                Console.WriteLine($"Committed {results.Count} files to order {args[2]}");
            }

            return 0;
        }
    }
}
