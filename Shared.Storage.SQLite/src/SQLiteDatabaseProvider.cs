/*
 * Hands out SQLite databases in two ways: through a pool kept per connection string, or with a
 * fresh connection opened and disposed for each use. For the pooled path, two factories are passed
 * to the pooling provider. One builds a DbConnectionPool for a connection string. The other wraps
 * that pool as a database whose connections are borrowed from it and returned to it. Exception
 * classification, connection creation and path lookup are delegated to the injected SQLite
 * provider.
 */
namespace Shared.Storage.SQLite
{
	using System;
	using System.Data.Common;
	using System.Threading;
	using System.Threading.Tasks;
	using Oblatix.ManicTime.Shared.Database;
	using Shared.Storage.Databases.Sql;

	public class SQLiteDatabaseProvider : ISqlDatabaseProvider, IDisposable
	{
		public SQLiteDatabaseProvider(ISQLiteDatabaseProvider databaseProvider)
		{
			_databaseProvider = databaseProvider;
			_databaseProviderWithConnectionPool = new SqlDatabaseProviderWithConnectionPool<SQLiteDatabase>(
				CreateConnectionPoolFromConnectionString,
				CreateDatabaseFromConnectionPool);
		}

		ISqlDatabase ISqlDatabaseProvider.GetDatabase(string connectionString)
		{
			return _databaseProviderWithConnectionPool.GetDatabase(connectionString);
		}

		public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
		{
			return _databaseProvider.GetExceptionType(ex);
		}

		public string GetServerInfoSql() => "select 'SQLite ' || sqlite_version()";

		public SQLiteDatabase GetNonConnectionPooledDatabase(string connectionString)
		{
			return new SQLiteDatabase(
				ct => Task.Run(() =>
				{
					var connection = _databaseProvider.CreateConnection(connectionString);
					try
					{
						connection.Open();
					}
					catch
					{
						connection.Dispose();
						throw;
					}

					return connection;
				}, ct),
				c => c.Dispose());
		}

		public Task CloseConnectionPoolAsync(CancellationToken cancellationToken)
		{
			return _databaseProviderWithConnectionPool.CloseConnectionPoolAsync(cancellationToken);
		}

		public void Dispose()
		{
			// The lock and the flag make repeated or concurrent Dispose calls dispose the pooled
			// provider only once.
			lock (_syncRoot)
			{
				if (_isDisposed)
					return;

				_databaseProviderWithConnectionPool.Dispose();
				_isDisposed = true;
			}
		}

		private DbConnectionPool CreateConnectionPoolFromConnectionString(string connectionString)
		{
			// The pool is labelled from the database file name without its extension; for example,
			// a path ending in Core.db gives the label SQLite:Core.
			return new DbConnectionPool(
				() => _databaseProvider.CreateConnection(connectionString),
				1,
				10,
				TimeSpan.FromMinutes(1),
				$"SQLite:{System.IO.Path.GetFileNameWithoutExtension(_databaseProvider.GetDatabasePath(connectionString))}");
		}

		private SQLiteDatabase CreateDatabaseFromConnectionPool(DbConnectionPool connectionPool)
		{
			return new SQLiteDatabase(connectionPool.GetConnectionAsync, connectionPool.ReleaseConnection);
		}

		private readonly ISQLiteDatabaseProvider _databaseProvider;
		private readonly SqlDatabaseProviderWithConnectionPool<SQLiteDatabase> _databaseProviderWithConnectionPool;
		private readonly object _syncRoot = new object();
		private bool _isDisposed;
	}
}
