/*
 * Gets an OAuth client-credentials access token for a scope. It resolves the token service's base
 * URL through the URL provider, sends the client id and secret to that service's token endpoint,
 * and wraps the access token with an expiry shortened by a safety buffer. An error response is
 * raised as AuthenticationFailedException.
 */
using System;
using System.Threading.Tasks;
using Valtara.Bralalor.Common.Exceptions;
using IdentityModel.Client;

namespace Valtara.Bralalor.Common
{
	public class ClientCredentialsTokenProvider : ITokenProvider
	{
		private const int ExpirationSafetyBufferMinutes = 10;
		private const string StsCoreServiceIdentifier = "STS.Core";

		private readonly IUrlProvider urlProvider;
		private readonly string clientId;
		private readonly string clientSecret;

		public ClientCredentialsTokenProvider(IUrlProvider urlProvider, string clientId, string clientSecret)
		{
			this.urlProvider = urlProvider;
			this.clientId = clientId;
			this.clientSecret = clientSecret;
		}

		public async Task<Token> GetTokenAsync(string scope)
		{
			var tokenEndpointUrl = await urlProvider.GetUrlAsync(StsCoreServiceIdentifier).ConfigureAwait(false);
			// The relative path is resolved against the base URL, so a base without a trailing
			// slash loses its last path segment.
			var client = new TokenClient(new System.Net.Http.HttpClient(), new TokenClientOptions { Address = new Uri(tokenEndpointUrl, "identity/connect/token").ToString(), ClientId = this.clientId, ClientSecret = this.clientSecret });
			var response = await client.RequestClientCredentialsTokenAsync(scope).ConfigureAwait(false);

			if (response.IsError)
			{
				throw new AuthenticationFailedException(response.Error);
			}

			// For example, ExpiresIn of 3600 gives now + 60 − 10 = 50 minutes, so the token is
			// renewed before the server rejects it. This is local time, matching the DateTime.Now
			// checks in Service.
			var tokenExpirationDate = DateTime.Now.AddSeconds(response.ExpiresIn).AddMinutes(-ExpirationSafetyBufferMinutes);

			return new Token(response.AccessToken, tokenExpirationDate);
		}
	}
}
