/*
 * Keeps a timeline's last master change sequence as the string property
 * "lastMasterChangeSequence". A null sequence deletes the property, and a number is stored as its
 * decimal text, for example 42 as "42". The Timeline methods require a replica, that is, a
 * non-null PrivateChangeLog, and throw InvalidOperationException otherwise.
 */
using System;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.Timelines;

namespace ManicTime.Client.Synchronization
{
	public static class LastMasterChangeSequenceHelper
	{
		private const string LastMasterChangeSequencePropertyName = "lastMasterChangeSequence";

		public static int? GetLastMasterChangeSequence(this Timeline timeline)
		{
			if (timeline.PrivateChangeLog == null)
				throw new InvalidOperationException("Timeline must be replica.");

			// A missing property gives null. A value that is not an integer makes int.Parse throw.
			var propertyValue = timeline.Properties.GetValueOrDefault(LastMasterChangeSequencePropertyName)?.Value;
			return propertyValue == null ? (int?)null : int.Parse(propertyValue);
		}

		public static Timeline UpdateLastMasterChangeSequence(this Timeline timeline, int? sequence)
		{
			if (timeline.PrivateChangeLog == null)
				throw new InvalidOperationException("Timeline must be replica.");

			return sequence == null
				? timeline.DeleteProperty(LastMasterChangeSequencePropertyName)
				: timeline.SetProperty(LastMasterChangeSequencePropertyName, sequence.ToString(), false);
		}

		/// <summary>
		/// Unlike the Timeline overloads, this one does not check for a replica.
		/// </summary>
		public static TimelinePropertyUpdates UpdateLastMasterChangeSequence(this TimelinePropertyUpdates propertyUpdates, int? sequence)
		{
			return sequence == null
				? propertyUpdates.Delete(LastMasterChangeSequencePropertyName)
				: propertyUpdates.Set(LastMasterChangeSequencePropertyName, sequence.ToString(), false);
		}

		public static TimelineProperty CreateProperty(int sequence)
		{
			return TimelineProperty.Create(LastMasterChangeSequencePropertyName, sequence.ToString(), false);
		}
	}
}
