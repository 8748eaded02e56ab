/*
 * Exception carrying the lowest server version the client supports, alongside the message and an
 * optional inner exception. It is marked serializable and has the protected constructor used for
 * that.
 */
using System;
using System.Runtime.Serialization;
namespace ManicTime.Client.ServerCommunication.V3 {
	[Serializable]
	public class ServerVersionNotSupportedException : Exception {
		public ServerVersionNotSupportedException(string message, Version minSupportedVersion) : this(message, minSupportedVersion, null) {}
		public ServerVersionNotSupportedException(string message, Version minSupportedVersion, Exception inner) : base(message, inner) {
			MinSupportedVersion = minSupportedVersion;
		}
		protected ServerVersionNotSupportedException(SerializationInfo info, StreamingContext context) : base(info, context) { }

		public Version MinSupportedVersion { get; }
	}
}
