using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.Databases
{
    public abstract class DatabaseTransaction : DatabaseQueryable, IDatabaseTransaction
    {
        // The connection is taken here: the transaction forgets it once it is committed or rolled back.
        protected DatabaseTransaction(ISqlDatabase database, DbTransaction transaction, Func<Type, DbType> getDbType, Action<DbConnection> releaseConnection)
            : base(database, transaction.Connection, getDbType, releaseConnection)
        {
            Transaction = transaction;
        }

        protected DbTransaction Transaction { get; }

        protected abstract int QueryBatchSize { get; }

        public abstract Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken);

        public void Commit()
        {
            Transaction.Commit();
        }

        public void Rollback()
        {
            Transaction.Rollback();
        }

        /// <summary>
        /// Disposing a transaction that was not committed rolls it back.
        /// </summary>
        public override void Dispose()
        {
            Transaction.Dispose();
            base.Dispose();
        }
    }
}
