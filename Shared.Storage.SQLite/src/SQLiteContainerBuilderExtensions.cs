using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autofac;
using Oblatix.ManicTime.Shared.Helpers;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.SQLite.DatabaseInitialization;
using Shared.Storage.SQLite.DatabaseRegistry;

namespace Shared.Storage.SQLite
{
	public static class SQLiteContainerBuilderExtensions
	{
		/// <summary>
		/// Static and shared by every caller; builders are remembered for the life of the process
		/// and never released.
		/// </summary>
		private static readonly HashSet<ContainerBuilder> _registeredBuilders = new HashSet<ContainerBuilder>();

		/// <summary>
		/// Registers SQLite storage services to the container.
		/// </summary>
		/// <param name="builder">
		/// Container builder.
		/// </param>
		public static void RegisterSQLiteStorage(this ContainerBuilder builder)
		{
			// Check if SQLite services were already registered for the same builder - if yes, skip this call
			if (_registeredBuilders.Add(builder) == false)
			{
				return;
			}

			// Scans every loaded non-dynamic assembly, so the platform provider's assembly must
			// already be loaded before this call; GetTypes throws if any assembly cannot load all
			// of its types.
			var sqliteProviders = AppDomain.CurrentDomain.GetAssemblies()
				.Where(a => a.IsDynamic == false)
				.SelectMany(a => a.GetTypes())
				.Where(t => t.IsClass && t.IsAbstract == false && t.ImplementsInterface<ISQLiteDatabaseProvider>())
				.ToArray();

			// Exactly one concrete ISQLiteDatabaseProvider must exist; none or several stops
			// registration before anything is added to the builder.
			if (sqliteProviders.Length == 0)
			{
				throw new InvalidOperationException("Platform specific SQLite provider not found");
			}

			if (sqliteProviders.Length > 1)
			{
				throw new InvalidOperationException($"Multiple platform specific SQLite providers found: {string.Join(", ", sqliteProviders.Select(t => t.FullName))}");
			}

			builder.RegisterType(sqliteProviders.Single())
				.As<ISQLiteDatabaseProvider>()
				.SingleInstance();

			builder.RegisterType<SQLiteDatabaseProvider>()
				.AsSelf()
				.As<Shared.Storage.Databases.Sql.ISqlDatabaseProvider>()
				.SingleInstance();

			builder.RegisterType<SQLiteDatabaseUpdateProviderFactory>()
				.SingleInstance();

			builder.RegisterType<SQLiteDatabaseRegistryTableProvider>()
				.SingleInstance();
		}

		/// <summary>
		/// Registers SQLite database updater to the container.
		/// </summary>
		/// <param name="builder">
		/// Container builder.
		/// </param>
		/// <param name="getConnectionString">
		/// Connection string resolver.
		/// </param>
		/// <param name="databaseName">
		/// Database name.
		/// </param>
		/// <param name="updaters">
		/// Database updaters.
		/// </param>
		public static void RegisterDatabaseUpdater(this ContainerBuilder builder, Func<IComponentContext, string> getConnectionString, string databaseName, params ISqlDatabaseVersionUpdater[] updaters)
		{
			// Ties the generic SQL updater registration to the SQLite update factory and registry
			// table registered by RegisterSQLiteStorage.
			builder.RegisterSqlDatabaseUpdater<SQLiteDatabaseUpdateProviderFactory, SQLiteDatabaseRegistryTableProvider>(getConnectionString, databaseName, updaters);
		}
	}
}
