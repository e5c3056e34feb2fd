/*
 * Base for typed HTTP/JSON clients of one service. It builds an HttpClient lazily, with its base
 * address taken from the URL provider, and reuses it until ClientExpirationTime passes. GET, PUT
 * and POST helpers trace each request, send it, turn a non-success status into
 * ServiceCallFailedException, and use Newtonsoft to serialize request bodies and deserialize
 * response bodies. Subclasses can override GetClientAsync to decorate the client and move its
 * expiry.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Valtara.Bralalor.Common.Exceptions;
using Newtonsoft.Json;

namespace Valtara.Bralalor.Common
{
    public abstract class Service : IDisposable
    {
        /// <summary>
        /// After this many minutes the client is rebuilt, which also resolves the base URL again.
        /// </summary>
        private const int ServiceLifeTimeMinutes = 30;

        /// <summary>
        /// Optional handler, passed with disposeHandler false so it outlives each client it is
        /// given to.
        /// </summary>
        private readonly HttpMessageHandler messageHandler;
        private readonly IUrlProvider urlProvider;
        private readonly string serviceIdentifier;

        private HttpClient client;
        private readonly TraceSource traceSource = new TraceSource("Valtara.Bralalor.Service");

	    protected Service(IUrlProvider urlProvider, string serviceIdentifier, HttpMessageHandler messageHandler = null)
        {
            if (urlProvider == null)
            {
                throw new ArgumentNullException(nameof(urlProvider));
            }

            if (serviceIdentifier == null)
            {
                throw new ArgumentNullException(nameof(serviceIdentifier));
            }

			this.urlProvider = urlProvider;
            this.serviceIdentifier = serviceIdentifier;
            this.messageHandler = messageHandler;
        }

        /// <summary>
        /// Deadline after which GetClientAsync builds a fresh client; subclasses may overwrite it.
        /// </summary>
        protected DateTime ClientExpirationTime { get; set; }

        public void Dispose()
        {
            this.client?.Dispose();
        }

        protected virtual async Task<HttpClient> GetClientAsync()
        {
            // Example: a client built at 10:00 is reused until 10:30, and the first call after
            // that builds a new one.
            if (this.client == null || DateTime.Now > this.ClientExpirationTime)
            {
				this.client = messageHandler == null ? new HttpClient() : new HttpClient(messageHandler, false);
                // BaseAddress and Timeout are set before the client sends any request, since
                // HttpClient rejects changes to them afterwards.
                this.client.BaseAddress = await urlProvider.GetUrlAsync(serviceIdentifier);
                // Requests never time out at the HttpClient level.
                this.client.Timeout = Timeout.InfiniteTimeSpan;
                this.ClientExpirationTime = DateTime.Now.AddMinutes(ServiceLifeTimeMinutes);
            }

            return this.client;
        }

        /// <summary>
        /// Only JsonReaderException is wrapped here; the PUT and POST variants wrap
        /// JsonSerializationException instead.
        /// </summary>
        protected async Task<T> GetAsync<T>(string path)
        {
			var client = await this.GetClientAsync().ConfigureAwait(false);

            this.TraceRequest(client, HttpMethod.Get, path);

			// The response is disposed when the block exits, after its content has been read.
			using (var result = await client.GetAsync(path).ConfigureAwait(false))
			{
                await EnsureSuccessStatusCodeAsync(result).ConfigureAwait(false);

                try
                {
		            var resultContent = await result.Content.ReadAsStringAsync().ConfigureAwait(false);

		            return JsonConvert.DeserializeObject<T>(resultContent);
				}
                catch (JsonReaderException ex)
                {
                    throw new ServiceCallFailedException("JSON deserialization failed", ex);
                }
			}
        }

		/// <summary>
		/// Same flow as the typed GET, but returns the body text without deserializing it.
		/// </summary>
		protected async Task<string> GetAsync(string path)
		{
			var client = await this.GetClientAsync().ConfigureAwait(false);

            this.TraceRequest(client, HttpMethod.Get, path);

			using (var result = await client.GetAsync(path).ConfigureAwait(false))
			{
                await EnsureSuccessStatusCodeAsync(result).ConfigureAwait(false);
		        return await result.Content.ReadAsStringAsync().ConfigureAwait(false);
			}
		}

        /// <summary>
        /// The response is checked inside SendAsync, so only a successful body reaches
        /// deserialization.
        /// </summary>
        protected async Task<TResult> PutAsync<TRequest, TResult>(string url, TRequest request)
        {
            using (var result = await this.SendAsync(url, request, HttpMethod.Put).ConfigureAwait(false))
            {
                try
                {
                    var resultContent = await result.Content.ReadAsStringAsync().ConfigureAwait(false);

                    return JsonConvert.DeserializeObject<TResult>(resultContent);
                }
                catch (JsonSerializationException ex)
                {
                    throw new ServiceCallFailedException("JSON deserialization failed", ex);
                }
            }
        }

        /// <summary>
        /// Only success matters here; the response is disposed at once, and failures have already
        /// been thrown by SendAsync.
        /// </summary>
        protected async Task PutAsync<TRequest>(string url, TRequest request)
        {
            using (await this.SendAsync(url, request, HttpMethod.Put).ConfigureAwait(false))
            { }
        }

        protected async Task<TResult> PostAsync<TRequest, TResult>(string url, TRequest request)
        {
            using (var result = await this.SendAsync(url, request, HttpMethod.Post).ConfigureAwait(false))
            {
                try
                {
                    var resultContent = await result.Content.ReadAsStringAsync().ConfigureAwait(false);

                    return JsonConvert.DeserializeObject<TResult>(resultContent);
                }
                catch (JsonSerializationException ex)
                {
                    throw new ServiceCallFailedException("JSON deserialization failed", ex);
                }
            }
        }

        protected async Task PostAsync<TRequest>(string url, TRequest request)
        {
            using (await this.SendAsync(url, request, HttpMethod.Post).ConfigureAwait(false))
            { }
        }

        /// <summary>
        /// Returns the response undisposed, so the caller owns it. HttpContent passes through as it
        /// is; any other value is JSON-serialized into StringContent, which uses a text/plain UTF-8
        /// content type.
        /// </summary>
        protected async Task<HttpResponseMessage> SendAsync<TRequest>(string url, TRequest request, HttpMethod method)
        {
            var client = await this.GetClientAsync().ConfigureAwait(false);

            this.TraceRequest(client, method, url);

            var content = request as HttpContent ?? new StringContent(JsonConvert.SerializeObject(request));

			// Disposing the message also disposes its content, but the returned response stays
			// usable.
			using (var message = new HttpRequestMessage(method, url))
			{
				message.Content = content;
				
				var result = await client.SendAsync(message);

				await EnsureSuccessStatusCodeAsync(result).ConfigureAwait(false);

				return result;
			}
        }

        /// <summary>
        /// A successful response is left untouched. On failure the status, reason and body are
        /// captured for the exception before the response is disposed.
        /// </summary>
        private static async Task EnsureSuccessStatusCodeAsync(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var status = response.StatusCode;
                var reason = response.ReasonPhrase;
                var content = response.Content == null ? string.Empty : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Disposed here because the caller never receives this response.
                response.Dispose();

                throw new ServiceCallFailedException(status, reason, content);
            }
        }

        private void TraceRequest(HttpClient httpClient, HttpMethod method, string path)
        {
            // Resolves the path against BaseAddress the same way HttpClient does, so the log shows
            // the absolute URL actually requested.
            this.traceSource.TraceInformation($"{method} {new Uri(httpClient.BaseAddress, path)}");
        }
    }
}
