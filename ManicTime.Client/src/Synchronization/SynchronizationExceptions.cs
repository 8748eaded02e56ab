using System;
using Shared.Storage.Timelines;

namespace ManicTime.Client.Synchronization
{
	/// <summary>
	/// The server has no timeline with the key.
	/// </summary>
	public class RemoteTimelineNotFoundException : TimelineNotFoundException
	{
		public RemoteTimelineNotFoundException(string timelineKey) : base(timelineKey)
		{
		}
	}

	/// <summary>
	/// The server is changing the timeline (423); try again later.
	/// </summary>
	public class TimelineIsBeingChangedException : Exception
	{
		public TimelineIsBeingChangedException() : base("The timeline is being changed on the server.")
		{
		}
	}

	/// <summary>
	/// The server's last change is not the expected one (409); new changes must be fetched first.
	/// </summary>
	public class TimelineHasChangedException : Exception
	{
		public TimelineHasChangedException() : base("The timeline has changed on the server.")
		{
		}
	}

	/// <summary>
	/// The server refused the changes as too large (422).
	/// </summary>
	public class ChangeTooLargeException : Exception
	{
		public ChangeTooLargeException() : base("The changes are too large for the server.")
		{
		}
	}
}
