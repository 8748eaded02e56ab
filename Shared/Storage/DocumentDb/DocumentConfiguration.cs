using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq.Expressions;

namespace Shared.Storage.DocumentDb
{
    public static class DocumentConfiguration
    {
        public static DocumentConfiguration<T> Create<T>()
        {
            return new DocumentConfiguration<T>();
        }
    }

    /// <summary>
    /// How documents of type T are stored: their type name, id, timestamp and updated time columns, and the
    /// properties kept out of the JSON content.
    /// </summary>
    public class DocumentConfiguration<T>
    {
        internal string DocumentType { get; private set; } = typeof(T).Name;
        internal Func<T, string> GetId { get; private set; }
        internal Func<T, string> GetTimestamp { get; private set; }
        internal Func<string, string> ComputeTimestamp { get; private set; }
        internal Func<T, DateTime> GetUpdatedUtcTime { get; private set; }
        internal bool UpdatedUtcTimeSetByDatabase { get; private set; }
        internal Func<T, DocumentMetadata, T> UpdateDocumentMetadata { get; private set; } = (document, metadata) => document;
        internal List<string> NotSerializedProperties { get; } = new List<string>();

        public DocumentConfiguration<T> SetDocumentType(string documentType)
        {
            DocumentType = documentType;
            return this;
        }

        /// <summary>
        /// Ids come from the document; the database makes none of its own.
        /// </summary>
        public DocumentConfiguration<T> SetId<TId>(Func<T, TId> idSelector, bool isGenerated)
        {
            GetId = document => Convert.ToString(idSelector(document), CultureInfo.InvariantCulture);
            return this;
        }

        public DocumentConfiguration<T> DisableSequence()
        {
            return this;
        }

        /// <summary>
        /// Each write stores computeNext(the timestamp the document holds) as its new timestamp; a write whose
        /// document holds another timestamp than the stored one is a concurrency conflict.
        /// </summary>
        public DocumentConfiguration<T> SetComputedTimestamp(Func<T, string> timestampSelector, Func<string, string> computeNext)
        {
            GetTimestamp = timestampSelector;
            ComputeTimestamp = computeNext;
            return this;
        }

        public DocumentConfiguration<T> DoNotSerialize<TProperty>(Expression<Func<T, TProperty>> propertySelector)
        {
            NotSerializedProperties.Add(((MemberExpression)propertySelector.Body).Member.Name);
            return this;
        }

        /// <summary>
        /// The updated time column takes the document's value, or the time of the write when setByDatabase.
        /// </summary>
        public DocumentConfiguration<T> SetUpdatedUtcTime(Func<T, DateTime> updatedUtcTimeSelector, bool setByDatabase)
        {
            GetUpdatedUtcTime = updatedUtcTimeSelector;
            UpdatedUtcTimeSetByDatabase = setByDatabase;
            return this;
        }

        /// <summary>
        /// Called with each document read or written and the metadata the database holds for it.
        /// </summary>
        public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
        {
            UpdateDocumentMetadata = updateDocumentMetadata;
            return this;
        }
    }

    public class DocumentMetadata
    {
        public DocumentMetadata(string id, string timestamp, DateTime updatedUtcTime)
        {
            Id = id;
            Timestamp = timestamp;
            UpdatedUtcTime = updatedUtcTime;
        }

        public string Id { get; }
        public string Timestamp { get; }
        public DateTime UpdatedUtcTime { get; }
    }
}
