/*
 * Base classes for running SQL on a single open connection. The constructor receives the
 * connection along with a type-to-DbType mapping and a release action. Subclasses implement the
 * four execute methods and fill parameters through AssignParameters. Dispose gives the connection
 * back through the release action at most once.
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
    /// <summary>
    /// Runs commands on one connection, which is handed back once when this is disposed.
    /// </summary>
    public abstract class DatabaseQueryable : IDatabaseQueryable, IDisposable
    {
        readonly Func<Type, DbType> _getDbType;
        readonly Action<DbConnection> _releaseConnection;
        /// <summary>
        /// Set on the first Dispose, so later calls do not release the connection again.
        /// </summary>
        bool _isReleased;

        protected DatabaseQueryable(ISqlDatabase database, DbConnection connection, Func<Type, DbType> getDbType, Action<DbConnection> releaseConnection)
        {
            Database = database;
            Connection = connection;
            _getDbType = getDbType;
            _releaseConnection = releaseConnection;
        }

        public ISqlDatabase Database { get; }

        protected DbConnection Connection { get; }

        /// <summary>
        /// Subclasses run these on Connection and fill parameters through AssignParameters, so null
        /// values and DbTypes are handled the same way everywhere.
        /// </summary>
        public abstract Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);
        public abstract Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);
        public abstract Task EnumerateValuesAsync(string sql, DbQueryParameter[] parameters, int batchSize, Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken);
        public abstract Task ExecuteScriptAsync(string script, CancellationToken cancellationToken);

        protected void AssignParameters(DbCommand command, DbQueryParameter[] parameters)
        {
            DatabaseCommon.AssignParameters(command, parameters, _getDbType);
        }

        /// <summary>
        /// An override has to call this base method, or the connection is never handed back.
        /// </summary>
        public virtual void Dispose()
        {
            if (_isReleased)
                return;
            _isReleased = true;
            _releaseConnection(Connection);
        }
    }

    /// <summary>
    /// Adds only the IDatabaseConnection contract; all behaviour comes from DatabaseQueryable.
    /// </summary>
    public abstract class DatabaseConnection : DatabaseQueryable, IDatabaseConnection
    {
        protected DatabaseConnection(ISqlDatabase database, DbConnection connection, Func<Type, DbType> getDbType, Action<DbConnection> releaseConnection)
            : base(database, connection, getDbType, releaseConnection)
        {
        }
    }
}
