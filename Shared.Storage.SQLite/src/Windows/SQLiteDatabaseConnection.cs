/*
 * Runs SQL on a connection outside any transaction. Each method creates a command, fills in its
 * text and parameters, and registers command.Cancel on the caller's token for the length of the
 * call, so cancelling also interrupts a running statement. The registration and the command are
 * disposed when the call ends, whether it succeeds or throws. The connection, its release callback
 * and the type map used for parameters are handed to the base class.
 */
namespace Shared.Storage.SQLite.Windows
{
	using System;
	using System.Collections.Generic;
	using System.Data.Common;
	using System.Threading;
	using System.Threading.Tasks;
	using Shared.Storage.Databases;

	public class SQLiteDatabaseConnection : DatabaseConnection
	{
		public SQLiteDatabaseConnection(SQLiteDatabase database, DbConnection connection, Action<DbConnection> releaseConnection)
			: base(database, connection, DbTypeMap.GetDbType, releaseConnection)
		{
		}

		public override async Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
		{
			using (var command = Connection.CreateCommand())
			{
				command.CommandText = sql;
				AssignParameters(command, parameters);

				using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
				using (cancellationToken.Register(command.Cancel))
				{
					// Awaiting with ConfigureAwait(false) means the rest of the method does not
					// resume on the caller's synchronization context.
					return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				}
			}
		}

		public override async Task EnumerateValuesAsync(
			string sql,
			DbQueryParameter[] parameters,
			int batchSize,
			Func<IReadOnlyList<object[]>, CancellationToken, Task> onBatchReady,
			CancellationToken cancellationToken)
		{
			using (var command = Connection.CreateCommand())
			{
				command.CommandText = sql;
				AssignParameters(command, parameters);

				using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
				using (cancellationToken.Register(command.Cancel))
				{
					// Reading the results in batches of batchSize and handing them to onBatchReady
					// is left to the shared helper, which receives the same token.
					await DatabaseCommon.EnumerateValuesAsync(command, batchSize, onBatchReady, cancellationToken)
						.ConfigureAwait(continueOnCapturedContext: false);
				}
			}
		}

		public override async Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
		{
			using (var command = Connection.CreateCommand())
			{
				command.CommandText = sql;
				AssignParameters(command, parameters);

				using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
				using (cancellationToken.Register(command.Cancel))
				{
					return await command.ExecuteScalarAsync(cancellationToken)
						.ConfigureAwait(continueOnCapturedContext: false);
				}
			}
		}

		public override async Task ExecuteScriptAsync(string script, CancellationToken cancellationToken)
		{
			using (var command = Connection.CreateCommand())
			using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
			using (cancellationToken.Register(command.Cancel))
			{
				// The command runs the script's statements in turn, so a semicolon inside a string
				// literal or a trigger body stays in its statement. Skip an empty script.
				if (!string.IsNullOrWhiteSpace(script))
				{
					command.CommandText = script;
					await command.ExecuteNonQueryAsync(cancellationToken)
						.ConfigureAwait(continueOnCapturedContext: false);
				}
			}
		}

		private static CancellationTokenSource CreateCancellationTokenSourceIfNeeded(CancellationToken cancellationToken)
		{
			// A linked source is made only for a token that can be cancelled. Otherwise null is
			// returned, which the using statements accept without disposing anything.
			return cancellationToken.CanBeCanceled
				? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
				: default(CancellationTokenSource);
		}
	}
}
