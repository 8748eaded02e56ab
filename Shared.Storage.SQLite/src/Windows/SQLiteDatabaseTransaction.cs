/*
 * Runs SQL inside an open transaction, in the same way as the connection class, but binds every
 * command to Transaction so that its statements commit or roll back with it. InsertRowsAsync
 * builds one parameterised insert, prepares it once, and runs it again for each row with new
 * parameter values. QueryBatchSize gives the base class a fixed value of 1.
 */
namespace Shared.Storage.SQLite.Windows
{
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	using Shared.Storage.Databases;

	public class SQLiteDatabaseTransaction : DatabaseTransaction
	{
		public SQLiteDatabaseTransaction(SQLiteDatabase database, DbTransaction transaction, Action<DbConnection> releaseConnection)
			: base(database, transaction, DbTypeMap.GetDbType, releaseConnection)
		{
		}

		protected override int QueryBatchSize
		{
			get { return 1; }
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
				// Each command is bound to the transaction before it runs, here and in every other
				// method of this class.
				command.Transaction = Transaction;
				AssignParameters(command, parameters);

				using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
				using (cancellationToken.Register(command.Cancel))
				{
					await DatabaseCommon.EnumerateValuesAsync(command, batchSize, onBatchReady, cancellationToken)
						.ConfigureAwait(continueOnCapturedContext: false);
				}
			}
		}

		public override async Task<int> ExecuteNonQueryAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
		{
			using (var command = Connection.CreateCommand())
			{
				command.CommandText = sql;
				command.Transaction = Transaction;
				AssignParameters(command, parameters);

				using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
				using (cancellationToken.Register(command.Cancel))
				{
					return await command.ExecuteNonQueryAsync(cancellationToken)
						.ConfigureAwait(continueOnCapturedContext: false);
				}
			}
		}

		public override async Task<object> ExecuteScalarAsync(string sql, DbQueryParameter[] parameters, CancellationToken cancellationToken)
		{
			using (var command = Connection.CreateCommand())
			{
				command.CommandText = sql;
				command.Transaction = Transaction;
				AssignParameters(command, parameters);

				using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
				using (cancellationToken.Register(command.Cancel))
				{
					return await command.ExecuteScalarAsync(cancellationToken)
						.ConfigureAwait(continueOnCapturedContext: false);
				}
			}
		}

		public override async Task InsertRowsAsync(DbTable table, DbRow[] rows, CancellationToken cancellationToken)
		{
			// All rows are checked before anything is inserted. A row with too few or too many
			// values fails the whole call before this method writes anything. An empty rows array
			// passes the check and runs no insert.
			if (rows.Any(r => r.Count != table.Columns.Length))
				throw new ArgumentException("Each row must hold one value per table column.", nameof(rows));

			using (var command = Connection.CreateCommand())
			{
				// The column list and the @-prefixed placeholders are written in table.Columns
				// order, which is the same order in which the parameters are added below.
				command.CommandText = $"insert into\n{table.Name} (\n\t{string.Join(",\n\t", table.Columns)})\nvalues\n(\n\t@{string.Join(",\n\t@", table.Columns)})";

				command.Parameters.Clear();

				// Parameters are added in column order, so columnIndex later addresses the
				// parameter for that column. Each parameter gets the DbType mapped from its
				// column's .NET type.
				for (var columnIndex = 0; columnIndex < table.Columns.Length; ++columnIndex)
				{
					var column = table.Columns[columnIndex];

					var dbParameter = command.CreateParameter();
					dbParameter.ParameterName = column.Name;
					dbParameter.DbType = Database.GetDbType(column.DotNetType);

					command.Parameters.Add(dbParameter);
				}

				using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
				using (cancellationToken.Register(command.Cancel))
				{
					command.Transaction = Transaction;
					// Prepared once, the statement is reused for every row; only the parameter
					// values change between executions.
					command.Prepare();

					foreach (var row in rows)
					{
						for (var columnIndex = 0; columnIndex < table.Columns.Length; ++columnIndex)
						{
							var parameter = command.Parameters[columnIndex];
							// A null value is sent as DBNull.Value, which is how ADO.NET
							// parameters express SQL NULL.
							parameter.Value = row[columnIndex] ?? DBNull.Value;
						}

						// Rows are inserted one statement at a time, in array order. If one fails,
						// the rows before it stay written in the transaction and the rows after it
						// are not inserted.
						await command.ExecuteNonQueryAsync(cancellationToken)
							.ConfigureAwait(continueOnCapturedContext: false);
					}
				}
			}
		}

		public override async Task ExecuteScriptAsync(string script, CancellationToken cancellationToken)
		{
			using (var command = Connection.CreateCommand())
			using (var cancellationTokenSource = CreateCancellationTokenSourceIfNeeded(cancellationToken))
			using (cancellationToken.Register(command.Cancel))
			{
				// The command is bound before the empty-script check, so it is tied to the
				// transaction even when nothing runs.
				command.Transaction = Transaction;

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
			// Returns a linked source only for a token that can be cancelled, and null otherwise;
			// the using blocks accept null.
			return cancellationToken.CanBeCanceled
				? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken)
				: default(CancellationTokenSource);
		}
	}
}
