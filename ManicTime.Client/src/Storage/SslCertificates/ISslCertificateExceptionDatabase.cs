using System.Threading;
using System.Threading.Tasks;

namespace ManicTime.Client.Storage.SslCertificates
{
	/// <summary>
	/// Very simple storage, there is no versioning or synchronization, so caller can rewrite all database values using this object.
	/// </summary>
	public interface ISslCertificateExceptionDatabase
	{
		/// <summary>
		/// Looks up an approved exception by certificate thumbprint; returns null if there is none.
		/// </summary>
		Task<SslCertificateException?> GetAsync(
			string certificateThumbprint,
			CancellationToken cancellationToken);

		Task<SslCertificateException?> SaveAsync(
			SslCertificateException sslCertificateException,
			CancellationToken cancellationToken);
	}
}
