/*
 * Immutable record of one certificate thumbprint with its document timestamp and last update time
 * in UTC. It is a plain data class, not a thrown exception.
 */
using System;
using ManicTime.Storage;

namespace ManicTime.Client.Storage.SslCertificates
{
	public class SslCertificateException
	{
		public SslCertificateException(string certificateThumbprint, RandomSequence timestamp, DateTime updatedUtcTime)
		{
			CertificateThumbprint = certificateThumbprint;
			Timestamp = timestamp;
			UpdatedUtcTime = updatedUtcTime;
		}

		public string CertificateThumbprint { get; }
		public RandomSequence Timestamp { get; }
		public DateTime UpdatedUtcTime { get; }
	}
}
