using System;
using System.Collections.Generic;
using System.Linq;
using ManicTime.Client.ServerCommunication;
using Oblatix.ManicTime.Shared;

namespace ManicTime.Client.Synchronization
{
	/// <summary>
	/// A server from the settings key "servers", with the timelines to sync with it.
	/// </summary>
	public class SettingsServer
	{
		public string Id { get; set; }
		public SettingsServerType ServerType { get; set; }
		public string Url { get; set; }
		public ServerHttpCredentials Credentials { get; set; }
		public KeyValuePair<string, string>[] DefaultRequestHeaders { get; set; }
		/// <summary>
		/// Seconds between syncs.
		/// </summary>
		public int? SyncInterval { get; set; }
		public SettingsServerTimeline[] Timelines { get; set; } = new SettingsServerTimeline[0];
	}

	/// <summary>
	/// A kind of timeline (its schema) and where it lives: on this device or on the server.
	/// </summary>
	public class SettingsServerTimeline
	{
		public string SchemaName { get; set; }
		public string Home { get; set; }

		public string GetUniqueKey()
		{
			return SchemaName + "/" + Home;
		}

		public bool Includes(string schemaName, string timelineHome)
		{
			return SchemaName == schemaName && Home == timelineHome;
		}
	}

	public enum SettingsServerType
	{
		ManicTimeServer,
		Cloud,
		TimelineSource,
	}

	public static class TimelineHome
	{
		public const string Device = "Device";
		public const string Server = "Server";
	}

	public static class SettingsServerSnapshotExtensions
	{
		/// <summary>
		/// The configured servers that have an absolute URL.
		/// </summary>
		public static IEnumerable<SettingsServer> GetAllValidServers(this GlobalAppSettingsSnapshot snapshot)
		{
			return (snapshot.Get<SettingsServer[]>("servers") ?? new SettingsServer[0])
				.Where(s => Uri.IsWellFormedUriString(s.Url, UriKind.Absolute));
		}

		/// <summary>
		/// The first valid server, or null.
		/// </summary>
		public static SettingsServer GetServer(this GlobalAppSettingsSnapshot snapshot)
		{
			return snapshot.GetAllValidServers().FirstOrDefault();
		}
	}
}
