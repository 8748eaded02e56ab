/*
 * An event reporting a change in one server timeline's sync status, together with any exception
 * that came with it.
 */
using System;

namespace ManicTime.Client.Synchronization
{
	public class TimelineSynchronizationStatusChanged
	{
		public TimelineSynchronizationStatusChanged(SettingsServerTimeline serverTimeline, TimelineStatusChangeType changeType, Exception exception)
		{
			ServerTimeline = serverTimeline;
			ChangeType = changeType;
			Exception = exception;
		}

		public SettingsServerTimeline ServerTimeline { get; }
		public TimelineStatusChangeType ChangeType { get; }
		public Exception Exception { get; }
	}
}
