/*
 * Contracts for a SQL database that hands out connections and transactions, for a provider that
 * gives a database for each connection string, and for classifying database errors.
 */
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;

namespace Shared.Storage.Databases.Sql
{
    public interface ISqlDatabase
    {
        Task<IDatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken);
        Task<IDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken);
    }

    public interface ISqlDatabaseProvider
    {
        ISqlDatabase GetDatabase(string connectionString);
    }

    public enum SqlDatabaseExceptionType
    {
        ConstraintViolation,
        Busy
    }
}
