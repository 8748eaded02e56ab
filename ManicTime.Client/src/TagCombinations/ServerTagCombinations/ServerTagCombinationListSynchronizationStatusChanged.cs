/*
 * Carries one status report for server tag combination list synchronization: a change type and,
 * for errors, the exception. Started, Completed and Canceled are shared instances without an
 * exception, so observers get the same object on every run. ErrorOccured builds a new instance for
 * each failure, holding its exception.
 */
using System;

namespace ManicTime.Client.TagCombinations.ServerTagCombinations
{
	public class ServerTagCombinationListSynchronizationStatusChanged
	{
		public static readonly ServerTagCombinationListSynchronizationStatusChanged Started =
			new ServerTagCombinationListSynchronizationStatusChanged(
				ServerTagCombinationListSynchronizationStatusChangeType.Started, null);

		public static readonly ServerTagCombinationListSynchronizationStatusChanged Completed =
			new ServerTagCombinationListSynchronizationStatusChanged(
				ServerTagCombinationListSynchronizationStatusChangeType.Completed, null);

		public static readonly ServerTagCombinationListSynchronizationStatusChanged Canceled =
			new ServerTagCombinationListSynchronizationStatusChanged(
				ServerTagCombinationListSynchronizationStatusChangeType.Canceled, null);

		public ServerTagCombinationListSynchronizationStatusChanged(
			ServerTagCombinationListSynchronizationStatusChangeType changeType,
			Exception? exception)
		{
			ChangeType = changeType;
			Exception = exception;
		}

		public ServerTagCombinationListSynchronizationStatusChangeType ChangeType { get; }
		/// <summary>
		/// Null in the three shared instances; set through ErrorOccured or the public constructor.
		/// </summary>
		public Exception? Exception { get; }

		public static ServerTagCombinationListSynchronizationStatusChanged ErrorOccured(
			Exception exception)
		{
			return new ServerTagCombinationListSynchronizationStatusChanged(
				ServerTagCombinationListSynchronizationStatusChangeType.ErrorOccured, exception);
		}
	}
}
