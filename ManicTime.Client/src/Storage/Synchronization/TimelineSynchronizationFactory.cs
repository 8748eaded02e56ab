/*
 * Builds the three collaborators a timeline synchronization run needs: a local database over this
 * device's timeline storage, a remote database that talks to the server over HTTP, and a state
 * handler chosen by where the timeline lives. The factory only holds the injected services and
 * hands them to a new object on each call, so no instance is shared between runs.
 */
using Oblatix.ManicTime.Shared.DeviceInformation;
using ManicTime.Client.ServerCommunication;
using ManicTime.Client.Synchronization;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.Caching;
using Shared.Storage.Timelines.Diagnostics;
using System;

namespace ManicTime.Client.Storage.Synchronization
{
	public class TimelineSynchronizationFactory
	{
		private readonly ITimelineService _timelineService;

		private readonly TimelineLockService _timelineLockService;

		private readonly ITimelineCache _timelineCache;

		private readonly IDeviceInfoReader _deviceInfoReader;

		private readonly ServerHttpClientFactory _serverHttpClientFactory;

		private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

		public TimelineSynchronizationFactory(ITimelineService timelineService, TimelineLockService timelineLockService, ITimelineCache timelineCache, IDeviceInfoReader deviceInfoReader, ServerHttpClientFactory serverHttpClientFactory, TimelineEnvironmentDatabase timelineEnvironmentDatabase)
		{
			this._timelineService = timelineService;
			this._timelineLockService = timelineLockService;
			this._timelineCache = timelineCache;
			this._deviceInfoReader = deviceInfoReader;
			this._serverHttpClientFactory = serverHttpClientFactory;
			this._timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		}

		public ILocalTimelineSynchronizationDatabase CreateLocal(SettingsServerTimeline settingsServerTimeline)
		{
			return new LocalTimelineSynchronizationDatabase(this._timelineService, this._timelineLockService, this._deviceInfoReader, this._timelineEnvironmentDatabase);
		}

		public IRemoteTimelineSynchronizationDatabase CreateRemote(SettingsServer server, SettingsServerTimeline timeline)
		{
			// Server address, credentials and default headers come from the settings entry, so
			// each server gets its own remote endpoint.
			return new WebRemoteTimelineSynchronizationDatabase(this._serverHttpClientFactory, server.Url, server.Credentials, server.DefaultRequestHeaders);
		}

		public ITimelineSynchronizationStateHandler CreateHandler(SettingsServer server, SettingsServerTimeline settingsServerTimeline)
		{
			// Device-home and server-home timelines get separate handler types. Any other
			// TimelineHome value throws ArgumentOutOfRangeException, which
			// ServerSynchronizationService catches and logs for the whole server.
			if (settingsServerTimeline.Home == TimelineHome.Device)
			{
				return new DeviceTimelineSynchronizationStateHandler(this._timelineCache, this._deviceInfoReader, server, settingsServerTimeline);
			}
			if (settingsServerTimeline.Home != TimelineHome.Server)
			{
				throw new ArgumentOutOfRangeException(string.Format("Invalid timeline home: '{0}'", settingsServerTimeline.Home));
			}
			return new ServerTimelineSynchronizationStateHandler(this._timelineCache, this._deviceInfoReader, server, settingsServerTimeline);
		}
	}
}
