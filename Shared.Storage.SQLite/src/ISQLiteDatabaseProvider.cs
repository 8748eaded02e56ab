using System;
using System.Data.Common;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite
{
	/// <summary>
	/// The platform's SQLite library; exactly one implementation must be loaded.
	/// </summary>
	public interface ISQLiteDatabaseProvider
	{
		DbConnection CreateConnection(string connectionString);

		SqlDatabaseExceptionType? GetExceptionType(Exception ex);

		string GetDatabasePath(string connectionString);
	}
}
