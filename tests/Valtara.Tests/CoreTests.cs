/*
 * Tests the Core host end to end over HTTPS SignalR. One test launches the built service as a
 * child process, and the others build it in this process through Startup with test services
 * swapped in. A lazily started shared host serves one static TestFileSystem, so changing its
 * Labels in one test reaches the drive watcher, and connected clients hear drivesModified. Every
 * connection accepts only the certificate loaded from altaren.pfx, compared by hash. Further tests
 * check that hub exceptions are logged and that the CORS preflight lets credentials through only
 * for the planning origin.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Valtara.Dranera.ScanFinder.Core;
using Valtara.Dranera.ScanFinder.Engine;
using Valtara.Dranera.ScanFinder.Engine.FileSystem;
using Xunit;

namespace Valtara.Tests
{
	public class CoreTests
	{
		/// <summary>
		/// This certificate both serves HTTPS for the hosts built here and is the only one the
		/// clients accept.
		/// </summary>
		private static readonly X509Certificate2 Certificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(AppContext.BaseDirectory, "altaren.pfx"), "<certificate-password>");
		private static readonly TestFileSystem FileSystem = new TestFileSystem();
		/// <summary>
		/// Lazy, so the shared host starts once on first use; the static FileSystem lets a test
		/// change the drives that this host reports.
		/// </summary>
		private static readonly Lazy<string> Address = new Lazy<string>(() => StartHost(services => services.AddSingleton<IFileSystem>(FileSystem)));
		private static readonly string Version = typeof(Startup).Assembly.GetName().Version.ToString();

		[Fact]
		public async Task TheServiceStartedThroughItsMainAnswersOverHttps()
		{
			// The child process is expected to listen on the fixed port 8000, unlike the hosts
			// built here, which take free ports.
			var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Valtara.Dranera.ScanFinder.Core.dll")}\" --debug") { RedirectStandardOutput = true };
			using (var service = Process.Start(start))
			{
				service.BeginOutputReadLine();
				try
				{
					// Polls every 500 ms while the process starts; connection errors are swallowed
					// for the first 59 attempts, about half a minute, and the 60th is rethrown.
					for (var attempt = 1; ; attempt++)
					{
						try
						{
							await using (var connection = await ConnectAsync("https://127.0.0.1:8000/"))
							{
								Assert.Equal(Version, await connection.InvokeAsync<string>("GetVersion"));
								break;
							}
						}
						catch (HttpRequestException) when (attempt < 60)
						{
							await Task.Delay(500);
						}
					}
				}
				finally
				{
					// Kill(true) ends the whole process tree, so the port is freed even when an
					// assertion fails.
					service.Kill(true);
				}
			}
		}

		[Fact]
		public async Task TheHubAnswersDrivesVersionAndFeatures()
		{
			await using (var connection = await ConnectAsync(Address.Value))
			{
				var drives = await connection.InvokeAsync<LogicalDrive[]>("GetDiscDrives");
				// The default TestFileSystem gives one CD drive labelled DISC, with its path built
				// as /media/ plus the label.
				Assert.Equal(("DISC", DriveType.CDRom, "/media/DISC"), (drives[0].Label, drives[0].DiskType, drives[0].Path));
				Assert.Equal(Version, await connection.InvokeAsync<string>("GetVersion"));
				Assert.Empty(await connection.InvokeAsync<string[]>("GetFeatures"));
			}
		}

		[Fact]
		public async Task ClientsHearWhenTheDrivesChange()
		{
			await using (var connection = await ConnectAsync(Address.Value))
			{
				var modified = new TaskCompletionSource<bool>();
				connection.On("drivesModified", () => modified.TrySetResult(true));

				// Changing the shared labels is the only trigger, so the watcher must notice on
				// its own within ten seconds; later tests on the shared host also see the two
				// drives.
				FileSystem.Labels = new[] { "DISC", "USB" };

				await modified.Task.WaitAsync(TimeSpan.FromSeconds(10));
			}
		}

		[Fact]
		public async Task AHubMethodThatThrowsIsLoggedAndReachesTheCaller()
		{
			var log = new CapturingLoggerProvider();
			var address = StartHost(services =>
			{
				// The Uncountable file system makes GetDiscDrives throw, while the DriveWatcher
				// gets its own countable TestFileSystem so that only the hub call meets the
				// failure.
				services.AddSingleton<IFileSystem>(new TestFileSystem { Uncountable = true });
				services.AddSingleton<IDriveWatcher>(new DriveWatcher(new TestFileSystem(), NullLoggerFactory.Instance));
				// Registering the provider as a service adds it to the host's logging, so the hub
				// pipeline's message ends up in log.Messages.
				services.AddSingleton<ILoggerProvider>(log);
			});

			await using (var connection = await ConnectAsync(address))
			{
				// The client sees only a HubException, while the log is expected to name the
				// failing action.
				await Assert.ThrowsAsync<HubException>(() => connection.InvokeAsync<LogicalDrive[]>("GetDiscDrives"));
			}

			Assert.Contains("Unhandled exception in action FileSystemHub.GetDiscDrives", log.Messages);
		}

		[Fact]
		public async Task OnlyThePlanningServiceOriginsMayCallWithCredentials()
		{
			// A plain HttpClient that accepts only the project certificate sends the CORS
			// preflight to the hub's negotiate endpoint.
			using (var client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => IsProjectCertificate(certificate) }))
			{
				foreach (var origin in new[] { "https://planning-service.example", "https://elsewhere.example" })
				{
					var preflight = new HttpRequestMessage(HttpMethod.Options, Address.Value + "signalr/FileSystemHub/negotiate");
					preflight.Headers.Add("Origin", origin);
					preflight.Headers.Add("Access-Control-Request-Method", "POST");
					var response = await client.SendAsync(preflight);
					var allowed = response.Headers.TryGetValues("Access-Control-Allow-Origin", out var origins) ? origins.Single() : null;
					var credentials = response.Headers.TryGetValues("Access-Control-Allow-Credentials", out var values) ? values.Single() : null;
					// The planning origin must be echoed back with credentials allowed, and the
					// other origin gets neither header.
					Assert.Equal(origin.Contains("planning") ? (origin, "true") : (null, null), (allowed, credentials));
				}
			}
		}

		private static bool IsProjectCertificate(X509Certificate certificate) => certificate.GetCertHashString() == Certificate.GetCertHashString();

		/// <summary>
		/// Builds the service as Program does, on a free loopback port, with test services in place.
		/// </summary>
		private static string StartHost(Action<IServiceCollection> testServices)
		{
			// Each host gets its own fresh port, so several hosts built here can run side by side.
			var url = $"https://127.0.0.1:{StandInServers.FreePort()}/";
			// ConfigureTestServices runs after Startup's own registrations, so the services given
			// here take the place of its defaults.
			new WebHostBuilder()
				.UseKestrel(x => x.ConfigureHttpsDefaults(https => https.ServerCertificate = Certificate))
				.UseContentRoot(AppContext.BaseDirectory)
				.UseStartup<Startup>()
				.ConfigureTestServices(testServices)
				.UseUrls(url)
				.Build()
				.Start();
			return url;
		}

		private static async Task<HubConnection> ConnectAsync(string address)
		{
			var connection = new HubConnectionBuilder()
				.WithUrl(address + "signalr/FileSystemHub", options =>
				{
					// Negotiation and long polling go through the HTTP handler, while WebSockets
					// use the socket options, so the certificate check has to be set on both.
					options.HttpMessageHandlerFactory = handler =>
					{
						((HttpClientHandler)handler).ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => IsProjectCertificate(certificate);
						return handler;
					};
					options.WebSocketConfiguration = socket => socket.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) => IsProjectCertificate(certificate);
				})
				.Build();
			await connection.StartAsync();
			return connection;
		}

		/// <summary>
		/// Keeps every message logged through it.
		/// </summary>
		private class CapturingLoggerProvider : ILoggerProvider, ILogger
		{
			public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();

			/// <summary>
			/// Every category gets this same object, so the messages of all loggers land in one
			/// queue, which is concurrent because the host logs from several threads.
			/// </summary>
			public ILogger CreateLogger(string categoryName) => this;

			public IDisposable BeginScope<TState>(TState state) => null;

			public bool IsEnabled(LogLevel logLevel) => true;

			public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => this.Messages.Enqueue(formatter(state, exception));

			public void Dispose()
			{
			}
		}
	}
}
