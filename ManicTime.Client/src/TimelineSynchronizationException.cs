/*
 * Exception type for timeline synchronization failures. The protected constructor is the one
 * runtime serialization calls to rebuild an instance from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace ManicTime.Client
{
	[Serializable]
	public class TimelineSynchronizationException : Exception
	{
		public TimelineSynchronizationException()
		{
		}

		public TimelineSynchronizationException(string message) : base(message)
		{
		}

		public TimelineSynchronizationException(string message, Exception inner) : base(message, inner)
		{
		}

		protected TimelineSynchronizationException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
