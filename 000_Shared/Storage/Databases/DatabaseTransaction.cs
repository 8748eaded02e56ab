using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Databases
{
    public abstract class DatabaseTransaction : IDatabaseTransaction
    {
        readonly Func<Type, DbType> _getDbType;
        readonly Action<DbConnection> _releaseConnection;
        bool _isReleased;

        protected DatabaseTransaction(ISqlDatabase database, DbTransaction transaction, Func<Type, DbType> getDbType, Action<DbConnection> releaseConnection)
        {
            Database = database;
            Transaction = transaction;
            // Kept here: the transaction forgets its connection once it is committed or rolled back.
            Connection = transaction.Connection;
            _getDbType = getDbType;
            _releaseConnection = releaseConnection;
        }

        public ISqlDatabase Database { get; }

        protected DbConnection Connection { get; }

        protected DbTransaction Transaction { get; }

        protected abstract int QueryBatchSize { get; }

        public abstract Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);
        public abstract Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);
        public abstract Task EnumerateValuesAsync(string sql, DbQueryParameter[] parameters, int batchSize, Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken);
        public abstract Task ExecuteScriptAsync(string script, CancellationToken cancellationToken);
        public abstract Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken);

        protected void AssignParameters(DbCommand command, DbQueryParameter[] parameters)
        {
            DatabaseCommon.AssignParameters(command, parameters, _getDbType);
        }

        public void Commit()
        {
            Transaction.Commit();
        }

        public void Rollback()
        {
            Transaction.Rollback();
        }

        public virtual void Dispose()
        {
            if (_isReleased)
                return;
            _isReleased = true;
            // Disposing a transaction that was not committed rolls it back.
            Transaction.Dispose();
            _releaseConnection(Connection);
        }
    }
}
