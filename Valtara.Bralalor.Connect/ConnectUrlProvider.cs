/*
 * Resolves a service identifier to a base Uri for the calling service. Each lookup lowercases the
 * identifier and checks the optional memory cache first. It then tries an exact literal URL
 * override, then a wildcard literal override, and otherwise asks the Connect service over HTTP.
 * That request sends this service's identifier and an environment taken from the environment
 * overrides or the default. Every resolved Uri, whether it came from an override or from the
 * service, is cached for ten minutes, and the instance owns its HttpClient until Dispose.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net.Http;
using Microsoft.Extensions.Caching.Memory;
using System.Configuration;
using System.Net.Http.Headers;
using Valtara.Bralalor.Common;
using System.Threading.Tasks;
using Valtara.Bralalor.Common.Exceptions;

namespace Valtara.Bralalor.Connect
{
    public class ConnectUrlProvider : IUrlProvider, IRuntimeEnvironmentProvider, IOwnServiceIdentifierProvider, IDisposable
    {
        /// <summary>
        /// Absolute lifetime of each cached lookup: entries expire this many minutes after they are
        /// stored.
        /// </summary>
        private const int CacheDurationMinutes = 10;
        /// <summary>
        /// Maps a lowercased identifier to an environment name, for override values that are not
        /// http(s) URLs; the key "*" applies to every identifier except this service's own.
        /// </summary>
        private readonly Dictionary<string, string> environmentOverrides;
        /// <summary>
        /// Maps a lowercased identifier to a fixed Uri, checked before any HTTP call; the
        /// constructor always adds the Connect service's own location here.
        /// </summary>
        private readonly Dictionary<string, Uri> literalOverrides;
        private readonly HttpClient client;
        /// <summary>
        /// May be null, in which case nothing is cached and every GetUrlAsync call repeats the
        /// override lookup or the HTTP request.
        /// </summary>
        private readonly IMemoryCache cache;
        public ConnectUrlProvider(Uri location, string environment, string ownIdentifier, IDictionary<string, string> overrides, IMemoryCache cache) : this(location, environment, ownIdentifier, overrides, cache, null)
        {

        }

        /// <summary>
        /// A null messageHandler gives a default HttpClient; passing one lets the caller control
        /// how requests are sent, for instance in tests.
        /// </summary>
        public ConnectUrlProvider(Uri location, string environment, string ownIdentifier, IDictionary<string, string> overrides, IMemoryCache cache, HttpMessageHandler messageHandler)
        {
            if (location == null)
            {
                throw new ArgumentNullException(nameof(location));
            }

            if (environment == null)
            {
                throw new ArgumentNullException(nameof(environment));
            }

            if (ownIdentifier == null)
            {
                throw new ArgumentNullException(nameof(ownIdentifier));
            }

            this.Environment = environment;
            this.OwnServiceIdentifier = ownIdentifier;

            client = messageHandler == null ? new HttpClient() : new HttpClient(messageHandler);
            client.BaseAddress = location;
            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            this.literalOverrides = new Dictionary<string, Uri>();
            this.cache = cache;
            this.environmentOverrides = new Dictionary<string, string>();

            if (overrides != null)
            {
                foreach (var kvp in overrides)
                {
                    // Keys are lowercased to match the lowercased identifier in GetUrlAsync, so
                    // two keys that differ only in case make the second Add throw
                    // ArgumentException.
                    string key = kvp.Key?.ToLowerInvariant();
                    string value = kvp.Value;
                    if (key == null)
                    {
                        throw new ArgumentException("overrides parameter contained entry with null key");
                    }

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        throw new ArgumentException("overrides parameter contained entry with null or empty value");
                    }

                    if (value.StartsWith("http://") || value.StartsWith("https://"))
                    {
                        try
                        {
                            literalOverrides.Add(key, new Uri(value));
                        }
                        catch (UriFormatException fe)
                        {
                            throw new ArgumentException("overrides parameter contained invalid url: " + value, fe);
                        }
                    }
                    else
                    {
                        environmentOverrides.Add(key, value);
                    }
                }
            }

            // connect itself is always localoverride
            literalOverrides.Add(ServiceIdentifiers.BralalorConnect.ToLowerInvariant(), location);
        }

        public string Environment { get; }
        public string OwnServiceIdentifier { get; }

        /// <summary>
        /// Builds a provider from the connect:Url, connect:OwnIdentifier and connect:Environment
        /// app settings plus the optional connect:Overrides; a malformed connect:Url is rethrown as
        /// InvalidOperationException.
        /// </summary>
        public static ConnectUrlProvider FromConfiguration(IMemoryCache cache)
        {
            try
            {
                var connectUrlString = ConfigurationManager.AppSettings["connect:Url"];
                var ownIdentifier = ConfigurationManager.AppSettings["connect:OwnIdentifier"];
                if (ownIdentifier == null)
                {
                    throw new InvalidOperationException("Missing application setting: 'connect:OwnIdentifier'");
                }

                var runtimeEnvironment = ConfigurationManager.AppSettings["connect:Environment"];
                if (runtimeEnvironment == null)
                {
                    throw new InvalidOperationException("Missing application setting: 'connect:Environment'");
                }

                var overridesString = ConfigurationManager.AppSettings["connect:Overrides"] ?? String.Empty;
                // Parses pairs such as "STS.Core=Test;*=Dev". A key is letters, digits and dots or
                // a lone "*", a value is a run of URL characters, and the semicolon between pairs
                // is optional; text outside the pattern is skipped, and a repeated key makes
                // ToDictionary throw.
                var overrides = Regex.Matches(overridesString, "([a-zA-Z0-9\\.]+|\\*)=([a-zA-Z0-9:\\/\\.\\?\\&\\-]+);?").Cast<Match>()
                    .ToDictionary(x => x.Groups[1].Value, x => x.Groups[2].Value);

                return new ConnectUrlProvider(new Uri(connectUrlString), runtimeEnvironment, ownIdentifier, overrides, cache);
            }
            catch (UriFormatException e)
            {
                throw new InvalidOperationException("Settings did not provide a properly formatted string for 'Connect.Url'", e);
            }
        }

        /// <summary>
        /// An exception on the HTTP path leaves nothing cached, so the next call for the same
        /// identifier tries again.
        /// </summary>
        public async Task<Uri> GetUrlAsync(string identifier)
        {
            identifier = identifier.ToLowerInvariant();

            string cacheKey = $"bralalor_connect_{identifier}";
            Uri returnValue = cache?.Get(cacheKey) as Uri;

            if (returnValue != null)
            {
                return returnValue;   // serve from cache
            }

            if (this.literalOverrides.ContainsKey(identifier))
            {
                returnValue = this.literalOverrides[identifier];
            }
            // support for the well-known wildcard.
            else if (this.literalOverrides.ContainsKey("*") && (!String.Equals(identifier, this.OwnServiceIdentifier, StringComparison.OrdinalIgnoreCase)))
            {
                returnValue = this.literalOverrides["*"];
            }
            else
            {
                // Chooses the exact override, else the wildcard override unless this is the
                // caller's own identifier, else the default. For example, with overrides {"*":
                // "Dev"} and default "Prod", other services resolve in Dev while the own
                // identifier stays in Prod.
                var environment = environmentOverrides.ContainsKey(identifier) ? environmentOverrides[identifier] :
                    (environmentOverrides.ContainsKey("*") && (!String.Equals(identifier, this.OwnServiceIdentifier, StringComparison.OrdinalIgnoreCase)) ? environmentOverrides["*"] : this.Environment);

                // This relative path is resolved against the Connect location set as BaseAddress
                // in the constructor.
                var response = await client.GetAsync($"api/Connect/GetServiceUrl?myApplication={this.OwnServiceIdentifier}&myEnvironment={environment}&application={identifier}").ConfigureAwait(false);
                // A failed status is reported with its status code, reason phrase and body in
                // ServiceCallFailedException.
                if (!response.IsSuccessStatusCode)
                {
                    var statusCode = response.StatusCode;
                    var reason = response.ReasonPhrase;
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    throw new ServiceCallFailedException(statusCode, reason, body);
                }

                var connectResult = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                try
                {
                    // The body is trimmed of double quotes, so a JSON string holding a quoted URL
                    // parses as a plain Uri.
                    returnValue = new Uri(connectResult.Trim('"'));
                }
                catch (UriFormatException e)
                {
                    throw new ServiceCallFailedException($"Connect did not return a properly formatted Uri: {connectResult}", e);
                }

            }

            // DateTime.Now plus ten minutes sets an absolute expiry, so a cached address is
            // fetched again no later than ten minutes after it was stored.
            cache?.Set(cacheKey, returnValue, DateTime.Now.AddMinutes(CacheDurationMinutes));

            return returnValue;
        }
        /// <summary>
        /// Releases the owned HttpClient; GetUrlAsync calls that need HTTP fail once this has run.
        /// </summary>
        public void Dispose()
        {
            this.client.Dispose();
        }
    }
}
