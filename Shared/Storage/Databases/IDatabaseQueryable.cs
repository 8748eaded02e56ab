using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Databases
{
    public interface IDatabaseQueryable
    {
        Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);
        Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken);
        Task EnumerateValuesAsync(string sql, DbQueryParameter[] parameters, int batchSize, Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatchReady, CancellationToken cancellationToken);
        Task ExecuteScriptAsync(string script, CancellationToken cancellationToken);
    }

    /// <summary>
    /// An open connection; disposing it hands the connection back.
    /// </summary>
    public interface IDatabaseConnection : IDatabaseQueryable, IDisposable
    {
    }

    /// <summary>
    /// A transaction on its own connection; disposing it without Commit rolls it back.
    /// </summary>
    public interface IDatabaseTransaction : IDatabaseQueryable, IDisposable
    {
        Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken);
        void Commit();
        void Rollback();
    }
}
