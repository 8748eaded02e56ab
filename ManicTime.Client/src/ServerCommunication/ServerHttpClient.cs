/*
 * Sends HTTP requests to one server and wraps the answers. GetAsync<T> and PostAsync<T> give
 * JSON-typed responses and the etag overload an untyped one. All of them go through SendAsync,
 * which signs in once when credentials are given, keeps the token for every later request on this
 * instance, and turns a 401 into an authentication exception. ServerHttpResponse carries the
 * status, text content, etag and server environment id, and ServerHttpResponse<T> adds the content
 * read as JSON on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication.V3;
using ManicTime.Client.Storage.ServerCommunication;
using ManicTime.Client.Storage.ServerCommunication.V3.Resources;
using Newtonsoft.Json;

namespace ManicTime.Client.ServerCommunication
{
	/// <summary>
	/// Calls one server. With credentials, it first signs in at the token endpoint with the user name and password and
	/// then sends the bearer token it got.
	/// </summary>
	public class ServerHttpClient : IDisposable
	{
		/// <summary>
		/// Relative to the client's base address, which the factory always ends with a slash.
		/// </summary>
		public const string TokenEndpoint = "manictime/v3/token";
		public const string EnvironmentIdHeader = "X-Environment-Id";
		private readonly HttpClient _httpClient;
		private readonly IServerHttpCredentials _credentials;
		/// <summary>
		/// Null until the first request made with credentials; nothing in this class clears it
		/// afterwards.
		/// </summary>
		private string _token;

		public ServerHttpClient(HttpClient httpClient, IServerHttpCredentials credentials)
		{
			_httpClient = httpClient;
			_credentials = credentials;
		}

		public async Task<ServerHttpResponse<T>> GetAsync<T>(string requestUri, CancellationToken cancellationToken)
		{
			// The untyped response converts to the typed one through the implicit operator, which
			// also parses the content.
			return await GetAsync(requestUri, null, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// With an etag, the server answers 304 when what it has is still that version.
		/// </summary>
		public Task<ServerHttpResponse> GetAsync(string requestUri, string etag, CancellationToken cancellationToken)
		{
			return SendAsync(() =>
			{
				var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
				if (etag != null)
					request.Headers.TryAddWithoutValidation("If-None-Match", etag);
				return request;
			}, cancellationToken);
		}

		public async Task<ServerHttpResponse<T>> PostAsync<T>(string requestUri, byte[] content, string contentType, CancellationToken cancellationToken)
		{
			// The post goes through the same sending path, so it also gets the bearer token and
			// the 401 check.
			return await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, requestUri)
			{
				Content = new ByteArrayContent(content) { Headers = { ContentType = new MediaTypeHeaderValue(contentType) } },
			}, cancellationToken).ConfigureAwait(false);
		}

		public void Dispose()
		{
			// The HttpClient also disposes the handler the factory gave it.
			_httpClient.Dispose();
		}

		private async Task<ServerHttpResponse> SendAsync(Func<HttpRequestMessage> createRequest, CancellationToken cancellationToken)
		{
			// Without credentials no sign-in happens and requests go out with no Authorization
			// header.
			if (_credentials != null && _token == null)
				_token = await GetTokenAsync(cancellationToken).ConfigureAwait(false);

			// The request is built only once the token is known, so the header below can be set on
			// it.
			var request = createRequest();
			if (_token != null)
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
			using (var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false))
			{
				// A 401 throws instead of returning, so callers never see that status in a
				// response.
				if (response.StatusCode == HttpStatusCode.Unauthorized)
					throw CreateAuthenticationException(response);
				// The body is read before the response is disposed. Only the first
				// X-Environment-Id value is kept, and it is null when the header is absent.
				return new ServerHttpResponse(
					response.StatusCode,
					await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false),
					response.Headers.ETag?.Tag,
					response.Headers.TryGetValues(EnvironmentIdHeader, out var values) ? values.FirstOrDefault() : null);
			}
		}

		private async Task<string> GetTokenAsync(CancellationToken cancellationToken)
		{
			// The OAuth resource owner password grant: grant type, user name and password sent as
			// a URL-encoded form.
			var form = new FormUrlEncodedContent(new[]
			{
				new KeyValuePair<string, string>("grant_type", "password"),
				new KeyValuePair<string, string>("username", _credentials.UserName),
				new KeyValuePair<string, string>("password", _credentials.Password),
			});
			using (var response = await _httpClient.PostAsync(TokenEndpoint, form, cancellationToken).ConfigureAwait(false))
			{
				if (response.StatusCode == HttpStatusCode.Unauthorized)
					throw CreateAuthenticationException(response);
				var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
				// Only 200 and 400 bodies are parsed, since an OAuth token error comes back as
				// JSON with 400.
				var result = response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.BadRequest
					? JsonConvert.DeserializeObject<V3RopcgResponseResource>(content)
					: null;
				// Any other status leaves result null, so EnsureSuccessStatusCode throws for an
				// error status. A 2xx other than 200 passes through to the next check.
				if (result == null)
					response.EnsureSuccessStatusCode();
				// An answer with no token, such as a 400 error body or a 204, is reported as
				// invalid credentials.
				if (result?.Token == null)
					throw ManicTimeAuthenticationException.Create(new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.InvalidCredentials));
				return result.Token;
			}
		}

		/// <summary>
		/// A server asking for another scheme than a bearer token gets an unsupported method; else the credentials
		/// were refused.
		/// </summary>
		private static ManicTimeAuthenticationException CreateAuthenticationException(HttpResponseMessage response)
		{
			// Takes the scheme of the first WWW-Authenticate challenge, lowercased for comparison
			// with HttpAuthenticationMethods.Bearer.
			var scheme = response.Headers.WwwAuthenticate.FirstOrDefault()?.Scheme.ToLowerInvariant();
			// For example, a "Basic" challenge gives UnsupportedAuthenticationMethod with "basic",
			// while "Bearer" or no challenge at all gives InvalidCredentials.
			return ManicTimeAuthenticationException.Create(scheme != null && scheme != HttpAuthenticationMethods.Bearer
				? new HttpAuthenticationResult(HttpAuthenticationStatus.UnsupportedAuthenticationMethod, scheme)
				: new OAuthHttpAuthenticationResult(HttpAuthenticationStatus.InvalidCredentials));
		}
	}

	/// <summary>
	/// A server's answer with its content as text; it converts to a typed response that reads the content as JSON.
	/// </summary>
	public class ServerHttpResponse
	{
		public ServerHttpResponse(HttpStatusCode statusCode, string content, string etag, string serverEnvironmentId)
		{
			StatusCode = statusCode;
			Content = content;
			Etag = etag;
			ServerEnvironmentId = serverEnvironmentId;
		}

		public HttpStatusCode StatusCode { get; }
		public string Content { get; }
		public string Etag { get; }
		public string ServerEnvironmentId { get; }

		public bool IsSuccessStatusCode
		{
			// Every status from 200 to 299 counts, so 204 and 206 are successes but 304 is not.
			get { return (int)StatusCode >= 200 && (int)StatusCode <= 299; }
		}

		/// <summary>
		/// The server, or a proxy in front of it, answered that it is not available.
		/// </summary>
		public bool ServerIsOffline
		{
			get { return StatusCode == HttpStatusCode.BadGateway || StatusCode == HttpStatusCode.ServiceUnavailable || StatusCode == HttpStatusCode.GatewayTimeout; }
		}

		public void EnsureSuccessStatusCode()
		{
			// The message carries the status number, its name and the whole response text.
			if (!IsSuccessStatusCode)
				throw new HttpRequestException(string.Format("The server answered {0} ({1}): {2}", (int)StatusCode, StatusCode, Content), null, StatusCode);
		}
	}

	public class ServerHttpResponse<T>
	{
		private readonly ServerHttpResponse _response;

		public ServerHttpResponse(ServerHttpResponse response)
		{
			_response = response;
			// Result stays default, which is null for reference types, when the status is not 2xx
			// or the body is empty, as with a 304. Invalid JSON throws here, at conversion time.
			if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(response.Content))
				Result = JsonConvert.DeserializeObject<T>(response.Content);
		}

		public HttpStatusCode StatusCode => _response.StatusCode;
		public string Etag => _response.Etag;
		public string ServerEnvironmentId => _response.ServerEnvironmentId;
		public bool ServerIsOffline => _response.ServerIsOffline;
		public T Result { get; }

		public void EnsureSuccessStatusCode()
		{
			_response.EnsureSuccessStatusCode();
		}

		/// <summary>
		/// Lets an untyped response be returned where a typed one is expected, with the parsing
		/// done at that moment.
		/// </summary>
		public static implicit operator ServerHttpResponse<T>(ServerHttpResponse response)
		{
			return new ServerHttpResponse<T>(response);
		}
	}
}
