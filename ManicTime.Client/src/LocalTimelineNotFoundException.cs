/*
 * Signals that a timeline with the given key is missing from local storage.
 */
using Shared.Storage.Timelines;

namespace ManicTime.Client
{
	public class LocalTimelineNotFoundException : TimelineNotFoundException
	{
		public LocalTimelineNotFoundException(string timelineKey) : base(timelineKey)
		{
		}
	}
}
