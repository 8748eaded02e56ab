/*
 * Builds the filter part of a document lookup. A query holds a list of ids and an optional
 * timestamp, and each With call copies it into a new object. AddConditions then turns the query
 * into SQL condition strings plus named parameters, which the caller joins and runs.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Storage.Databases;

namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// Selects documents of one type; each With... gives a new, narrower query.
    /// </summary>
    public class DocumentQuery
    {
        /// <summary>
        /// This is the shared starting point, with no ids and no timestamp, so it matches every
        /// document. It never changes, because With calls always build new queries.
        /// </summary>
        public static readonly DocumentQuery All = new DocumentQuery(new string[0], null);

        readonly string[] _ids;
        readonly string _timestamp;

        protected DocumentQuery(string[] ids, string timestamp)
        {
            _ids = ids;
            _timestamp = timestamp;
        }

        public DocumentQuery WithIds(params string[] ids)
        {
            // Ids accumulate: All.WithIds("a").WithIds("b") holds both a and b.
            return new DocumentQuery(_ids.Concat(ids).ToArray(), _timestamp);
        }

        public DocumentQuery WithTimestamp(string timestamp)
        {
            return new DocumentQuery(_ids, timestamp);
        }

        internal virtual void AddConditions(List<string> conditions, List<DbQueryParameter> parameters, bool ignoreCase)
        {
            if (_ids.Length > 0)
            {
                // Each id gets its own numbered parameter. For example, ids a and b give "Id in
                // (@Id0, @Id1)" with Id0=a and Id1=b. With no ids, no id condition is added at
                // all.
                conditions.Add("Id in (" + string.Join(", ", _ids.Select((id, i) => "@Id" + i)) + ")");
                parameters.AddRange(_ids.Select((id, i) => DbQueryParameter.Create("Id" + i, id)));
            }
            if (_timestamp != null)
            {
                conditions.Add("Timestamp = @Timestamp");
                parameters.Add(DbQueryParameter.Create("Timestamp", _timestamp));
            }
        }
    }
}
