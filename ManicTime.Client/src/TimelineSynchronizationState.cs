/*
 * Holds a timeline's sync state as passed between the local and server sides. It is filled once
 * through the constructor and exposes only getters.
 */
using ManicTime.Storage;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace ManicTime.Client
{
	/// <summary>
	/// What one side of a sync knows of a timeline: its identity and how far its public change log goes.
	/// </summary>
	public class TimelineSynchronizationState
	{
		public TimelineSynchronizationState(string timelineKey, string name, SystemEnvironment homeEnvironment, ChangeLogSchemaType schemaType, RandomSequence lastChangeId,
			bool publicChangeLogIsLocked, RandomSequence lastGarbageCollectedChangeId, bool isReadOnly)
		{
			TimelineKey = timelineKey;
			TimelineName = name;
			HomeEnvironment = homeEnvironment;
			SchemaType = schemaType;
			// The constructor's lastChangeId is kept as LastPublicChangeId, the last change of the
			// public log.
			LastPublicChangeId = lastChangeId;
			PublicChangeLogIsLocked = publicChangeLogIsLocked;
			// Null when no change is known to have been garbage collected, which is what the local
			// side always reports.
			LastGarbageCollectedChangeId = lastGarbageCollectedChangeId;
			IsReadOnly = isReadOnly;
		}

		public string TimelineKey { get; }
		public string TimelineName { get; }
		public SystemEnvironment HomeEnvironment { get; }
		public ChangeLogSchemaType SchemaType { get; }
		public RandomSequence LastPublicChangeId { get; }
		public bool PublicChangeLogIsLocked { get; }
		public RandomSequence LastGarbageCollectedChangeId { get; }
		public bool IsReadOnly { get; }
	}
}
