/*
 * Keeps SSL certificate exception records in a document database, one document per certificate
 * thumbprint. The constructor registers how a record maps to a document, so it must run before
 * GetAsync or SaveAsync. SaveAsync reads any stored document first and passes its timestamp to the
 * save. Both methods turn documents back into SslCertificateException values through the DTO.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Storage.Documents;
using ManicTime.Storage;
using Shared.Storage.DocumentDb;

namespace ManicTime.Client.Storage.SslCertificates
{
	public class SslCertificateExceptionDatabase : ISslCertificateExceptionDatabase
	{
		private readonly DocumentDatabase _documentDatabase;

		public SslCertificateExceptionDatabase(DocumentDatabase documentDatabase)
		{
			_documentDatabase = documentDatabase;
			// The thumbprint is the document id and sequences are off. Each save computes the new
			// timestamp as the Next value after the parsed previous one. Timestamp is left out of
			// the serialized body and copied back from the metadata along with the id and update
			// time.
			_documentDatabase.Configure<SslCertificateExceptionDto>(
				DocumentConfiguration.Create<SslCertificateExceptionDto>()
					.SetDocumentType("SslCertificateException")
					.SetId(c => c.CertificateThumbprint, false)
					.DisableSequence()
					.SetComputedTimestamp(
						c => c.Timestamp,
						t => RandomSequence.Parse(t).Next().Format())
					.DoNotSerialize(t => t.Timestamp)
					.SetUpdatedUtcTime(t => t.UpdatedUtcTime, false)
					.SetUpdateDocumentMetadata((ct, dm) =>
					{
						ct.CertificateThumbprint = dm.Id;
						ct.Timestamp = dm.Timestamp;
						ct.UpdatedUtcTime = dm.UpdatedUtcTime;
						return ct;
					})
				);
		}

		public async Task<SslCertificateException> GetAsync(string certificateThumbprint, CancellationToken cancellationToken)
		{
			var result = (await _documentDatabase.GetAsync<SslCertificateExceptionDto>(
				new DocQueryMatchAll("certificateThumbprint", certificateThumbprint), false, cancellationToken)
				.ConfigureAwait(false));
			// Gives null when nothing matches, and the first result when several do.
			return result.Select(c => c.CreateSslCertificateException()).FirstOrDefault();
		}

		public async Task<SslCertificateException> SaveAsync(SslCertificateException sslCertificateException, CancellationToken cancellationToken)
		{
			var dto = SslCertificateExceptionDto.CreateFromSslCertificateException(sslCertificateException);
			// SingleOrDefault throws if more than one stored document has this thumbprint. When
			// none is stored, a null timestamp goes to the save.
			var existingSslCertificateExceptionDto = (await _documentDatabase.GetAsync<SslCertificateExceptionDto>(
				new DocQueryMatchProperty("certificateThumbprint", dto.CertificateThumbprint), false, cancellationToken).ConfigureAwait(false))
				.SingleOrDefault();

			return (await _documentDatabase.SaveAsync(dto, existingSslCertificateExceptionDto?.Timestamp, true, cancellationToken)
				.ConfigureAwait(false)).CreateSslCertificateException();
		}
	}
}
