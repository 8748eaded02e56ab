/*
 * Keeps typed objects as JSON documents in one SQL table. Each type is registered first with a
 * configuration that supplies its document type name, its id and how timestamps and metadata are
 * handled. Reads filter by document type plus the query's conditions and rebuild the objects in
 * batches. Writes run inside a transaction that checks whether the document exists and, when the
 * type has a timestamp, matches the expected timestamp for optimistic concurrency. After every
 * write the stored JSON is read back and given fresh metadata, so callers receive a new object
 * rather than the one they passed in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// Stores objects as camel-cased JSON documents in the table Document, one row per type and id, with the
    /// configured timestamp and updated time as columns.
    /// </summary>
    public class DocumentDatabase
    {
        /// <summary>
        /// The seed passed to ComputeTimestamp when a document has no previous timestamp.
        /// </summary>
        const string InitialTimestamp = "0";
        static readonly CamelCasePropertyNamesContractResolver ContractResolver = new CamelCasePropertyNamesContractResolver();
        static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = ContractResolver,
            DateParseHandling = DateParseHandling.None,
            Converters = { new VersionConverter() },
        });

        readonly ISqlDatabase _database;
        /// <summary>
        /// Holds one configuration per document class; configuring the same class again replaces
        /// the earlier entry.
        /// </summary>
        readonly ConcurrentDictionary<Type, object> _configurations = new ConcurrentDictionary<Type, object>();

        public DocumentDatabase(ISqlDatabase database)
        {
            _database = database;
        }

        public void Configure<T>(DocumentConfiguration<T> configuration)
        {
            _configurations[typeof(T)] = configuration;
        }

        public Task<IEnumerable<T>> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            return GetAsync<T>(query, false, cancellationToken);
        }

        /// <summary>
        /// With ignoreCase, a property query matches values in any casing.
        /// </summary>
        public async Task<IEnumerable<T>> GetAsync<T>(DocumentQuery query, bool ignoreCase, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            // The query may add parameters of its own, and they are returned together with the
            // DocumentType one.
            var where = CreateWhere(configuration, query, ignoreCase, out var parameters);
            var documents = new List<T>();
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                // Rows arrive in batches of 100, ordered by Id. Column positions 0 to 3 follow the
                // select list, and UpdatedUtcTime is stored as text.
                await connection.EnumerateValuesAsync(
                    "select Id, Timestamp, UpdatedUtcTime, Content from Document" + where + " order by Id",
                    parameters,
                    100,
                    (rows, ct) =>
                    {
                        documents.AddRange(rows.Select(r => Read(configuration, (string)r[3], new DocumentMetadata((string)r[0], (string)r[1], ParseTime((string)r[2])))));
                        return Task.CompletedTask;
                    },
                    cancellationToken).ConfigureAwait(false);
            }
            return documents;
        }

        public Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken)
        {
            return WriteAsync(document, null, true, cancellationToken);
        }

        /// <summary>
        /// The document must exist with the timestamp the document holds.
        /// </summary>
        public Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            // The document's own timestamp becomes the expected one, so the update fails unless
            // the stored row still holds it; a type without GetTimestamp passes null.
            return WriteAsync(document, configuration.GetTimestamp?.Invoke(document), false, cancellationToken);
        }

        /// <summary>
        /// Without an expected timestamp the document is new and created when createIfMissing; otherwise the stored
        /// one must hold expectedTimestamp. Documents without a configured timestamp are simply replaced.
        /// </summary>
        public Task<T> SaveAsync<T>(T document, string expectedTimestamp, bool createIfMissing, CancellationToken cancellationToken)
        {
            return WriteAsync(document, expectedTimestamp, createIfMissing, cancellationToken);
        }

        public async Task<int> DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            var where = CreateWhere(GetConfiguration<T>(), query, false, out var parameters);
            // Returns the number of rows deleted. The document type condition is always included,
            // so rows of other types are never touched.
            using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
                return await connection.ExecuteNonQueryAsync("delete from Document" + where, parameters, cancellationToken).ConfigureAwait(false);
        }

        async Task<T> WriteAsync<T>(T document, string expectedTimestamp, bool create, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            var id = configuration.GetId(document);
            // A type without ComputeTimestamp skips every concurrency check and stores a null
            // Timestamp.
            var hasTimestamp = configuration.ComputeTimestamp != null;
            // A new timestamp is derived from the expected one, or from "0" on a first write.
            var timestamp = hasTimestamp ? configuration.ComputeTimestamp(expectedTimestamp ?? InitialTimestamp) : null;
            // The document's own time is used only when a getter exists and the database is not
            // meant to set the time; otherwise the current UTC time is stored.
            var updatedUtcTime = configuration.GetUpdatedUtcTime == null || configuration.UpdatedUtcTimeSetByDatabase
                ? DateTime.UtcNow
                : configuration.GetUpdatedUtcTime(document);
            var content = Write(configuration, document);
            // The "o" format keeps the full precision and kind of the time, so ParseTime reads it
            // back unchanged.
            var parameters = new[]
            {
                DbQueryParameter.Create("DocumentType", configuration.DocumentType),
                DbQueryParameter.Create("Id", id),
                DbQueryParameter.Create("Timestamp", timestamp),
                DbQueryParameter.Create("UpdatedUtcTime", updatedUtcTime.ToString("o", CultureInfo.InvariantCulture)),
                DbQueryParameter.Create("Content", content),
                DbQueryParameter.Create("ExpectedTimestamp", expectedTimestamp),
            };

            using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                // The existence check runs in the same transaction as the write that follows it.
                var stored = await transaction.ExecuteScalarAsync(
                    "select count(*) from Document where DocumentType = @DocumentType and Id = @Id", parameters, cancellationToken).ConfigureAwait(false);
                var exists = Convert.ToInt32(stored) > 0;
                // With a timestamp configured, a missing expected timestamp means a create, which
                // fails if the row already exists or creating is not allowed; an expected
                // timestamp requires the row to exist. For example, CreateAsync on an id that
                // already exists throws "already exists".
                if (hasTimestamp && (expectedTimestamp == null ? exists || !create : !exists))
                    throw new DBConcurrencyException(string.Format("{0} '{1}' {2}", configuration.DocumentType, id, exists ? "already exists" : "not found"));

                // An existing row is updated, matched on the expected timestamp when the type has
                // one; a missing row is inserted.
                var written = exists
                    ? await transaction.ExecuteNonQueryAsync(
                        "update Document set Timestamp = @Timestamp, UpdatedUtcTime = @UpdatedUtcTime, Content = @Content where DocumentType = @DocumentType and Id = @Id" +
                        (hasTimestamp ? " and Timestamp = @ExpectedTimestamp" : ""),
                        parameters, cancellationToken).ConfigureAwait(false)
                    : await transaction.ExecuteNonQueryAsync(
                        "insert into Document (DocumentType, Id, Timestamp, UpdatedUtcTime, Content) values (@DocumentType, @Id, @Timestamp, @UpdatedUtcTime, @Content)",
                        parameters, cancellationToken).ConfigureAwait(false);
                // A timestamp mismatch updates zero rows and ends up here, and a failed write
                // never reaches Commit.
                if (written != 1)
                    throw new DBConcurrencyException(string.Format("{0} '{1}' was changed by someone else", configuration.DocumentType, id));
                transaction.Commit();
            }
            // The result is rebuilt from the JSON that was written, so anything removed by
            // NotSerializedProperties is absent before UpdateDocumentMetadata runs.
            return Read(configuration, content, new DocumentMetadata(id, timestamp, updatedUtcTime));
        }

        DocumentConfiguration<T> GetConfiguration<T>()
        {
            // An unconfigured type makes this dictionary lookup throw KeyNotFoundException.
            return (DocumentConfiguration<T>)_configurations[typeof(T)];
        }

        static string CreateWhere<T>(DocumentConfiguration<T> configuration, DocumentQuery query, bool ignoreCase, out DbQueryParameter[] parameters)
        {
            // The document type condition always comes first, so the result reads " where
            // DocumentType = @DocumentType and ..." with the query's conditions appended.
            var conditions = new List<string> { "DocumentType = @DocumentType" };
            var parameterList = new List<DbQueryParameter> { DbQueryParameter.Create("DocumentType", configuration.DocumentType) };
            query.AddConditions(conditions, parameterList, ignoreCase);
            parameters = parameterList.ToArray();
            return " where " + string.Join(" and ", conditions);
        }

        static string Write<T>(DocumentConfiguration<T> configuration, T document)
        {
            var content = JObject.FromObject(document, Serializer);
            // Names are camel-cased before removal; for example, a listed "UpdatedUtcTime" removes
            // the "updatedUtcTime" property.
            foreach (var property in configuration.NotSerializedProperties)
                content.Remove(ContractResolver.GetResolvedPropertyName(property));
            return content.ToString(Formatting.None);
        }

        static T Read<T>(DocumentConfiguration<T> configuration, string content, DocumentMetadata metadata)
        {
            var document = Serializer.Deserialize<T>(new JsonTextReader(new System.IO.StringReader(content)));
            // The configuration receives the metadata built from the row's columns and returns the
            // document that is handed out.
            return configuration.UpdateDocumentMetadata(document, metadata);
        }

        static DateTime ParseTime(string value)
        {
            // RoundtripKind keeps the kind marked in the text, so a value ending in "Z" comes back
            // as UTC.
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
    }
}
