/*
 * Fetches the server's tag combination list with a conditional GET keyed by an ETag and converts
 * the reply into a ServerTagCombinationList. For the duration of the call a server-side
 * load-process scope from ServerSettings is held open, and a fresh HTTP client is created and
 * disposed. Any failure of the request yields null, so callers must tell null (fetch failed) apart
 * from an empty list. The returned ETag is normalised to the double-quoted form, or to null when
 * the server is offline or sent none.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V2.Client;
using Oblatix.ManicTime.UserSettings;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
    public class ServerTagCombinationListService
    {
        private readonly Oblatix.ManicTime.Shared.GlobalAppSettings _globalAppSettings;
        private readonly ServerHttpClientFactory _serverHttpClientFactory;

        public ServerTagCombinationListService(
            Oblatix.ManicTime.Shared.GlobalAppSettings globalAppSettings,
            ServerHttpClientFactory serverHttpClientFactory)
        {
            _globalAppSettings = globalAppSettings;
            _serverHttpClientFactory = serverHttpClientFactory;
        }

        public async Task<ServerTagCombinationList> GetTagCombinationListFromServerAsync(
            string etag,
            CancellationToken cancellationToken)
        {
            // Both using blocks are disposed in reverse order when the method leaves, including
            // through the early null return.
            using (_globalAppSettings.Get<ServerSettings>().BeginServerSidePerformLoadProcess())
            using (var httpClient = _serverHttpClientFactory.CreateHttpClient())
            {
                ServerHttpResponse<ServerCommunication.V2.Resources.TagCombinationListResource> response;
                try
                {
                    response = await httpClient.GetAsync(
                        ManicTimeServerClient.GetTagCombinationListApiEndpoint(),
                        etag,
                        cancellationToken);
                }
                catch (Exception)
                {
                    // Every exception, cancellation included, ends here as null instead of
                    // propagating.
                    return null;
                }

                // An empty response becomes no combinations rather than null, and an offline
                // server gives a null ETag so it is not treated as a valid validator.
                return new ServerTagCombinationList(
                    eTag: response.ServerIsOffline ? null : EnsureCacheTimestampDoubleQuoted(response.Etag),
                    tagCombinations: (response.Result?.TagCombinations ??
                    new ServerCommunication.V2.Resources.TagCombinationResource[0]).Select(tc => tc.Tags).ToArray());
            }
        }

        /// <summary>
        /// Wraps the value in double quotes unless it already has them: abc becomes "abc", "abc" is
        /// returned unchanged, and blank input becomes null.
        /// </summary>
        private string EnsureCacheTimestampDoubleQuoted(string cacheTimestamp)
        {
            if (string.IsNullOrWhiteSpace(cacheTimestamp))
            {
                return null;
            }

            // The length check makes a lone quote character count as unquoted, so it comes back as
            // three quote characters.
            if (cacheTimestamp.Length >= 2 && cacheTimestamp.StartsWith("\"") && cacheTimestamp.EndsWith("\""))
            {
                return cacheTimestamp;
            }

            return $"\"{cacheTimestamp}\"";
        }
    }
}
