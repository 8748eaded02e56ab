/*
 * Builds a SQLite connection string after resolving the path to absolute.
 */
using System.IO;

namespace Shared.Storage.SQLite
{
	public static class SQLiteHelper
	{
		public static string CreateConnectionString(string databasePath)
		{
			return $"Data Source={Path.GetFullPath(databasePath)}";
		}
	}
}
