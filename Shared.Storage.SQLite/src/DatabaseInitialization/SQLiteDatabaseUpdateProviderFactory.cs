/*
 * Hands the database updater a SQLite database for a given connection string.
 */
using System.IO;
using Shared.Storage.DatabaseInitialization.Sql;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite.DatabaseInitialization
{
	/// <summary>
	/// Updates run on an unpooled database; the database file's folder is created first.
	/// </summary>
	public class SQLiteDatabaseUpdateProviderFactory : ISqlDatabaseUpdateProviderFactory
	{
		private readonly SQLiteDatabaseProvider _databaseProvider;
		private readonly ISQLiteDatabaseProvider _platformProvider;

		public SQLiteDatabaseUpdateProviderFactory(SQLiteDatabaseProvider databaseProvider, ISQLiteDatabaseProvider platformProvider)
		{
			_databaseProvider = databaseProvider;
			_platformProvider = platformProvider;
		}

		public ISqlDatabase GetDatabase(string connectionString)
		{
			// The data source path is made absolute first, so a relative file name resolves
			// against the current directory. CreateDirectory does nothing when the folder already
			// exists.
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_platformProvider.GetDatabasePath(connectionString))));
			return _databaseProvider.GetNonConnectionPooledDatabase(connectionString);
		}
	}
}
