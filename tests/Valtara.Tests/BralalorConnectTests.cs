/*
 * Tests how ConnectUrlProvider turns a service identifier into an address. Entries of the
 * overrides dictionary are looked up first, and the provider's own connect address answers for
 * BralalorConnect. Any other identifier goes to a registry call under api/Connect/GetServiceUrl,
 * which is served by a RecordingHandler. Override values that aren't URLs instead name the
 * environment for that registry query, and answers can be kept in an IMemoryCache. The last test
 * edits the test program's own configuration file and restores it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Valtara.Bralalor.Common.Exceptions;
using Valtara.Bralalor.Connect;
using Xunit;

namespace Valtara.Tests
{
	public class BralalorConnectTests
	{
		/// <summary>
		/// The RecordingHandler serves as the provider's HTTP handler; every test here starts from
		/// environment dev and own identifier ScanFinder, with no cache unless one is passed.
		/// </summary>
		private static ConnectUrlProvider Create(RecordingHandler registry, Dictionary<string, string> overrides, IMemoryCache cache = null)
		{
			return new ConnectUrlProvider(new Uri("http://connect.test/"), "dev", "ScanFinder", overrides, cache, registry);
		}

		[Fact]
		public async Task OverridesWinOverTheRegistryAndTheWildcardSparesTheOwnIdentifier()
		{
			var registry = new RecordingHandler("\"http://registry.test/\"");
			var overrides = new Dictionary<string, string> { { "STS.Core", "http://sts.test/" }, { "*", "http://all.test/" } };
			var urls = Create(registry, overrides);

			// Overrides match without regard to case, so the STS.Core entry answers sts.core, and
			// the wildcard entry covers identifiers that have no entry of their own.
			Assert.Equal(new Uri("http://sts.test/"), await urls.GetUrlAsync("sts.core"));
			Assert.Equal(new Uri("http://all.test/"), await urls.GetUrlAsync(ServiceIdentifiers.MyDranera));
			// The connect identifier resolves to the provider's own base address without any
			// lookup.
			Assert.Equal(new Uri("http://connect.test/"), await urls.GetUrlAsync(ServiceIdentifiers.BralalorConnect));
			Assert.Empty(registry.Requests);
			// The own identifier ScanFinder is expected to skip the wildcard and go to the
			// registry, which is the first and only request.
			Assert.Equal(new Uri("http://registry.test/"), await urls.GetUrlAsync("ScanFinder"));
			Assert.Single(registry.Requests);
		}

		[Fact]
		public async Task RegistryIsQueriedInTheOverriddenEnvironmentAndCached()
		{
			var registry = new RecordingHandler("\"http://registry.test/mydranera\"");
			// These values aren't URLs, so they pick the environment of the registry query
			// instead: staging for STS.Core and test for anything else, while ScanFinder keeps
			// dev.
			var overrides = new Dictionary<string, string> { { "STS.Core", "staging" }, { "*", "test" } };
			var urls = Create(registry, overrides, new MemoryCache(new MemoryCacheOptions()));

			Assert.Equal(new Uri("http://registry.test/mydranera"), await urls.GetUrlAsync(ServiceIdentifiers.MyDranera));
			// This repeated lookup is expected to come from the cache, which is why only three
			// requests appear below; identifiers are sent lowercased.
			await urls.GetUrlAsync(ServiceIdentifiers.MyDranera);
			await urls.GetUrlAsync("STS.Core");
			await urls.GetUrlAsync("ScanFinder");

			Assert.Equal(
				new[]
				{
					"http://connect.test/api/Connect/GetServiceUrl?myApplication=ScanFinder&myEnvironment=test&application=bralalor.mydranera",
					"http://connect.test/api/Connect/GetServiceUrl?myApplication=ScanFinder&myEnvironment=staging&application=sts.core",
					"http://connect.test/api/Connect/GetServiceUrl?myApplication=ScanFinder&myEnvironment=dev&application=scanfinder",
				},
				registry.Requests.ConvertAll(r => r.Request.RequestUri.ToString()));
			Assert.Equal("application/json", registry.Requests[0].Request.Headers.Accept.ToString());
		}

		[Fact]
		public async Task RegistryAnswersThatAreNoUrlOrAFailureThrowServiceCallFailed()
		{
			var registry = new RecordingHandler("\"not a url\"");
			// With null overrides, every lookup goes to the registry.
			var urls = Create(registry, null);

			// A JSON string that isn't a valid URI is expected to surface as
			// ServiceCallFailedException with a UriFormatException inside.
			Assert.IsType<UriFormatException>((await Assert.ThrowsAsync<ServiceCallFailedException>(() => urls.GetUrlAsync("STS.Core"))).InnerException);
			registry.Status = HttpStatusCode.NotFound;
			Assert.Equal(HttpStatusCode.NotFound, (await Assert.ThrowsAsync<ServiceCallFailedException>(() => urls.GetUrlAsync("STS.Core"))).StatusCode);
		}

		[Fact]
		public async Task FromConfigurationReadsTheApplicationSettings()
		{
			// The expected values come from the appSettings of the test program's configuration
			// file, not from arguments.
			var urls = ConnectUrlProvider.FromConfiguration(null);

			Assert.Equal("dev", urls.Environment);
			Assert.Equal("ScanFinder", urls.OwnServiceIdentifier);
			Assert.Equal(new Uri("http://sts.test/"), await urls.GetUrlAsync("STS.Core"));
			Assert.Equal(new Uri("http://connect.test/"), await urls.GetUrlAsync(ServiceIdentifiers.BralalorConnect));

			// Removing the key and refreshing the cached appSettings section makes the next read
			// see it as missing; the finally block puts it back as dev, the value the first half
			// of this test expects, so later tests and runs still find it.
			var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			configuration.AppSettings.Settings.Remove("connect:Environment");
			configuration.Save();
			ConfigurationManager.RefreshSection("appSettings");
			try
			{
				var missing = Assert.Throws<InvalidOperationException>(() => ConnectUrlProvider.FromConfiguration(null));
				Assert.Equal("Missing application setting: 'connect:Environment'", missing.Message);
			}
			finally
			{
				configuration.AppSettings.Settings.Add("connect:Environment", "dev");
				configuration.Save();
				ConfigurationManager.RefreshSection("appSettings");
			}
		}
	}
}
