/*
 * Exception for a remote timeline whose environment id differs from the expected one. The message
 * names all three values, and the properties keep them for callers.
 */
using System;

namespace ManicTime.Client
{
	public class InvalidRemoteTimelineEnvironmentException : Exception
	{
		public InvalidRemoteTimelineEnvironmentException(string timelineKey, string expectedEnvironmentId, string actualEnvironmentId)
			: base($"Invalid remote timeline environmentId for timelineKey {timelineKey}. Expected environmentId {expectedEnvironmentId}, but is {actualEnvironmentId}.")
		{
			TimelineKey = timelineKey;
			ExpectedEnvironmentId = expectedEnvironmentId;
			ActualEnvironmentId = actualEnvironmentId;
		}

		public string TimelineKey { get; private set; }
		public string ExpectedEnvironmentId { get; private set; }
		public string ActualEnvironmentId { get; private set; }
	}
}
