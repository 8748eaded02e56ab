using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    /// <summary>
    /// Brings a database from the previous version to Version.
    /// </summary>
    public interface ISqlDatabaseVersionUpdater
    {
        Version Version { get; }
        Task UpdateAsync(IDatabaseTransaction transaction, CancellationToken cancellationToken);
    }

    /// <summary>
    /// A version whose update is one SQL script.
    /// </summary>
    public class SqlScriptDatabaseVersionUpdater : ISqlDatabaseVersionUpdater
    {
        readonly string _script;

        public SqlScriptDatabaseVersionUpdater(Version version, string script)
        {
            Version = version;
            _script = script;
        }

        public Version Version { get; }

        public Task UpdateAsync(IDatabaseTransaction transaction, CancellationToken cancellationToken)
        {
            return transaction.ExecuteScriptAsync(_script, cancellationToken);
        }
    }

    /// <summary>
    /// Gives the database that updates run on.
    /// </summary>
    public interface ISqlDatabaseUpdateProviderFactory
    {
        ISqlDatabase GetDatabase(string connectionString);
    }

    /// <summary>
    /// Reads and records the version each named database was brought to.
    /// </summary>
    public interface ISqlDatabaseRegistryTableProvider
    {
        Task<Version> GetVersionAsync(IDatabaseTransaction transaction, string databaseName, CancellationToken cancellationToken);
        Task SetVersionAsync(IDatabaseTransaction transaction, string databaseName, Version version, CancellationToken cancellationToken);
    }
}
