/*
 * Talks to the server's v3 timeline HTTP API to create timelines, read their state, and page
 * through or append change-log entries. Every public method builds a fresh server client from the
 * same URL, credentials, default headers and fixed user agent product, then sends one request. The
 * returned TimelineResource is turned into a TimelineSynchronizationState by the shared private
 * converter. Selected HTTP status codes become null results or domain exceptions before
 * EnsureSuccessStatusCode runs, so only unmapped codes surface as generic failures. No state is
 * kept between calls beyond the constructor arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.SystemInformation;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.ServerCommunication.V3.Resources;
using ManicTime.Storage;
using Newtonsoft.Json;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Synchronization
{
    public class WebRemoteTimelineSynchronizationDatabase : IRemoteTimelineSynchronizationDatabase
    {
        private readonly ServerHttpClientFactory _serverHttpClientFactory;
        private readonly string _serverUrl;
        private readonly IServerHttpCredentials _credentials;
        /// <summary>
        /// Extra name/value headers handed to the client factory on every request.
        /// </summary>
        private readonly KeyValuePair<string, string>[] _defaultRequestHeaders;

        public WebRemoteTimelineSynchronizationDatabase(
            ServerHttpClientFactory serverHttpClientFactory,
            string serverUrl,
            IServerHttpCredentials credentials,
            KeyValuePair<string, string>[] defaultRequestHeaders)
        {
            _serverHttpClientFactory = serverHttpClientFactory;
            _serverUrl = serverUrl;
            _credentials = credentials;
            _defaultRequestHeaders = defaultRequestHeaders;
        }

        public async Task<TimelineSynchronizationState> CreateTimelineMasterAsync(
            string timelineKey,
            string name,
            ChangeLogSchemaType schemaType,
            bool isReadOnly,
            bool overwriteIfExists,
            CancellationToken cancellationToken)
        {
            // A new client is created for each call, and none is kept in a field.
            var serverHttpClient = _serverHttpClientFactory.CreateClient(
                _serverUrl,
                _credentials, _defaultRequestHeaders,
                userAgentProduct: "desktop-client");
            // Every timeline created here carries a schema-version property of 1, whatever the
            // schema type.
            var response = await serverHttpClient.PostAsync<TimelineResource>(
                    requestUri: "manictime/v3/timelines",
                    content: Encoding.UTF8.GetBytes(
                        JsonSerializerHelper.UninttendedSerialize(
                            new V3TimelinePostRequestResource(
                                timelineKey: timelineKey,
                                name: name,
                                schema: V3TimelineSchemaResource.Create(schemaType),
                                isReadOnly: isReadOnly,
                                properties: new[]
                                {
                                    new V3TimelinePropertyResource { Name = "schema-version", Value = "1" },
                                }))),
                    contentType: "application/json",
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // Any non-success status throws here; unlike GetTimelineStateAsync, no status gets
            // special handling.
            response.EnsureSuccessStatusCode();

            return CreateTimelineSynchronizationState(response.Result);
        }

        public async Task<TimelineSynchronizationState> GetTimelineStateAsync(
            string timelineKey,
            CancellationToken cancellationToken)
        {
            var serverHttpClient = _serverHttpClientFactory.CreateClient(
                _serverUrl,
                _credentials, _defaultRequestHeaders,
                userAgentProduct: "desktop-client");
            var response = await serverHttpClient.GetAsync<TimelineResource>(
                    requestUri: "manictime/v3/timelines/" + timelineKey,
                    cancellationToken)
                .ConfigureAwait(false);

            // A missing timeline is a normal outcome here and yields null, whereas
            // GetNewPublicChangesAsync treats the same 404 as an error.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }

            response.EnsureSuccessStatusCode();

            return CreateTimelineSynchronizationState(response.Result);
        }

        /// <summary>
        /// Lists all timelines and picks the one whose home environment id equals the server
        /// environment id in the response, whose schema name matches, and which offers a
        /// manictime/addchanges link. Returns null when none matches.
        /// </summary>
        public async Task<TimelineSynchronizationState> GetServerTimelineStateAsync(
            string schemaName,
            CancellationToken cancellationToken)
        {
            var serverHttpClient = _serverHttpClientFactory.CreateClient(
                _serverUrl,
                _credentials, _defaultRequestHeaders,
                userAgentProduct: "desktop-client");
            var timelinesResponse = await serverHttpClient.GetAsync<TimelinesResource>(
                    requestUri: "manictime/v3/timelines",
                    cancellationToken)
                .ConfigureAwait(false);

            timelinesResponse.EnsureSuccessStatusCode();
            var timelines = timelinesResponse.Result;
            // SingleOrDefault throws InvalidOperationException if two or more timelines meet all
            // three conditions, so the server must hold at most one such timeline per schema.
            var timeline = timelines.Timelines.SingleOrDefault(
                t => t.HomeEnvironment.EnvironmentId == timelinesResponse.ServerEnvironmentId &&
                     t.Schema.Name == schemaName
                     && t.Links.Url("manictime/addchanges") != null);

            return timeline == null ? null : CreateTimelineSynchronizationState(timeline);
        }

        /// <summary>
        /// Reads changes after afterChangeId, at most maxChangeCount of them. A 404 becomes
        /// RemoteTimelineNotFoundException.
        /// </summary>
        public async Task<TimelineSynchroniationChanges> GetNewPublicChangesAsync(
            string timelineKey,
            RandomSequence afterChangeId,
            int maxChangeCount,
            CancellationToken cancellationToken)
        {
            var serverHttpClient = _serverHttpClientFactory.CreateClient(
                _serverUrl,
                _credentials, _defaultRequestHeaders,
                userAgentProduct: "desktop-client");
            var response = await serverHttpClient.GetAsync<TimelineResource>(
                    requestUri:
                    $"manictime/v3/timelines/{timelineKey}/changes?afterId={afterChangeId}&maxCount={maxChangeCount}",
                    cancellationToken)
                .ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new RemoteTimelineNotFoundException(timelineKey);
            }

            response.EnsureSuccessStatusCode();
            var changes = response.Result;
            // The change resources are converted eagerly with ToArray, so conversion errors
            // surface here rather than when the caller enumerates.
            var newChanges = changes.Changes.Select(c => c.CreateChange()).ToArray();

            // The state is the timeline's as the server answered with this page.
            return new TimelineSynchroniationChanges(CreateTimelineSynchronizationState(changes), newChanges);
        }

        /// <summary>
        /// Appends changes under optimistic concurrency: the request carries the expected home
        /// environment and last change id, and the status the server answers with decides which
        /// exception, if any, is thrown. On success the returned state is the timeline after the
        /// append.
        /// </summary>
        public async Task<TimelineSynchronizationState> AddPublicChangesAsync(
            string timelineKey,
            ChangeLogSchemaType schemaType,
            string expectedEnvironmentId,
            RandomSequence expectedLastChangeId,
            Change[] changes,
            string publicChangeLogLockKey,
            CancellationToken cancellationToken)
        {
            var serverHttpClient = _serverHttpClientFactory.CreateClient(
                _serverUrl,
                _credentials, _defaultRequestHeaders,
                userAgentProduct: "desktop-client");
            // A null expectedLastChangeId does not throw; the null-conditional call leaves the
            // field null in the request body.
            var response = await serverHttpClient.PostAsync<TimelineResource>(
                    requestUri: "manictime/v3/timelines/" + timelineKey,
                    content: Encoding.UTF8.GetBytes(
                        JsonSerializerHelper.UninttendedSerialize(
                            new V3ChangesPostRequestResource {
                                Schema = V3TimelineSchemaResource.Create(schemaType),
                                ExpectedEnvironmentId = expectedEnvironmentId,
                                ExpectedLastChangeId = expectedLastChangeId?.ToString(),
                                Changes = changes.Select(V3ChangeResource.Create).ToArray() })),
                    contentType: "application/json",
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // These three checks must come before EnsureSuccessStatusCode. Otherwise 423, 409 and
            // 422 would all throw its generic exception, and callers could not tell apart a
            // timeline locked by another writer, one changed since the expected last change id,
            // and an oversized batch.
            if (response.StatusCode == HttpStatusCode.Locked)
            {
                throw new TimelineIsBeingChangedException();
            }

            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                throw new TimelineHasChangedException();
            }

            if (response.StatusCode == HttpStatusCode.UnprocessableEntity)
            {
                throw new ChangeTooLargeException();
            }

            response.EnsureSuccessStatusCode();

            return CreateTimelineSynchronizationState(response.Result);
        }

        /// <summary>
        /// The method is not async, so the exception is thrown directly at the call instead of
        /// being carried by a returned task.
        /// </summary>
        public Task UnlockPublicIfLockedAsync(string timelineKey, string lockKey, CancellationToken cancellationToken)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Maps a server timeline resource to the synchronization state. Both change ids go through
        /// RandomSequence.Parse, so its handling of a missing id decides what a timeline with no
        /// changes yields.
        /// </summary>
        private static TimelineSynchronizationState CreateTimelineSynchronizationState(
            TimelineResource timeline)
        {
            return new TimelineSynchronizationState(
                timelineKey: timeline.TimelineKey,
                name: timeline.Name,
                homeEnvironment: new SystemEnvironment
                {
                    EnvironmentId = timeline.HomeEnvironment.EnvironmentId,
                    DeviceName = timeline.HomeEnvironment.DeviceName,
                },
                schemaType: timeline.Schema.CreateSchemaType(),
                lastChangeId: RandomSequence.Parse(timeline.LastChangeId),
                publicChangeLogIsLocked: false,
                lastGarbageCollectedChangeId: RandomSequence.Parse(timeline.LastGarbageCollectedChangeId),
                isReadOnly: true);
        }
    }
}
