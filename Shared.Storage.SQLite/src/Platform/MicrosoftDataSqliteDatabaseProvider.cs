/*
 * Adapts Microsoft.Data.Sqlite to the storage layer. It creates connections, maps SQLite error
 * codes to the layer's exception types, and reads the database file path from a connection string.
 */
using System;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite.Platform
{
	/// <summary>
	/// SQLite through Microsoft.Data.Sqlite; connections are returned closed.
	/// </summary>
	public class MicrosoftDataSqliteDatabaseProvider : ISQLiteDatabaseProvider
	{
		/// <summary>
		/// Primary SQLite result codes, compared with SqliteErrorCode.
		/// </summary>
		const int SqliteBusy = 5;
		const int SqliteLocked = 6;
		const int SqliteConstraint = 19;

		public DbConnection CreateConnection(string connectionString)
		{
			return new SqliteConnection(connectionString);
		}

		public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
		{
			// Any exception other than SqliteException yields a null code, falls to default, and
			// is left unclassified.
			switch ((ex as SqliteException)?.SqliteErrorCode)
			{
				case SqliteConstraint:
					return SqlDatabaseExceptionType.ConstraintViolation;
				case SqliteBusy:
				case SqliteLocked:
					return SqlDatabaseExceptionType.Busy;
				default:
					return null;
			}
		}

		public string GetDatabasePath(string connectionString)
		{
			return new SqliteConnectionStringBuilder(connectionString).DataSource;
		}
	}
}
