/*
 * Tests a cached timeline against a server timeline setting by its schema type name and the given
 * home.
 */
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client.Synchronization
{
	public static class TimelineExtensions
	{
		public static bool IsIncludedByServerTimeline(this Timeline timeline, string timelineHome, SettingsServerTimeline serverTimeline)
		{
			return serverTimeline.Includes(timeline.Schema.Type.Name, timelineHome);
		}
	}
}
