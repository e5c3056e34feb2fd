using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Valtara.Bralalor.Common;
using Valtara.Dranera.ScanFinder.Engine;
using Valtara.Dranera.ScanFinder.Engine.FileSystem;

namespace Valtara.Tests
{
	/// <summary>
	/// Answers every request with one status and body, and keeps each request with its body.
	/// </summary>
	public class RecordingHandler : HttpMessageHandler
	{
		public RecordingHandler(string body, HttpStatusCode status = HttpStatusCode.OK)
		{
			this.Body = body;
			this.Status = status;
		}

		public string Body { get; set; }

		public HttpStatusCode Status { get; set; }

		public List<(HttpRequestMessage Request, string Content)> Requests { get; } = new List<(HttpRequestMessage, string)>();

		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			this.Requests.Add((request, request.Content == null ? null : await request.Content.ReadAsStringAsync()));
			return new HttpResponseMessage(this.Status) { Content = new StringContent(this.Body), ReasonPhrase = "Reason " + (int)this.Status };
		}
	}

	/// <summary>
	/// Resolves every service identifier to one address.
	/// </summary>
	public class FixedUrlProvider : IUrlProvider
	{
		private readonly Uri url;

		public FixedUrlProvider(Uri url)
		{
			this.url = url;
		}

		public Task<Uri> GetUrlAsync(string serviceIdentifier) => Task.FromResult(this.url);
	}

	/// <summary>
	/// Runs the stand-in servers of stubs/BralalorServices in this process, once, on a free
	/// loopback port, writing committed uploads to a temporary folder.
	/// </summary>
	public static class StandInServers
	{
		private static readonly Lazy<Uri> address = new Lazy<Uri>(Start);

		public static Uri Address => address.Value;

		public static string UploadFolder { get; } = Path.Combine(Path.GetTempPath(), "uploads-" + Guid.NewGuid().ToString("N"));

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static Uri Start()
		{
			var url = new Uri($"http://127.0.0.1:{FreePort()}/");
			var args = new[] { "--urls", url.ToString(), "--contentRoot", AppContext.BaseDirectory, "--UploadFolder", UploadFolder };
			new Thread(() => Assembly.Load("BralalorServices").EntryPoint.Invoke(null, new object[] { args })) { IsBackground = true }.Start();
			using (var client = new HttpClient())
			{
				for (var attempt = 0; attempt < 100; attempt++)
				{
					try
					{
						client.GetAsync(url).Wait();
						return url;
					}
					catch (AggregateException)
					{
						Thread.Sleep(100);
					}
				}
			}

			throw new TimeoutException("The stand-in servers did not start");
		}
	}

	/// <summary>
	/// Drives named by their labels, made anew on every call, and no files.
	/// </summary>
	public class TestFileSystem : IFileSystem
	{
		public string[] Labels { get; set; } = { "DISC" };

		/// <summary>
		/// When set, the drives throw as soon as they are counted.
		/// </summary>
		public bool Uncountable { get; set; }

		public LogicalDriveCollection GetLogicalDrives()
		{
			var drives = this.Labels.Select(x => this.Uncountable ? throw new IOException("The drives can't be counted") : new LogicalDrive { Label = x, DiskType = DriveType.CDRom, Path = "/media/" + x });
			return new LogicalDriveCollection { Drives = this.Uncountable ? drives : drives.ToArray() };
		}

		public IEnumerable<string> GetAllFiles(string path, bool recursive) => Enumerable.Empty<string>();

		public bool Exists(string path) => false;
	}
}
