/*
 * Resolves a SQLite connection string from app settings, falling back to a database file in the
 * data directory.
 */
namespace Shared.Storage.Databases.Sql
{
	using System.IO;
	using Oblatix.ManicTime.Shared;
	using Shared.Storage.SQLite;

	public static class SQLiteGlobalAppSettingsSnapshotExtensions
	{
		public static string GetSQLiteConnectionString(this IGlobalAppSettingsSnapshot appSettingsSnapshot, string databaseName, string databaseType, string defaultDatabaseFileName = "ManicTimeCore.db")
		{
			var connectionString = appSettingsSnapshot.GetConnectionString(databaseName, databaseType);
			// Only a null result triggers the fallback, so an empty configured string is returned
			// as it is. The file name comes from the database's name setting, or else
			// ManicTimeCore.db, joined onto the data directory.
			if (connectionString == null)
			{
				var fileName = appSettingsSnapshot.GetDatabaseSetting(databaseName, databaseType, "name") ?? defaultDatabaseFileName;
				connectionString = SQLiteHelper.CreateConnectionString(Path.Combine(appSettingsSnapshot.DataDir(), fileName));
			}

			return connectionString;
		}
	}
}
