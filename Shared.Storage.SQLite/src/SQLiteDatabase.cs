/*
 * Wraps two delegates, one that opens a DbConnection and one that releases it, as an ISqlDatabase.
 * Each connection or transaction it returns carries the release delegate, so closing it hands the
 * underlying DbConnection back through that same delegate.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Shared.Storage.Databases;
using Shared.Storage.Databases.Sql;
using Shared.Storage.SQLite.Windows;

namespace Shared.Storage.SQLite
{
	public class SQLiteDatabase : ISqlDatabase
	{
		private readonly Func<CancellationToken, Task<DbConnection>> _openConnectionAsync;
		private readonly Action<DbConnection> _releaseConnection;

		public SQLiteDatabase(Func<CancellationToken, Task<DbConnection>> openConnectionAsync, Action<DbConnection> releaseConnection)
		{
			_openConnectionAsync = openConnectionAsync;
			_releaseConnection = releaseConnection;
		}

		/// <summary>
		/// The explicit interface members forward to the public typed methods, so ISqlDatabase
		/// callers also receive the SQLite-specific wrappers.
		/// </summary>
		async Task<IDatabaseConnection> ISqlDatabase.OpenConnectionAsync(CancellationToken cancellationToken)
		{
			return await OpenConnectionAsync(cancellationToken);
		}

		async Task<IDatabaseTransaction> ISqlDatabase.StartTransactionAsync(CancellationToken cancellationToken)
		{
			return await StartTransactionAsync(cancellationToken);
		}

		public async Task<DatabaseConnection> OpenConnectionAsync(CancellationToken cancellationToken)
		{
			var connection = await _openConnectionAsync(cancellationToken).ConfigureAwait(false);

			return new SQLiteDatabaseConnection(this, connection, _releaseConnection);
		}

		/// <summary>
		/// Opens a connection and begins a transaction on it through the shared helper, then wraps
		/// the result together with the release delegate.
		/// </summary>
		public async Task<SQLiteDatabaseTransaction> StartTransactionAsync(CancellationToken cancellationToken)
		{
			var transaction = await DatabaseTransactionHelper.StartTransactionAsync(
				_openConnectionAsync,
				_releaseConnection,
				c => c.BeginTransaction(),
				cancellationToken).ConfigureAwait(false);

			return new SQLiteDatabaseTransaction(this, transaction, _releaseConnection);
		}
	}
}
