/*
 * Declares picking an optional maximum change id from changes, with an out stop flag.
 */
using Shared.Storage.Timelines.ChangeLogs;
using ManicTime.Storage;

namespace ManicTime.Client.Synchronization
{
	public interface ITimelineSynchronizerMaxChangeIdFilterProvider
	{
		RandomSequence? GetMaxChangeId(
			Change[] changes,
			out bool stop);
	}
}
