/*
 * Storage shape of a certificate exception record, with the timestamp held as a formatted string.
 * It converts to and from SslCertificateException.
 */
using System;
using ManicTime.Storage;

namespace ManicTime.Client.Storage.SslCertificates
{
	public class SslCertificateExceptionDto
	{
		public SslCertificateExceptionDto()
		{
		}

		public string CertificateThumbprint { get; set; }
		public string Timestamp { get; set; }
		public DateTime UpdatedUtcTime { get; set; }

		public SslCertificateException CreateSslCertificateException()
		{
			// RandomSequence.Parse is applied to the stored string, so Timestamp must hold a value
			// it accepts.
			return new SslCertificateException(CertificateThumbprint, RandomSequence.Parse(Timestamp), UpdatedUtcTime);
		}

		public static SslCertificateExceptionDto CreateFromSslCertificateException(SslCertificateException sslCertificateException)
		{
			// A null input gives a null DTO, and a null timestamp stays null.
			return sslCertificateException == null
				? null
				: new SslCertificateExceptionDto
				{
					CertificateThumbprint = sslCertificateException.CertificateThumbprint,
					Timestamp = sslCertificateException.Timestamp?.Format(),
					UpdatedUtcTime = sslCertificateException.UpdatedUtcTime,
				};
		}
	}
}
