/*
 * Builds a ServerHttpClient for a server URL. Each call gets its own handler and HttpClient, set
 * up with a base address, a user agent, extra default headers and a certificate check.
 * CreateHttpClient does the same for the server in the current settings with the desktop user
 * agent.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Threading;
using ManicTime.Client.Storage.SslCertificates;
using ManicTime.Client.Synchronization;
using Oblatix.ManicTime.Shared;

namespace ManicTime.Client.ServerCommunication
{
	/// <summary>
	/// Makes a new client per call. A server certificate that fails validation is accepted only when its thumbprint is
	/// among the certificate exceptions.
	/// </summary>
	public class ServerHttpClientFactory
	{
		private const string DefaultUserAgentProduct = "desktop-client";
		private readonly GlobalAppSettings _appSettings;
		private readonly ISslCertificateExceptionDatabase _sslCertificateExceptionDatabase;

		public ServerHttpClientFactory(GlobalAppSettings appSettings, ISslCertificateExceptionDatabase sslCertificateExceptionDatabase)
		{
			_appSettings = appSettings;
			_sslCertificateExceptionDatabase = sslCertificateExceptionDatabase;
		}

		public ServerHttpClient CreateClient(string serverUrl, IServerHttpCredentials credentials, KeyValuePair<string, string>[] defaultRequestHeaders, string userAgentProduct)
		{
			var handler = new HttpClientHandler
			{
				ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
					errors == SslPolicyErrors.None ||
					_sslCertificateExceptionDatabase.GetAsync(certificate.Thumbprint, CancellationToken.None).GetAwaiter().GetResult() != null,
			};
			var httpClient = new HttpClient(handler) { BaseAddress = new Uri(serverUrl.EndsWith("/") ? serverUrl : serverUrl + "/") };
			// The user agent is the given product name with this assembly's version.
			httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(userAgentProduct, typeof(ServerHttpClientFactory).Assembly.GetName().Version.ToString()));
			// Null headers mean none. A header that the collection refuses is dropped without
			// error.
			foreach (var header in defaultRequestHeaders ?? new KeyValuePair<string, string>[0])
				httpClient.DefaultRequestHeaders.TryAddWithoutValidation(header.Key, header.Value);
			return new ServerHttpClient(httpClient, credentials);
		}

		/// <summary>
		/// A client of the server that the settings name first.
		/// </summary>
		public ServerHttpClient CreateHttpClient()
		{
			// The settings are read anew on each call, so a changed server URL or credentials
			// apply to the next client.
			var server = _appSettings.GetSnapshot().GetServer();
			return CreateClient(server.Url, server.Credentials, server.DefaultRequestHeaders, DefaultUserAgentProduct);
		}
	}

	public interface IServerHttpCredentials
	{
		string UserName { get; }
		string Password { get; }
	}

	public class ServerHttpCredentials : IServerHttpCredentials
	{
		public string UserName { get; set; }
		public string Password { get; set; }
	}
}
