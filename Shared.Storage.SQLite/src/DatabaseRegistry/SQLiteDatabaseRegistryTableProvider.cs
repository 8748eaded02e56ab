/*
 * Reads and writes database versions for the SQL updater inside the caller's transaction, so each
 * version change shares that transaction's commit or rollback.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases;

namespace Shared.Storage.SQLite.DatabaseRegistry
{
	/// <summary>
	/// Keeps the version of each named database in the table DatabaseRegistry of the same file.
	/// </summary>
	public class SQLiteDatabaseRegistryTableProvider : ISqlDatabaseRegistryTableProvider
	{
		public async Task<Version> GetVersionAsync(IDatabaseTransaction transaction, string databaseName, CancellationToken cancellationToken)
		{
			// The table is created on first read, so a new database file needs no separate setup.
			await transaction.ExecuteNonQueryAsync(
				"create table if not exists DatabaseRegistry (DatabaseName text not null primary key, Version text not null)",
				null,
				cancellationToken).ConfigureAwait(false);
			var version = await transaction.ExecuteScalarAsync(
				"select Version from DatabaseRegistry where DatabaseName = @DatabaseName",
				new[] { DbQueryParameter.Create("DatabaseName", databaseName) },
				cancellationToken).ConfigureAwait(false);
			// When there is no row, the result is null and the named database has no recorded
			// version.
			return version is string text ? Version.Parse(text) : null;
		}

		public Task SetVersionAsync(IDatabaseTransaction transaction, string databaseName, Version version, CancellationToken cancellationToken)
		{
			// The name is the primary key, so this replaces any earlier version of that database
			// instead of adding a second row.
			return transaction.ExecuteNonQueryAsync(
				"insert or replace into DatabaseRegistry (DatabaseName, Version) values (@DatabaseName, @Version)",
				new[] { DbQueryParameter.Create("DatabaseName", databaseName), DbQueryParameter.Create("Version", version.ToString()) },
				cancellationToken);
		}
	}
}
