/*
 * Brings a SQL database up to date at startup. It opens one transaction and reads the version
 * recorded for the named database in a registry table. It then runs, in ascending order, each
 * updater whose version is newer, records each version right after its updater, and commits once
 * at the end. The extension registers it with Autofac as a singleton startup service.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Shared.Storage.DatabaseInitialization.Sql
{
    /// <summary>
    /// At start, applies in one transaction every updater newer than the version recorded for the database.
    /// </summary>
    public class SqlDatabaseUpdater : IStartupService
    {
        readonly ISqlDatabaseUpdateProviderFactory _updateProviderFactory;
        readonly ISqlDatabaseRegistryTableProvider _registryTableProvider;
        readonly string _connectionString;
        readonly string _databaseName;
        readonly ISqlDatabaseVersionUpdater[] _updaters;

        public SqlDatabaseUpdater(ISqlDatabaseUpdateProviderFactory updateProviderFactory, ISqlDatabaseRegistryTableProvider registryTableProvider, string connectionString, string databaseName, ISqlDatabaseVersionUpdater[] updaters)
        {
            _updateProviderFactory = updateProviderFactory;
            _registryTableProvider = registryTableProvider;
            _connectionString = connectionString;
            _databaseName = databaseName;
            _updaters = updaters;
        }

        public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            var database = _updateProviderFactory.GetDatabase(_connectionString);
            // Reading the version, running the updaters and writing the versions all share this
            // transaction, so an exception at any step skips the single Commit.
            using (var transaction = await database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
            {
                var version = await _registryTableProvider.GetVersionAsync(transaction, _databaseName, cancellationToken).ConfigureAwait(false);
                // When no version is recorded, every updater runs. For example, with version 3
                // recorded and updaters 5, 2 and 4, updater 4 runs and then 5, and 2 is skipped.
                foreach (var updater in _updaters.Where(u => version == null || u.Version > version).OrderBy(u => u.Version))
                {
                    await updater.UpdateAsync(transaction, cancellationToken).ConfigureAwait(false);
                    // The version is recorded after each step, so the stored version ends at the
                    // highest one applied.
                    await _registryTableProvider.SetVersionAsync(transaction, _databaseName, updater.Version, cancellationToken).ConfigureAwait(false);
                }
                transaction.Commit();
            }
            return StartupServiceStartResult.Success;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }

    public static class SqlDatabaseUpdaterContainerBuilderExtensions
    {
        public static void RegisterSqlDatabaseUpdater<TUpdateProviderFactory, TRegistryTableProvider>(this ContainerBuilder builder, Func<IComponentContext, string> getConnectionString, string databaseName, params ISqlDatabaseVersionUpdater[] updaters)
            where TUpdateProviderFactory : ISqlDatabaseUpdateProviderFactory
            where TRegistryTableProvider : ISqlDatabaseRegistryTableProvider
        {
            // The connection string is resolved when the container first builds the singleton, and
            // that instance receives the same updaters array.
            builder.Register(c => new SqlDatabaseUpdater(c.Resolve<TUpdateProviderFactory>(), c.Resolve<TRegistryTableProvider>(), getConnectionString(c), databaseName, updaters))
                .As<IStartupService>()
                .SingleInstance();
        }
    }
}
