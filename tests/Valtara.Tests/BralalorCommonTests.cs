/*
 * Tests the HTTP call helpers of the Common library. A Service subclass and a SecuredService
 * subclass are wired to a RecordingHandler, so each call's method, address, JSON body and
 * Authorization header can be read back after the calls. Failed statuses and unreadable answers
 * are expected to surface as ServiceCallFailedException, carrying the status, reason and body,
 * with any parse error as the inner exception. Only the token-provider test reaches real HTTP
 * servers, which StandInServers starts once.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Valtara.Bralalor.Common;
using Valtara.Bralalor.Common.Exceptions;
using Xunit;

namespace Valtara.Tests
{
	public class BralalorCommonTests
	{
		/// <summary>
		/// Opens the protected calls of Service to the tests.
		/// </summary>
		private class ItemService : Service
		{
			/// <summary>
			/// The first test expects a path such as items/1 to land under the api/ segment of this
			/// base address, so paths are resolved relative to it and the trailing slash matters.
			/// </summary>
			public ItemService(HttpMessageHandler handler) : base(new FixedUrlProvider(new Uri("http://items.test/api/")), "Items", handler)
			{
			}

			public Task<T> Get<T>(string path) => this.GetAsync<T>(path);

			public Task<string> Get(string path) => this.GetAsync(path);

			/// <summary>
			/// The request type is fixed to object so any test body can be sent, while the answer
			/// is still read as TResult.
			/// </summary>
			public Task<TResult> Put<TResult>(string path, object request) => this.PutAsync<object, TResult>(path, request);

			public Task Post(string path, object request) => this.PostAsync(path, request);

			public Task<TResult> Post<TResult>(string path, object request) => this.PostAsync<object, TResult>(path, request);
		}

		private class SecuredItemService : SecuredService
		{
			/// <summary>
			/// The scope items.read given here is what the token provider is asked for, and it
			/// shows up in the bearer header that the secured test checks.
			/// </summary>
			public SecuredItemService(ITokenProvider tokenProvider, HttpMessageHandler handler) : base(new FixedUrlProvider(new Uri("http://items.test/")), "Items", "items.read", tokenProvider, handler)
			{
			}

			public Task<string> Get(string path) => this.GetAsync(path);

			public Task Post(string path, object request) => this.PostAsync(path, request);
		}

		private class ScopeTokenProvider : ITokenProvider
		{
			/// <summary>
			/// The requested scope is echoed into the token value, so the header proves which scope
			/// the service asked for; the expiry is an hour ahead so the token is never stale
			/// during a test.
			/// </summary>
			public Task<Token> GetTokenAsync(string scope) => Task.FromResult(new Token("token-for-" + scope, DateTime.Now.AddHours(1)));
		}

		[Fact]
		public async Task ServiceCallsSendMethodPathAndJsonAndReadTheAnswer()
		{
			// Every request gets this same JSON body, so the typed read, the raw read and the PUT
			// answer all come from it.
			var handler = new RecordingHandler("{\"Name\":\"first\"}");
			var service = new ItemService(handler);

			Assert.Equal("first", (await service.Get<Item>("items/1")).Name);
			Assert.Equal("{\"Name\":\"first\"}", await service.Get("items/1"));
			// The PUT answer is the handler's fixed body rather than the item sent, which is why
			// the name read back is first and not new.
			Assert.Equal("first", (await service.Put<Item>("items/1", new Item { Name = "new" })).Name);
			await service.Post("items", new Item { Name = "other" });

			// The handler records the four calls in order, so index 2 is the PUT and index 3 the
			// POST whose bodies are checked below.
			Assert.Equal(new[] { "GET", "GET", "PUT", "POST" }, handler.Requests.Select(r => r.Request.Method.Method));
			Assert.Equal("http://items.test/api/items/1", handler.Requests[0].Request.RequestUri.ToString());
			Assert.Equal("http://items.test/api/items", handler.Requests[3].Request.RequestUri.ToString());
			Assert.Equal("{\"Name\":\"new\"}", handler.Requests[2].Content);
			Assert.Equal("{\"Name\":\"other\"}", handler.Requests[3].Content);
		}

		[Fact]
		public async Task FailedStatusAndUnreadableAnswersThrowServiceCallFailed()
		{
			var handler = new RecordingHandler("no such item", HttpStatusCode.NotFound);
			var service = new ItemService(handler);

			// A 404 makes even the Post that returns no result throw; RecordingHandler builds the
			// reason phrase as "Reason " plus the numeric status, giving Reason 404.
			var failed = await Assert.ThrowsAsync<ServiceCallFailedException>(() => service.Post("items", new Item()));
			Assert.Equal(HttpStatusCode.NotFound, failed.StatusCode);
			Assert.Equal("Reason 404", failed.ReasonPhrase);
			Assert.Equal("no such item", failed.Content);
			await Assert.ThrowsAsync<ServiceCallFailedException>(() => service.Get("items/1"));

			// With status 200, the failure can only come from deserializing: plain text gives a
			// reader error, and a JSON string where an object is expected gives a serialization
			// error, each wrapped as InnerException.
			handler.Status = HttpStatusCode.OK;
			handler.Body = "not json";
			Assert.IsType<Newtonsoft.Json.JsonReaderException>((await Assert.ThrowsAsync<ServiceCallFailedException>(() => service.Get<Item>("items/1"))).InnerException);
			handler.Body = "\"a string\"";
			Assert.IsType<Newtonsoft.Json.JsonSerializationException>((await Assert.ThrowsAsync<ServiceCallFailedException>(() => service.Post<Item>("items", new Item()))).InnerException);
		}

		[Fact]
		public async Task SecuredServiceSendsTheBearerTokenForItsScope()
		{
			var handler = new RecordingHandler("ok");
			var service = new SecuredItemService(new ScopeTokenProvider(), handler);

			await service.Get("items");
			await service.Post("items", new Item());

			// Both the GET and the POST must carry the header, so the token is attached to every
			// verb and not only to one.
			Assert.All(handler.Requests, r => Assert.Equal("Bearer token-for-items.read", r.Request.Headers.Authorization.ToString()));
		}

		[Fact]
		public async Task ClientCredentialsTokenProviderGetsATokenFromTheStandInSts()
		{
			var urls = new FixedUrlProvider(StandInServers.Address);

			// The server accepts this client id and secret; a wrong secret is expected to throw
			// AuthenticationFailedException with the server's error code as its message.
			var token = await new ClientCredentialsTokenProvider(urls, "scanfinder", "scanfinder-secret").GetTokenAsync("uploads");

			// The token is expected to be 64 characters long and to last about 50 minutes, with
			// one minute of slack either way.
			Assert.Equal(64, token.Value.Length);
			Assert.InRange(token.ExpirationDate, DateTime.Now.AddMinutes(49), DateTime.Now.AddMinutes(51));
			var refused = await Assert.ThrowsAsync<AuthenticationFailedException>(() => new ClientCredentialsTokenProvider(urls, "scanfinder", "wrong").GetTokenAsync("uploads"));
			Assert.Equal("invalid_client", refused.Message);
		}

		/// <summary>
		/// Only Name is serialized, which gives the exact JSON strings compared in the tests above.
		/// </summary>
		public class Item
		{
			public string Name { get; set; }
		}
	}
}
