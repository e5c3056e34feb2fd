/*
 * Tests the scan engine on the DICOM sample files under Data. A scanner made by
 * DicomScannerFactory reads either a loose folder or a disc with a DICOMDIR index, groups the
 * files by series id, reports progress and state through events, and renders previews for one
 * series at a time. Further tests cover the session manager's size limit and eviction order, the
 * drive watcher's change events, and the block uploader against the HTTP servers of
 * StandInServers. Two tests write on a worker thread while the test thread reads, and pass only if
 * neither side throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Valtara.Dranera.ScanFinder.Engine;
using Valtara.Dranera.ScanFinder.Engine.Dicom;
using Valtara.Dranera.ScanFinder.Engine.Dicom.Session;
using Valtara.Dranera.ScanFinder.Engine.FileSystem;
using Xunit;

namespace Valtara.Tests
{
	public class EngineTests
	{
		private static readonly string Loose = Path.Combine(AppContext.BaseDirectory, "Data", "Loose");
		private static readonly string Disc = Path.Combine(AppContext.BaseDirectory, "Data", "Disc");

		/// <summary>
		/// The real file system and parser are used, so these tests read the sample files on disk.
		/// </summary>
		private static DicomScannerFactory CreateFactory() => new DicomScannerFactory(new DefaultFileSystem(), new DicomParser(), NullLoggerFactory.Instance);

		[Fact]
		public async Task ScanningAFolderGroupsTheScansBySeries()
		{
			var scanner = CreateFactory().CreateScanner("session");
			// A missing folder is expected to throw even before any event handler is attached.
			await Assert.ThrowsAsync<DirectoryNotFoundException>(() => scanner.ScanAsync(Path.Combine(Loose, "missing")));
			var progress = new List<int>();
			var states = new List<ScannerState>();
			scanner.ProgressChanged += (s, e) => progress.Add(e.Progress);
			scanner.StateChanged += (s, e) => states.Add(e.State);

			await scanner.ScanAsync(Loose);

			Assert.Equal(new[] { "1.2.3.1", "1.2.3.2" }, scanner.Dicoms.Series.Keys.OrderBy(x => x));
			var images = scanner.Dicoms.Series["1.2.3.1"].OrderBy(x => x.Index).ToArray();
			Assert.Equal(new[] { "a1.dcm", "a2.dcm" }, images.Select(x => Path.GetFileName(x.Path)));
			// Both images of the first series carry the same patient and dates and are marked out
			// of date; the multi-frame file below has an empty creation date and isn't out of
			// date.
			Assert.All(images, x => Assert.Equal(("DOE, John", "1980-01-02", "2020-03-01", true, 1), (x.PatientName, x.PatientBirthDate, x.CreationDate, x.IsOutDated, x.NumberOfFrames)));
			var multiFrame = Assert.Single(scanner.Dicoms.Series["1.2.3.2"]);
			Assert.Equal(("ROE, Jane", "1990-03-03", string.Empty, false, 3), (multiFrame.PatientName, multiFrame.PatientBirthDate, multiFrame.CreationDate, multiFrame.IsOutDated, multiFrame.NumberOfFrames));
			// Five progress reports end at 100, and the state goes to Scanning and back to Idle
			// once.
			Assert.Equal(5, progress.Count);
			Assert.Equal(100, progress.Last());
			Assert.True(scanner.Dicoms.IsComplete);
			Assert.Equal(new[] { ScannerState.Scanning, ScannerState.Idle }, states);
		}

		[Fact]
		public async Task ScanningADiscReadsItsDicomDirIndex()
		{
			var scanner = CreateFactory().CreateScanner("session");
			var progress = new List<int>();
			scanner.ProgressChanged += (s, e) => progress.Add(e.Progress);

			await scanner.ScanAsync(Disc);

			var images = Assert.Single(scanner.Dicoms.Series, x => x.Key == "1.2.3.3").Value.ToArray();
			// On a disc, the paths come from the DICOMDIR index, and the images are numbered 1 and
			// 2 in index order.
			Assert.Equal(new[] { Path.Combine(Disc, "IMAGES", "IM1"), Path.Combine(Disc, "IMAGES", "IM2") }, images.Select(x => x.Path));
			Assert.Equal(new[] { 1, 2 }, images.Select(x => x.Index));
			Assert.All(images, x => Assert.Equal(("SMITH, Anna", "1975-05-05", "2024-01-01", true), (x.PatientName, x.PatientBirthDate, x.CreationDate, x.IsOutDated)));
			// Two indexed images give one report each, 50 then 100.
			Assert.Equal(new[] { 50, 100 }, progress);
			Assert.True(scanner.Dicoms.IsComplete);
		}

		[Fact]
		public async Task SeriesSummariesKeepSeriesOfMoreThanOneFrame()
		{
			var scanner = CreateFactory().CreateScanner("session");
			await scanner.ScanAsync(Loose);
			scanner.Dicoms.Add(new DicomFile { SeriesId = "single", Index = 1 });

			var series = DicomSeries.FromScanner(scanner).OrderBy(x => x.DicomSeriesId).ToArray();

			Assert.Equal(new[] { "1.2.3.1", "1.2.3.2" }, series.Select(x => x.DicomSeriesId));
			Assert.Equal(new[] { 2, 3 }, series.Select(x => x.NumberOfImages));
			Assert.Equal(("DOE, John", "1980-01-02", "2020-03-01", true), (series[0].PatientName, series[0].PatientBirthDate, series[0].CreationDate, series[0].OutDated));
		}

		[Fact]
		public async Task PreviewsAreMadeForEachKeptFrame()
		{
			// The test works on a temporary copy because it deletes a file later.
			var folder = Directory.CreateTempSubdirectory().FullName;
			Array.ForEach(Directory.GetFiles(Loose), x => File.Copy(x, Path.Combine(folder, Path.GetFileName(x))));
			var scanner = CreateFactory().CreateScanner("session");
			await scanner.ScanAsync(folder);
			// An 8 by 8 size keeps rendering cheap; the pixel checks then expect frame 1 dark at
			// the top left and bright at the top right, and frame 2 bright at the top left.
			scanner.PreviewImageSize = new Size(8, 8);

			await scanner.LoadImagesForSeriesAsync("1.2.3.2");

			var previews = scanner.Dicoms.Images["1.2.3.2"].OrderBy(x => x.Item1).ToArray();
			Assert.Equal(new[] { 1, 2, 3 }, previews.Select(x => x.Item1));
			var first = (Bitmap)previews[0].Item2;
			var second = (Bitmap)previews[1].Item2;
			Assert.Equal(new Size(8, 8), first.Size);
			Assert.InRange(first.GetPixel(0, 0).R, 0, 63);
			Assert.InRange(first.GetPixel(7, 0).R, 192, 255);
			Assert.InRange(second.GetPixel(0, 0).R, 192, 255);

			await scanner.ScanAsync(folder);
			// With a target of one image for three frames, the skip becomes 3 and only frame 3 is
			// kept.
			scanner.TargetImageCount = 1;
			await scanner.LoadImagesForSeriesAsync("1.2.3.2");
			Assert.Equal(3, scanner.ImageSkip);
			Assert.Equal(3, Assert.Single(scanner.Dicoms.Images["1.2.3.2"]).Item1);
			// A negative target is expected to keep all three frames.
			scanner.TargetImageCount = -1;
			await scanner.LoadImagesForSeriesAsync("1.2.3.2");
			Assert.Equal(3, scanner.Dicoms.Images["1.2.3.2"].Count());

			// With a1.dcm gone, only a2, index 2, gets a preview: the missing file is skipped
			// instead of failing the whole call.
			File.Delete(Path.Combine(folder, "a1.dcm"));
			await scanner.LoadImagesForSeriesAsync("1.2.3.1");
			Assert.Equal(2, Assert.Single(scanner.Dicoms.Images["1.2.3.1"]).Item1);

			var race = new DicomFile { SeriesId = "race" };
			// 200000 writes cycle through frames 0 to 99 of one series on a worker, while this
			// thread keeps reading frame 99.
			var replacing = Task.Run(() => Enumerable.Range(0, 200000).ToList().ForEach(x => scanner.Dicoms.Add(first, race, x % 100)));
			while (!replacing.IsCompleted)
			{
				scanner.Dicoms.GetImage(race, 99);
			}

			await replacing;
			Directory.Delete(folder, true);
		}

		[Fact]
		public async Task PreviewsAreRefusedForUnknownSeriesEmptySizesAndWhileBusy()
		{
			var scanner = CreateFactory().CreateScanner("session");
			await scanner.ScanAsync(Loose);
			Exception refused = null;
			// While previews are being made, the handler starts a scan and keeps the inner
			// exception of the faulted task, which is checked below.
			scanner.StateChanged += (s, e) => refused = e.State == ScannerState.CreatingPreviews ? e.ScanAsync(Loose).Exception?.InnerException : refused;

			await Assert.ThrowsAsync<ArgumentException>(() => scanner.LoadImagesForSeriesAsync("unknown"));
			await scanner.LoadImagesForSeriesAsync("1.2.3.1");
			Assert.Equal("Can only do one operation at once", Assert.IsType<InvalidOperationException>(refused).Message);
			// An empty preview size is refused with its own message.
			scanner.PreviewImageSize = Size.Empty;
			Assert.Equal("Invalid image size", (await Assert.ThrowsAsync<InvalidOperationException>(() => scanner.LoadImagesForSeriesAsync("1.2.3.1"))).Message);
		}

		[Fact]
		public async Task SessionsKeepOneScannerEachAndEvictTheLeastRecentlyUsed()
		{
			var sessions = new SessionManager(CreateFactory(), NullLoggerFactory.Instance);
			var changes = new List<ScannerState>();
			OnScannerStateChangedHandler handler = scanner =>
			{
				changes.Add(scanner.State);
				return Task.CompletedTask;
			};

			var first = sessions.GetOrCreateSession("a", handler);
			Assert.Same(first, sessions.GetOrCreateSession("a", handler));
			// The handler sees each state change of the session's scanner, Scanning and then Idle.
			await first.Scanner.ScanAsync(Path.Combine(Disc, "IMAGES"));
			Assert.Equal(new[] { ScannerState.Scanning, ScannerState.Idle }, changes);

			// After a, ids b to e fill five sessions; a is then touched again, so when f arrives b
			// is the least recently used and is evicted, which means at most five sessions are
			// kept.
			foreach (var id in new[] { "b", "c", "d", "e", "a", "f" })
			{
				sessions.GetOrCreateSession(id, handler);
			}

			Assert.False(sessions.ContainsSession("b"));
			Assert.All(new[] { "a", "c", "d", "e", "f" }, x => Assert.True(sessions.ContainsSession(x)));
			Assert.Equal("a", sessions.LookupSession(first.Scanner).Key);
			sessions.RemoveSession("a");
			Assert.False(sessions.ContainsSession("a"));
			// After removal, the lookup gives a pair with a null key rather than throwing.
			Assert.Null(sessions.LookupSession(first.Scanner).Key);

			// 20000 creations on a worker keep evicting sessions while this thread looks up the
			// removed scanner.
			var creating = Task.Run(() => Enumerable.Range(0, 20000).ToList().ForEach(x => sessions.GetOrCreateSession("new" + x, handler)));
			while (!creating.IsCompleted)
			{
				sessions.LookupSession(first.Scanner);
			}

			await creating;
		}

		[Fact]
		public async Task DriveWatcherReportsOnlyAChangedDriveSet()
		{
			var fileSystem = new TestFileSystem();
			using (var watcher = new DriveWatcher(fileSystem, NullLoggerFactory.Instance))
			{
				var changed = new TaskCompletionSource<DrivesChangedEventArgs>();
				watcher.OnDrivesChanged += (s, e) => changed.TrySetResult(e);

				// A check made while the drive set is unchanged reports no change.
				Assert.False(watcher.CheckForFileSystemChanges());
				// The added drive has to be picked up by the watcher's own polling and raised as
				// an event.
				fileSystem.Labels = new[] { "DISC", "USB" };

				var drives = (await changed.Task.WaitAsync(TimeSpan.FromSeconds(10))).Drives.ToArray();
				Assert.Equal(new[] { "DISC", "USB" }, drives.Select(x => x.Label));
				// The new drive keeps the TestFileSystem's path form and CD type.
				Assert.Equal(("/media/USB", DriveType.CDRom), (drives[1].Path, drives[1].DiskType));
			}
		}
	
		[Fact]
		public async Task FilesAreUploadedInBlocksThenCommitted()
		{
			// 3 MiB plus 100 bytes is reported as four blocks, three full 1 MiB ones and a
			// 100-byte tail; Random(1) keeps the bytes the same on every run.
			var content = new byte[(3 * 1024 * 1024) + 100];
			new Random(1).NextBytes(content);
			var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dcm");
			File.WriteAllBytes(path, content);
			var uploader = new MyDraneraServiceUploaderFactory().CreateUploaderForUrl(StandInServers.Address.ToString());
			var blocks = new List<(int, int)>();

			var result = await uploader.UploadAsync(path, "order1", CancellationToken.None, (n, count) => blocks.Add((n, count)));
			// The commit files the upload result under the order and the dicom folder, where the
			// server writes the file that is compared byte for byte.
			await uploader.CommitAsync("order1", "dicom", new[] { result }, CancellationToken.None);

			Assert.Equal(new[] { (1, 4), (2, 4), (3, 4), (4, 4) }, blocks);
			Assert.Equal(content, File.ReadAllBytes(Path.Combine(StandInServers.UploadFolder, "order1", "dicom", Path.GetFileName(path))));
			File.Delete(path);
		}

		[Fact]
		public async Task RefusedUnreachableAndCancelledUploadsStop()
		{
			var factory = new MyDraneraServiceUploaderFactory();
			var uploader = factory.CreateUploaderForUrl(StandInServers.Address.ToString());
			var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			// 2 MiB plus one byte makes three blocks, so a cancel after the first one is seen
			// before the rest are sent.
			File.WriteAllBytes(path, new byte[(2 * 1024 * 1024) + 1]);

			var lost = new UploadResult { FileId = "unknown", FileName = "lost.dcm", BlockCount = 1 };
			// A file id the server doesn't know makes the commit fail with status 400, and the
			// message names the file and block.
			var refused = await Assert.ThrowsAsync<UploadFailedException>(() => uploader.CommitAsync("order2", "dicom", new[] { lost }, CancellationToken.None));
			Assert.Contains("400", refused.Message);
			Assert.Contains("lost.dcm block 1", refused.Message);

			// A freshly found free port has no listener, so the upload fails with an
			// HttpRequestException inside.
			var unreachable = factory.CreateUploaderForUrl($"http://127.0.0.1:{StandInServers.FreePort()}");
			var failed = await Assert.ThrowsAsync<UploadFailedException>(() => unreachable.UploadAsync(path, "order2", CancellationToken.None, null));
			Assert.IsType<HttpRequestException>(failed.InnerException);

			var cancellation = new CancellationTokenSource();
			var blocks = new List<int>();
			// The progress callback cancels after block 1; the call must then throw an
			// OperationCanceledException or a subclass, and no second block may be reported.
			await Assert.ThrowsAnyAsync<OperationCanceledException>(() => uploader.UploadAsync(path, "order2", cancellation.Token, (n, count) =>
			{
				blocks.Add(n);
				cancellation.Cancel();
			}));
			Assert.Equal(new[] { 1 }, blocks);
			File.Delete(path);
		}
	}
}
