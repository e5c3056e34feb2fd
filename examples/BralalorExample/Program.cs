/*
 * Resolves the STS Core URL through a provider built from App.config, gets a client-credentials
 * token through that provider, then asks the Connect registry for the MyDranera URL through
 * ConnectService. One provider is shared by the token provider and the service, so its using block
 * encloses both and it is disposed last.
 */
using System;
using System.Configuration;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Valtara.Bralalor.Common;
using Valtara.Bralalor.Connect;

namespace Valtara.Bralalor.Example
{
	/// <summary>
	/// Resolves a URL through Connect, gets a client-credentials token and makes one secured call,
	/// all set up from App.config.
	/// </summary>
	public static class Program
	{
		public static async Task Main()
		{
			using (var urlProvider = ConnectUrlProvider.FromConfiguration(new MemoryCache(new MemoryCacheOptions())))
			{
				Console.WriteLine($"{ServiceIdentifiers.StsCore} resolves to {await urlProvider.GetUrlAsync(ServiceIdentifiers.StsCore)}");

				var tokenProvider = new ClientCredentialsTokenProvider(urlProvider, ConfigurationManager.AppSettings["clientId"], ConfigurationManager.AppSettings["clientSecret"]);
				var token = await tokenProvider.GetTokenAsync("connect");
				Console.WriteLine($"Token {token.Value}, used until {token.ExpirationDate}");

				using (var connect = new ConnectService(urlProvider, tokenProvider))
				{
					Console.WriteLine($"Connect answers {ServiceIdentifiers.MyDranera}: {await connect.GetServiceUrlAsync(ServiceIdentifiers.MyDranera)}");
				}
			}
		}
	}

	/// <summary>
	/// The Connect registry called as a secured service.
	/// </summary>
	public class ConnectService : SecuredService
	{
		/// <summary>
		/// Kept for the query, which needs the provider's own identifier and environment.
		/// </summary>
		private readonly ConnectUrlProvider urlProvider;

		public ConnectService(ConnectUrlProvider urlProvider, ITokenProvider tokenProvider)
			: base(urlProvider, ServiceIdentifiers.BralalorConnect, "connect", tokenProvider)
		{
			this.urlProvider = urlProvider;
		}

		public Task<string> GetServiceUrlAsync(string application)
		{
			// These three values fill the myApplication, myEnvironment and application parameters
			// that the registry endpoint in stubs/BralalorServices reads to look up
			// Registry:environment:application.
			return this.GetAsync<string>($"api/Connect/GetServiceUrl?myApplication={this.urlProvider.OwnServiceIdentifier}&myEnvironment={this.urlProvider.Environment}&application={application}");
		}
	}
}
