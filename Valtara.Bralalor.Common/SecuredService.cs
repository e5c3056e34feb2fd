/*
 * Extends Service so that requests carry a bearer token. Each client request first runs the base
 * class's build-or-reuse logic, then asks the token provider for a token for the configured scope
 * and sets it as the Authorization header. The client's expiry becomes the token's expiry, so the
 * cached client is rebuilt once the token lapses.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using IdentityModel.Client;

namespace Valtara.Bralalor.Common
{
	public abstract class SecuredService : Service
	{
		private readonly ITokenProvider tokenProvider;
		private readonly string scope;

		protected SecuredService(IUrlProvider urlProvider, string serviceIdentifier, string scope, ITokenProvider tokenProvider, HttpMessageHandler messageHandler = null)
		: base(urlProvider, serviceIdentifier, messageHandler)
		{
			if (scope == null)
			{
				throw new ArgumentNullException(nameof(scope));
			}

			if (tokenProvider == null)
			{
				throw new ArgumentNullException(nameof(tokenProvider));
			}

			this.tokenProvider = tokenProvider;
			this.scope = scope;
		}

		protected override async Task<HttpClient> GetClientAsync()
		{
			var client = await base.GetClientAsync();
			// A token is requested on every call, even when the base class returned a cached
			// client.
			var token = await tokenProvider.GetTokenAsync(this.scope);

			client.SetBearerToken(token.Value);
			// Replaces the base class's 30-minute lifetime with the token's buffered expiry.
			this.ClientExpirationTime = token.ExpirationDate;
			return client;
		}
	}
}
