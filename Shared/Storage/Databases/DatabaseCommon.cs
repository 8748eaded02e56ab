/*
 * Shared ADO.NET helpers for the database classes. They stream reader rows out in batches, fill
 * command parameters with mapped DbTypes, and open a connection with a transaction, handing the
 * connection back when starting the transaction fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Databases
{
    public static class DatabaseCommon
    {
        /// <summary>
        /// Reads every row, handing them on in lists of at most batchSize; database nulls become null.
        /// </summary>
        public static async Task EnumerateValuesAsync(DbCommand command, int batchSize, Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken)
        {
            using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
            {
                var batch = new List<object[]>();
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    for (var i = 0; i < values.Length; i++)
                        if (values[i] is DBNull)
                            values[i] = null;
                    batch.Add(values);
                    // For example, 250 rows with batchSize 100 arrive as batches of 100, 100 and
                    // 50; a batchSize of zero or less sends every row on its own.
                    if (batch.Count >= batchSize)
                    {
                        await onBatchReady(batch, cancellationToken).ConfigureAwait(false);
                        // A new list is started after each hand-off, so a callback that keeps the
                        // list it received never sees it refilled.
                        batch = new List<object[]>();
                    }
                }
                // When there are no rows, the callback is never called.
                if (batch.Count > 0)
                    await onBatchReady(batch, cancellationToken).ConfigureAwait(false);
            }
        }

        public static void AssignParameters(DbCommand command, DbQueryParameter[] parameters, Func<Type, DbType> getDbType)
        {
            // The parameters are cleared first, so a reused command carries none from an earlier
            // call; a null array adds none.
            command.Parameters.Clear();
            foreach (var parameter in parameters ?? new DbQueryParameter[0])
            {
                var dbParameter = command.CreateParameter();
                dbParameter.ParameterName = parameter.Name;
                // A null value gets no DbType, since there is no type to map, and is sent as
                // DBNull.
                if (parameter.Value != null)
                    dbParameter.DbType = getDbType(parameter.Value.GetType());
                dbParameter.Value = parameter.Value ?? DBNull.Value;
                command.Parameters.Add(dbParameter);
            }
        }

        public static DbType GetDbType(this ISqlDatabase database, Type type)
        {
            // The DbType comes from DbTypeMap alone.
            return DbTypeMap.GetDbType(type);
        }
    }

    public static class DatabaseTransactionHelper
    {
        /// <summary>
        /// Opens a connection and begins a transaction on it; the connection is released if that fails.
        /// </summary>
        public static async Task<DbTransaction> StartTransactionAsync(Func<CancellationToken, Task<DbConnection>> openConnectionAsync, Action<DbConnection> releaseConnection, Func<DbConnection, DbTransaction> beginTransaction, CancellationToken cancellationToken)
        {
            var connection = await openConnectionAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return beginTransaction(connection);
            }
            catch
            {
                // Only a failure in beginTransaction releases the connection here, and the
                // original exception is rethrown. On success the caller owns the connection
                // through the returned transaction, and a failed open leaves nothing to release.
                releaseConnection(connection);
                throw;
            }
        }
    }
}
