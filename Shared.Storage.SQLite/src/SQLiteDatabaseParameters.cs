/*
 * Holds a connection string and a pooling flag, both set once in the constructor and read-only
 * afterwards.
 */
namespace Shared.Storage.SQLite
{
	public class SQLiteDatabaseParameters
	{
		public SQLiteDatabaseParameters(string connectionString, bool useConnectionPool)
		{
			ConnectionString = connectionString;
			UseConnectionPool = useConnectionPool;
		}

		public string ConnectionString { get; private set; }

		public bool UseConnectionPool { get; private set; }
	}
}
